using System.Collections.Generic;
using System.Linq;

namespace Tekla2019.Upload.Wizard.Views
{
    public static class BoxFolderExtensions
    {
        public static string GetFolderPath(this PluginCore.RPC.BoxCADFolder folder, IEnumerable<PluginCore.RPC.BoxCADFolder> allFolders)
        {
            var pathParts = GetFolderPathRecursive(folder, allFolders);
            // Reverse since we're building path from bottom up.
            pathParts.Reverse();
            return string.Join(@"\", pathParts);
        }

        private static List<string> GetFolderPathRecursive(PluginCore.RPC.BoxCADFolder folder, IEnumerable<PluginCore.RPC.BoxCADFolder> allFolders)
        {
            var pathParts = new List<string> { folder.Name }; // Always include current folder name.

            if (!folder.ParentID.HasValue)
            {
                return pathParts; // Top-level folder, no parent.
            }

            var parentFolder = allFolders.First(f => f.ID == folder.ParentID);
            pathParts.AddRange(GetFolderPathRecursive(parentFolder, allFolders));

            return pathParts;
        }
    }
}
