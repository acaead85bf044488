// Stand-in for LibTessDotNet (polygon tessellation library, not served here): only the members RalsaRo's
// Mesher2DLibTess and DWGLoaderDotNet's font/mesh code use. The contours are first merged under the winding rule
// (Clipper2 union), then triangulated by Clipper2's Clipper.Triangulate.
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace LibTessDotNet
{
    public enum WindingRule
    {
        EvenOdd,
        NonZero
    }

    public struct ContourVertex
    {
        public double X, Y;
        public object Data;
    }

    public class Tess
    {
        private readonly List<ContourVertex[]> contours = new List<ContourVertex[]>();

        /// <summary>
        /// Triangle corners, 3 per triangle, indices into Vertices
        /// </summary>
        public int[] Elements { get; private set; }

        /// <summary>
        /// Output vertices; a vertex that is an input vertex keeps its Data, a new one (crossing) has null Data
        /// </summary>
        public ContourVertex[] Vertices { get; private set; }

        public void AddContour(ContourVertex[] vertices)
        {
            contours.Add(vertices);
        }

        public void Tessellate(WindingRule windingRule)
        {
            double maxAbs = 0;
            foreach (var contour in contours)
                foreach (var v in contour)
                    maxAbs = Math.Max(maxAbs, Math.Max(Math.Abs(v.X), Math.Abs(v.Y)));
            double scale = maxAbs > 0 ? 1e9 / maxAbs : 1;

            var input = new Paths64();
            var lookup = new Dictionary<Point64, ContourVertex>();
            foreach (var contour in contours)
            {
                var path = new Path64();
                foreach (var v in contour)
                {
                    // Coordinates are rounded onto an integer grid of 1e9 steps over the largest
                    // coordinate, so nearly equal vertices merge and the first keeps its Data;
                    // LibTessDotNet works on the float coordinates.
                    var p = new Point64(v.X * scale, v.Y * scale);
                    if (!lookup.ContainsKey(p))
                        lookup.Add(p, v);
                    path.Add(p);
                }
                input.Add(path);
            }

            Paths64 triangles;
            var merged = Clipper.Union(input, windingRule == WindingRule.EvenOdd ? FillRule.EvenOdd : FillRule.NonZero);
            if (merged.Count == 0 || Clipper.Triangulate(merged, out triangles) != TriangulateResult.success)
                triangles = new Paths64();

            var vertices = new List<ContourVertex>();
            var index = new Dictionary<Point64, int>();
            var elements = new List<int>();
            foreach (var triangle in triangles)
            {
                foreach (var p in triangle)
                {
                    int i;
                    if (!index.TryGetValue(p, out i))
                    {
                        ContourVertex v;
                        if (!lookup.TryGetValue(p, out v))
                            v = new ContourVertex { X = p.X / scale, Y = p.Y / scale };
                        i = vertices.Count;
                        index.Add(p, i);
                        vertices.Add(v);
                    }
                    elements.Add(i);
                }
            }
            Vertices = vertices.ToArray();
            Elements = elements.ToArray();
        }
    }
}
