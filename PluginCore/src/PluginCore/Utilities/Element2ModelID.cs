using System.Collections.Generic;

namespace PluginCore.Utilities
{
    /// <summary>
    /// Gives every Tekla element a consecutive model ID starting at 1; 0 means no model ID.
    /// </summary>
    public class Element2ModelID
    {
        private readonly Dictionary<int, int> modelIDs = new Dictionary<int, int>();

        public int Count => modelIDs.Count;

        /// <summary>
        /// With create false, an unknown ID returns 0 and nothing is recorded.
        /// </summary>
        public int ConvertToModelID(int teklaId, bool create = true)
        {
            if (modelIDs.TryGetValue(teklaId, out int modelID))
                return modelID;

            if (!create)
                return 0;

            // Entries are never removed, so Count + 1 is always the next unused ID. The first new
            // element gets 1 and the third gets 3.
            modelID = modelIDs.Count + 1;
            modelIDs.Add(teklaId, modelID);
            return modelID;
        }
    }
}
