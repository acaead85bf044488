namespace RalsaRo.Geometry2D
{
    using System;
    using System.Collections.Generic;
    using LibTessDotNet;
    using RalsaRo.Geometry3D;

    /// <summary>
    /// Triangulation of contours (with holes, crossings) through LibTess
    /// </summary>
    public static class Mesher2DLibTess
    {
        /// <summary>
        /// Triangulates the contours under the winding rule; returns 3 indices per triangle into the
        /// concatenation of all contours in order (triangles touching a new crossing vertex are left out)
        /// </summary>
        public static int[] Triangulate(List<List<Double2>> contours, WindingRule windingRule)
        {
            var tess = new Tess();
            int offset = 0;
            foreach (var contour in contours)
            {
                var vertices = new ContourVertex[contour.Count];
                for (int i = 0; i < contour.Count; i++)
                {
                    vertices[i] = new ContourVertex { X = contour[i].X, Y = contour[i].Y, Data = offset + i };
                }
                tess.AddContour(vertices);
                offset += contour.Count;
            }
            tess.Tessellate(windingRule);

            var indices = new List<int>();
            for (int i = 0; i + 2 < tess.Elements.Length; i += 3)
            {
                object a = tess.Vertices[tess.Elements[i]].Data, b = tess.Vertices[tess.Elements[i + 1]].Data, c = tess.Vertices[tess.Elements[i + 2]].Data;
                if (a != null && b != null && c != null)
                {
                    indices.Add((int)a);
                    indices.Add((int)b);
                    indices.Add((int)c);
                }
            }
            return indices.ToArray();
        }

        /// <summary>
        /// Triangulates planar 3D loops (first the outline, then the holes); triangles turn as the outline does
        /// </summary>
        public static int[] Triangulate(List<List<Double3>> planarLoops)
        {
            // Newell normal of the outline: drop its largest axis
            Double3 n = Double3.Zero;
            var outline = planarLoops[0];
            for (int i = 0; i < outline.Count; i++)
            {
                Double3 a = outline[i], b = outline[(i + 1) % outline.Count];
                n += new Double3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
            var contours = new List<List<Double2>>();
            var points = new List<Double2>();
            foreach (var loop in planarLoops)
            {
                var contour = new List<Double2>();
                foreach (var p in loop)
                {
                    contour.Add(az >= ax && az >= ay ? p.XY : ax >= ay ? new Double2(p.Y, p.Z) : new Double2(p.Z, p.X));
                }
                contours.Add(contour);
                points.AddRange(contour);
            }
            double sign = az >= ax && az >= ay ? n.Z : ax >= ay ? n.X : n.Y;

            int[] indices = Triangulate(contours, WindingRule.EvenOdd);
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                if (Double2.Cross(points[indices[i + 1]] - points[indices[i]], points[indices[i + 2]] - points[indices[i]]) * sign < 0)
                {
                    int t = indices[i + 1];
                    indices[i + 1] = indices[i + 2];
                    indices[i + 2] = t;
                }
            }
            return indices;
        }
    }
}
