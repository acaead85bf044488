/*
 * Writes lines and a mesh through DWGLoaderWrapper's save calls and reads the files back with
 * LoadDWG.GetDWGData. It checks the geometry, the layer that gets created and the error return for
 * a path that cannot be written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalsaRo.DWG;
using RalsaRo.DWG.Elements;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    public class SaveTests
    {
        [Fact]
        public void SavedLinesAndMeshesLoadBack()
        {
            using (var files = new DwgFiles())
            {
                string lines = Path.Combine(files.Dir, "lines.dwg"), mesh = Path.Combine(files.Dir, "mesh.dwg");
                // The doubles are x,y pairs, two points per line, so 8 values give (0,0)-(10,0)
                // and (10,0)-(10,5.5); a return of 0 means success.
                Assert.Equal(0, DWGLoaderWrapper.SaveLines(lines, new double[] { 0, 0, 10, 0, 10, 0, 10, 5.5 }, 2, 100));
                var loaded = LoadDWG.GetDWGData(lines, false, false, false, false, null).Cast<Line>().ToList();
                Assert.Equal(new[] { "0 0 10 0", "10 0 10 5.5" }, loaded.Select(l => l.start + " " + l.end));

                // The mesh is written in three calls in this order: start, add the mesh, then
                // finish with the file name. Vertices are x,y,z triples and read back in 2D.
                Assert.True(DWGLoaderWrapper.StartSaveFile() >= 0);
                Assert.Equal(0, DWGLoaderWrapper.SaveMesh(new double[] { 0, 0, 1, 4, 0, 1, 4, 3, 1, 0, 3, 1 }, new short[] { 0, 1, 2, 0, 2, 3 }));
                Assert.Equal(0, DWGLoaderWrapper.FinishSaveFile(mesh, 100));
                var m = (Mesh)LoadDWG.GetDWGData(mesh, false, false, false, out List<LoadDWG.DWGLayer> layers, false, false, null).Single();
                Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, m.Triangles);
                Assert.Equal("4 3", m.Vertices[2].ToString());
                Assert.Equal("0", layers.Single().name);

                Assert.NotEqual(0, DWGLoaderWrapper.SaveLines(Path.Combine(files.Dir, "no", "such", "dir.dwg"), new double[] { 0, 0, 1, 1 }, 1, 1));
            }
        }
    }
}
