using System.IO;
using System.IO.Compression;

namespace RalsaRo.Util
{
    /// <summary>
    /// The archive is complete only after Close, which disposes it, writing the zip central
    /// directory and closing the file.
    /// </summary>
    public class OutputZipFile
    {
        private readonly ZipArchive archive;

        public OutputZipFile(string zipPath)
        {
            // File.Create overwrites any file already at zipPath.
            archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
        }

        public void PutFile(string sourcePath, string entryName)
        {
            using (Stream entry = archive.CreateEntry(entryName).Open())
            using (Stream source = File.OpenRead(sourcePath))
            {
                source.CopyTo(entry);
            }
        }

        public void Close()
        {
            archive.Dispose();
        }
    }
}
