/*
 * Loads line, text and polyline records through the loader, then checks the bounding box with and
 * without texts, the shift to the origin, culling to a box and the outlier filter.
 */
using System.Collections.Generic;
using System.Linq;
using RalsaRo.DWG;
using RalsaRo.DWG.Elements;
using RalsaRo.Geometry2D;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    public class ElementListTests
    {
        [Fact]
        public void BoundingSquareTranslateCullAndOutliers()
        {
            using (var files = new DwgFiles())
            {
                var elements = LoadDWG.GetDWGData(files.Write("a.dwg",
                    "Layer 0 0 0 :0\nFont 1 :Arial\nLine 10 10 20 15 0 0\nLine 15 12 40 12 0 0\nText 100 100 0 2 0 0 0 1 0 0 :Far\n" +
                    "PolylineStart\nLine 10 10 12 10 0 0\nLine 12 10 50 10 0 0\nPolylineEnd\n"), false, false, true, false, null);

                // With true, the far Text at (100,100) is left out, and the box comes only from
                // the lines, which span x 10 to 50 and y 10 to 15.
                AABS box = LoadDWG.GetBoundingSquare(elements, true);
                Assert.Equal("10 10 50 15", box.Min + " " + box.Max);
                Assert.True(LoadDWG.GetBoundingSquare(elements, false).Max.Y > 100);

                LoadDWG.TranslateToOrigo(elements, true);
                Assert.Equal("0 0", ((Line)elements[1]).start.ToString());

                // After the shift by (-10,-10), only elements lying wholly inside the box are
                // kept. The segment reaching x 30 and the polyline segment reaching x 40 drop out,
                // while the polyline's (0,0)-(2,0) segment stays as a plain Line.
                var culled = LoadDWG.CullElements(elements, new AABS(new Double2(-1, -1), new Double2(29, 6)));
                Assert.Equal(new[] { "Font", "Line", "Line" }, culled.Select(e => e.GetType().Name)); // Text and the line to x=30 out, polyline flattened
                Assert.Equal("2 0", ((Line)culled[2]).end.ToString());

                // curves whose derivative along an axis is constant, zero, or has no constant term
                var curves = LoadDWG.GetDWGData(files.Write("b.dwg", "Layer 0 0 0 :0\nCubicBezier 0 0 1 0 2 0 3 0 0 0 0\nCubicBezier 0 0 0 0 1 0 0 0 0 0 0\n"), false, false, true, false, null);
                box = LoadDWG.GetBoundingSquare(curves.Take(1).ToList(), false);
                Assert.Equal("0 0 3 0", box.Min + " " + box.Max);
                // With x control values 0, 0, 1, 0 the curve is 3t²(1-t). Its derivative 6t - 9t²
                // is zero at t = 2/3, which gives x = 4/9.
                Assert.Equal(4.0 / 9, LoadDWG.GetBoundingSquare(curves.Skip(1).ToList(), false).Max.X, 9); // extreme at t = 2/3
            }

            // 200 unit lines fill a 10 x 20 grid. The one line a million units away must be
            // dropped, and without that line none are dropped.
            var cluster = new List<DWGElement>();
            for (int i = 0; i < 200; i++)
                cluster.Add(new Line(new Double2(i % 10, i / 10), new Double2(i % 10 + 1, i / 10), 0, 0));
            var outlier = new Line(new Double2(1e6, 1e6), new Double2(1e6 + 1, 1e6), 0, 0);
            var kept = LoadDWG.RemoveOutliers(cluster.Concat(new[] { outlier }).ToList());
            Assert.Equal(200, kept.Count);
            Assert.DoesNotContain(outlier, kept);
            Assert.Equal(200, LoadDWG.RemoveOutliers(cluster).Count);
        }
    }
}
