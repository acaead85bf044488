/*
 * Copies a source stream into a destination from each stream's current position, through
 * Stream.CopyTo.
 */
using System.IO;

namespace PluginCore.Utilities
{
    public static class ZipHelper
    {
        public static void CopyStream(Stream source, Stream destination)
        {
            source.CopyTo(destination);
        }
    }
}
