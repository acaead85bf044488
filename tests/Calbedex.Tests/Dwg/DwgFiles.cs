using System;
using System.IO;
using RalsaRo.DWG.Elements;
using RalsaRo.Geometry2D;

namespace Calbedex.Tests.Dwg
{
    /// <summary>
    /// A temporary folder for drawing files written in the loader stand-ins' protocol (one record a line)
    /// </summary>
    sealed class DwgFiles : IDisposable
    {
        /// <summary>
        /// One folder per instance, removed with everything in it on Dispose.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dwgtest-" + Guid.NewGuid().ToString("N"));

        public DwgFiles()
        {
            Directory.CreateDirectory(Dir);
        }

        public string Write(string name, string records)
        {
            string path = Path.Combine(Dir, name);
            // Records are written with LF line ends only.
            File.WriteAllText(path, records.Replace("\r\n", "\n"));
            return path;
        }

        /// <summary>
        /// Area covered by a mesh's triangles
        /// </summary>
        public static double Area(Mesh m)
        {
            // Absolute values make the sum independent of triangle winding; overlapping triangles
            // count twice.
            double area = 0;
            for (int i = 0; i < m.Triangles.Count; i += 3)
                area += Math.Abs(Double2.Cross(m.Vertices[m.Triangles[i + 1]] - m.Vertices[m.Triangles[i]], m.Vertices[m.Triangles[i + 2]] - m.Vertices[m.Triangles[i]])) / 2;
            return area;
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
