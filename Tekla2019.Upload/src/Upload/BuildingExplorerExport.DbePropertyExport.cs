using System.Collections.Generic;

namespace Tekla2019.Upload
{
    public partial class BuildingExplorerExport
    {
        private partial class DbePropertyExport
        {
            /// <summary>
            /// Ids come from the class-wide static counter. They are therefore unique across all
            /// three dictionaries and keep growing between exports.
            /// </summary>
            private int GetId<T>(Dictionary<T, int> dict, T key)
            {
                if (!dict.ContainsKey(key))
                {
                    dict[key] = counter++;
                }
                return dict[key];
            }
        }
    }
}
