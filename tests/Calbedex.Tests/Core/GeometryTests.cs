/*
 * Checks the 2D and 3D geometry types against cases whose answers can be worked out by hand.
 * Triangulations are judged by their triangle count and by their summed triangle area. Polygons
 * and vectors are judged by round trips through XML and invariant text, matrices by where they
 * send the origin, and bounding boxes by empty, contained and overlapping cases. The static
 * helpers build points and compute areas, so each mesher test needs only an index array and its
 * points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using RalsaRo.Geometry;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using Xunit;

namespace Calbedex.Tests.Core
{
    public class GeometryTests
    {
        static Double2 P(double x, double y) => new Double2(x, y);

        /// <summary>
        /// Half the absolute 2D cross product of two edges, so winding does not matter; for (0,0),
        /// (1,0), (0,1) the cross is 1, giving 0.5.
        /// </summary>
        static double Area(Double2 a, Double2 b, Double2 c) => Math.Abs(Double2.Cross(b - a, c - a)) / 2;

        /// <summary>
        /// Reads the index array three at a time as triangles and sums their areas, so a mesh that
        /// drops or overlaps a triangle shows up as a wrong total.
        /// </summary>
        static double MeshArea(Double2[] pts, int[] idx) =>
            Enumerable.Range(0, idx.Length / 3).Sum(t => Area(pts[idx[3 * t]], pts[idx[3 * t + 1]], pts[idx[3 * t + 2]]));

        [Fact]
        public void Mesher2D_TriangulatesSquareAndLShapeInEitherOrientation()
        {
            var square = new[] { P(0, 0), P(1, 0), P(1, 1), P(0, 1) };
            int[] idx = new Mesher2D().CreateMesh(square);
            // Four corners give two triangles, hence six indices.
            Assert.Equal(6, idx.Length);
            Assert.Equal(1.0, MeshArea(square, idx), 9);

            // L-shape given clockwise: the mesher reverses it and still covers the whole area
            var l = Enumerable.Reverse(new[] { P(0, 0), P(2, 0), P(2, 1), P(1, 1), P(1, 2), P(0, 2) }).ToArray();
            var mesher = new Mesher2D();
            idx = mesher.CreateMesh(l);
            // Six corners give four triangles; the area is the 2 by 2 square less its missing 1 by
            // 1 corner.
            Assert.Equal(12, idx.Length);
            // Indices are checked against mesher.points rather than the reversed input array,
            // since those are the points the indices refer to.
            Assert.Equal(3.0, MeshArea(mesher.points, idx), 9);
            Assert.Equal(3.0, mesher.CalcArea(), 9);
        }

        [Fact]
        public void Mesher2DHole_TriangulatesSquareWithHole()
        {
            var outer = new List<Double2> { P(0, 0), P(4, 0), P(4, 4), P(0, 4) };
            // The hole runs the opposite way round to the outer ring.
            var hole = new List<Double2> { P(1, 1), P(1, 3), P(3, 3), P(3, 1) };
            List<Double2[]> tris = new Mesher2DHole().TriangulatePolygon(outer, new List<List<Double2>> { hole });
            // Eight vertices and one hole give 8 + 2 - 2 = 8 triangles, covering 16 - 4 = 12.
            Assert.Equal(8, tris.Count);
            Assert.Equal(12.0, tris.Sum(t => Area(t[0], t[1], t[2])), 9);

            int[] idx = new Mesher2DHole().CreateMesh(outer.ToArray(), new[] { hole.ToArray() });
            Assert.Equal(24, idx.Length);
            // Every index falls in 0..7, that is, within the four outer and four hole points.
            Assert.All(idx, i => Assert.InRange(i, 0, 7));

            // A repeated corner breaks the monotone partition: the failure is reported, not half a mesh
            var repeated = new List<Double2> { P(0, 0), P(4, 0), P(4, 4), P(4, 4), P(0, 4) };
            Assert.ThrowsAny<Exception>(() => new Mesher2DHole().TriangulatePolygon(repeated, null));
        }

        [Fact]
        public void GeneralizedPolygon2D_XmlRoundTripKeepsOuterAndHoles()
        {
            // The 1.0 / 3 coordinate makes the XML round trip prove that the double comes back
            // exactly, not rounded.
            var gp = new GeneralizedPolygon2D(new List<Double2> { P(0, 0), P(10.5, 0), P(10.5, 1.0 / 3), P(0, 8) });
            gp.AddHole(new List<Double2> { P(1, 1), P(2, 1), P(2, 2) });
            // A null inner polygon; only one inner polygon comes back below, so it is not kept.
            gp.AddInnerPolygon(null);

            var back = GeneralizedPolygon2D.CreateFromXML(gp.ToXML());
            Assert.Equal(gp.OuterPolygon.Points, back.OuterPolygon.Points);
            Assert.Single(back.InnerPolygons);
            Assert.Equal(gp.InnerPolygons[0].Points, back.InnerPolygons[0].Points);
            Assert.Equal(P(10.5, 8), back.BoundingBox().Max);
            // The box runs from (0, 0) to (10.5, 8), so its centre is half of each.
            Assert.Equal(P(5.25, 4), back.BoundingBox().Center);
        }

        [Fact]
        public void ToStringParse_RoundTripsInvariantUnderCommaCulture()
        {
            var old = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var d2 = P(-1.0 / 3, 12345.678);
                // Under de-DE a culture-dependent format would write a comma as the decimal
                // separator.
                Assert.DoesNotContain(",", d2.ToString());
                Assert.Equal(d2, Double2.Parse(d2.ToString()));
                Assert.Equal("0.5 -2", P(0.5, -2).ToString("0.###"));
                var d3 = new Double3(0.1, -2e-7, 1.0 / 7);
                // The -2e-7 component checks that exponent notation also parses back.
                Assert.Equal(d3, Double3.Parse(d3.ToString()));
                Assert.Equal("1.5 0 -3", new Double3(1.5, 0, -3).ToString("0.####"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = old;
            }
        }

        [Fact]
        public void Double4x4_AppliesLeftFactorFirstAndRotatesCounterClockwise()
        {
            // T(1,0,0) * Rz(90°): translate first, then rotate: (0,0,0) -> (1,0,0) -> (0,1,0)
            var m = Double4x4.CreateTranslation(1, 0, 0) * Double4x4.CreateRotationZ(Math.PI / 2) * Double4x4.CreateScaling(2, 2, 2);
            // Continuing the trace, the scaling by 2 is applied last, so the origin ends at (0, 2,
            // 0).
            Double3 p = m.TransformCoordinate(new Double3(0, 0, 0));
            Assert.Equal(0, p.X, 9);
            Assert.Equal(2, p.Y, 9);

            var v = P(1, 0);
            // A positive angle turns (1, 0) to (0, 1), that is, counterclockwise.
            v.Rotate(Math.PI / 2);
            Assert.Equal(1, v.Y, 9);
            Assert.True(Double2.Cross(P(1, 0), P(0, 1)) > 0);
        }

        [Fact]
        public void AABS_EmptyBoxAndIncludes()
        {
            var empty = new AABS();
            // A new box has no size and holds no point, not even the origin.
            Assert.True(empty.Size.X < 1e-9);
            Assert.False(empty.Contains(Double2.Zero));

            var box = new AABS(P(0, 0), P(10, 10));
            // Merging an empty box leaves the 10 by 10 box unchanged.
            box.Update(empty);
            Assert.Equal(P(10, 10), box.Size);
            Assert.True(box.Includes(new AABS(P(1, 1), P(9, 9))));
            // The corner (11, 9) lies past x = 10, so the box is no longer included but still
            // overlaps.
            Assert.False(box.Includes(new AABS(P(5, 5), P(11, 9))));
            Assert.True(box.Intersects(new AABS(P(5, 5), P(11, 9))));

            var a = new AABB();
            // Two empty boxes do not count as intersecting.
            Assert.False(a.Intersects(new AABB()));
            a.Update(new Double3(0, 0, 0));
            a.Update(new Double3(1, 1, 1));
            var b = new AABB();
            // A box grown from a single point still intersects a box around it.
            b.Update(new Double3(0.5, 0.5, 0.5));
            Assert.True(a.Intersects(b));
        }
    }
}
