/*
 * Builds a backslash-separated path for a Box folder by following its ParentID chain through the
 * full folder list. It collects names from the leaf up to the root, then reverses them so the root
 * comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using PluginCore.RPC;

namespace Tekla2019.Upload.Wizard.Controls
{
    public static class BoxFolderExtensions
    {
        public static string GetFolderPath(this BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
        {
            // For folder B whose parent is root A, the recursion returns [B, A], and reversing
            // gives "A\B".
            var paths = GetFolderPathRecursive(folder, allFolders);
            paths.Reverse();
            return String.Join("\\", paths);
        }

        private static List<string> GetFolderPathRecursive(BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
        {
            var result = new List<string> { folder.Name };
            if(folder.ParentID == null)
            {
                return result;
            }
            // First throws InvalidOperationException when no folder in allFolders has the parent's
            // ID, so every ancestor must be in the list.
            var parentFolder = allFolders.First(f => f.ID == folder.ParentID);
            result.AddRange(GetFolderPathRecursive(parentFolder, allFolders));
            return result;
        }

    }
}
