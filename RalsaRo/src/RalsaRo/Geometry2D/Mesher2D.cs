namespace RalsaRo.Geometry2D
{
    using System;
    using System.Xml.Linq;
    using System.Collections.Generic;


    /// <summary>
    /// Node of the circular list built by CreatePointList. index is the position in the caller's
    /// array, or -1 until assigned.
    /// </summary>
    class PointList
    {
        public Double2 point;
        public PointList next_element;
        public int index;

        public PointList()
        {
            index = -1;
        }
    }


    /// <summary>
    /// 2d Mesh creator
    /// </summary>
    public class Mesher2D
    {

        /// <summary>
        /// Currently loded polyline data
        /// </summary>
        public Double2[] points;

        /// <summary>
        /// Entry node of the ring that CreateMesh clips. It is replaced, together with points, on
        /// every public CreateMesh call.
        /// </summary>
        PointList point_list;


        /// <summary>
        /// Initializes a new instance of the <see cref="Mesher2D"/> class.
        /// </summary>
        public Mesher2D()
        {
        }

        /// <summary>
        /// Find out if two line segmens intersect
        /// </summary>
        /// <param name="p0">Start point line segment 1</param>
        /// <param name="p1">End point line segment 1</param>
        /// <param name="pa">Start point line segment 2</param>
        /// <param name="pb">End point line segment 2</param>
        /// <returns>True if intersection occur </returns>
        bool LineLineIntersect(Double2 p0, Double2 p1, Double2 pa, Double2 pb)
        {
            Double2 E = p1 - p0;
            Double2 F = pb - pa;
            Double2 P = new Double2(-F.Y, F.X);

            double h = (Double2.Dot(P, p0) - Double2.Dot(P, pa)) / Double2.Dot(P, E);

            if (h >= 0 && h <= 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Find out if a point lie inside a triangle
        /// </summary>
        /// <param name="p0">Triangle point 0</param>
        /// <param name="p1">Triangle point 1</param>
        /// <param name="p2">Triangle point 2</param>
        /// <param name="point">The point in question</param>
        /// <param name="includeedge">True if the point may lie on the edge of the triangle</param>
        /// <returns></returns>
        bool PointInsideTriangle(Double2 p0, Double2 p1, Double2 p2, Double2 point, bool includeedge)
        {
            // The edges are tested in reversed order, so a point is rejected as soon as it lies on
            // the outer side of any edge of a triangle wound like the polygon. With includeedge, a
            // point on an edge also counts as outside.
            if (IsPositiveTriangle(p1, p0, point, includeedge))
                return false;
            if (IsPositiveTriangle(p2, p1, point, includeedge))
                return false;
            if (IsPositiveTriangle(p0, p2, point, includeedge))
                return false;
            return true;
        }

        /// <summary>
        /// Determine if edges of a triangle has the correct orientation
        /// </summary>
        /// <param name="p0">Triangle point</param>
        /// <param name="p1">Triangle point</param>
        /// <param name="p2">Triangle point</param>
        /// <param name="includeedge">T</param>
        /// <returns></returns>
        bool IsPositiveTriangle(Double2 p0, Double2 p1, Double2 p2, bool includeedge)
        {
            // Coinciding points give false. Cross is taken of normalized edges, so the 0.00001
            // tolerance applies to the sine of the angle and does not scale with edge length.
            // Without includeedge, a collinear corner never gives true.
            if (p2 == p0 || p1 == p0)
                return false;
            Double2 v01 = p1 - p0;
            Double2 v02 = p2 - p0;
            v01.Normalize();
            v02.Normalize();
            double cross = Double2.Cross(v01, v02);
            if (includeedge)
            {
                if (cross < 0.00001)
                {
                    return true;
                }
            }
            else
            {
                if (cross < -0.00001)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if no point inside the triangle.
        /// </summary>
        /// <param name="p0">Triangle point</param>
        /// <param name="p1">Triangle point</param>
        /// <param name="p2">Triangle point</param>
        /// <returns></returns>
        bool PointsInsideTriangle(Double2 p0, Double2 p1, Double2 p2, bool includeedge)
        {
            // Tests every loaded point, including ones already clipped off the ring. Points equal
            // by value to a corner are skipped, so duplicated coordinates never block a triangle.
            foreach (var pi in points)
            {
                if (pi == p0)
                    continue;
                if (pi == p1)
                    continue;
                if (pi == p2)
                    continue;

                if (PointInsideTriangle(p0, p1, p2, pi, includeedge))
                    return true;
            }
            return false;

        }


        /// <summary>
        /// Get width and length
        /// </summary>
        /// <param name="width">The width</param>
        /// <param name="length">The length</param>
        public void CalcWidthLength(out float width, out float length)
        {
            CalcWidthLength(points, out width, out length);
        }

        /// <summary>
        /// Get width and length
        /// </summary>
        /// <param name="width">The width</param>
        /// <param name="length">The length</param>
        public void CalcWidthLength(Double2[] in_points, out float width, out float length)
        {
            try
            {
                // An empty array leaves min at BIG and max at -BIG, giving -2e10 for both width
                // and length.
                Double2 min = new Double2(BIG, BIG);
                Double2 max = new Double2(-BIG, -BIG);

                for (int i = 0; i < in_points.Length; i++)
                {
                    if (in_points[i].X < min.X)
                        min.X = in_points[i].X;
                    if (in_points[i].Y < min.Y)
                        min.Y = in_points[i].Y;

                    if (in_points[i].X > max.X)
                        max.X = in_points[i].X;
                    if (in_points[i].Y > max.Y)
                        max.Y = in_points[i].Y;
                }

                width = (float)(max.X - min.X);
                length = (float)(max.Y - min.Y);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Get the area of the loaded points
        /// </summary>
        /// <returns></returns>
        public double CalcArea()
        {
            return Math.Abs(CalcArea(points));
        }

        /// <summary>
        /// Get the signed area of the points
        /// </summary>
        /// <returns></returns>
        public double CalcArea(Double2[] in_points)
        {
            double area = 0;
            // Fan from the first point. Needs at least one point, and one or two points give 0.
            // For (0,0),(1,0),(1,1),(0,1) the magnitude is 1. The sign follows the winding and
            // decides the reversal in CreateMesh.
            Double2 apex = in_points[0];
            for (int i = 1; i < in_points.Length - 1; i++)
            {
                Double2 p1 = in_points[i];
                Double2 p2 = in_points[i + 1];
                area += Double2.Cross(p2 - apex, p1 - apex);
            }
            return area * 0.5;
        }

        /// <summary>
        /// Create a triangle mesh based on the input points
        /// </summary>
        /// <returns>Returns a list indices, every three consecutive points represent a triangle</returns>
        public int[] CreateMesh(Double2[] in_points, bool orient = false)
        {
            double area = CalcArea(in_points);

            int[] indices;

            // A negative area is reversed into points, so the ring always has the winding that
            // CalcArea reports as non-negative. Node indices still refer to in_points: for 4
            // points, points[0] is in_points[3] and gets index 3.
            if (area < 0)
            {
                points = new Double2[in_points.Length];
                for (int i = in_points.Length - 1; i >= 0; i--)
                {
                    points[i] = in_points[in_points.Length - 1 - i];
                }

                point_list = CreatePointList(points, true);
            }
            else
            {
                points = in_points;
                point_list = CreatePointList(in_points, false);
            }

            indices = CreateMesh(point_list);

            // Swapping the last two indices of each triangle gives it the winding of the input
            // instead of that of the reversed ring.
            if (area < 0 && orient)
            {
                int[] allignIndices = new int[indices.Length];

                for (int i = 0; i < indices.Length / 3; i++)
                {
                    allignIndices[i * 3] = indices[i * 3];
                    allignIndices[i * 3 + 1] = indices[(i * 3) + 2];
                    allignIndices[(i * 3) + 2] = indices[(i * 3) + 1];
                }

                return allignIndices;
            }

            return indices;
        }

        public static float BIG = 1e10f;

        /// <summary>
        /// Create a circular linked list of the points
        /// </summary>
        /// <returns>Returns the first element of the list</returns>
        PointList CreatePointList(Double2[] points, bool reverse)
        {
            // Needs at least two points. With one, pl_last stays null and closing the ring throws.
            PointList pl_root = new PointList();
            PointList pl = pl_root;
            PointList pl_last = null;
            pl.point = points[0];

            if (reverse)
                pl.index = points.Length - 1;
            else
                pl.index = 0;

            for (int i = 1; i < points.Length; i++)
            {
                pl_last = new PointList();
                if (reverse)
                    pl_last.index = points.Length - i - 1;
                else
                    pl_last.index = i;

                pl.next_element = pl_last;
                pl_last.point = points[i];
                pl = pl_last;
            }
            pl_last.next_element = pl_root;
            return pl_root;
        }


        /// <summary>
        /// Create a triangle mesh based on the input points
        /// </summary>
        /// <returns>Returns a list indices, every three consecutive points represent a triangle</returns>
        int[] CreateMesh(PointList pl_root)
        {
            List<int> triangles = new List<int>();

            PointList pl = pl_root;

            int it = 0;
            // Ear clipping. The cap of 100 passes per point ends the loop when no ear can be
            // found, and the triangles found so far are returned.
            while (it < 100 * points.Length)
            {
                it++;
                Double2 a = pl.point;
                Double2 b = pl.next_element.point;
                Double2 c = pl.next_element.next_element.point;

                if (IsPositiveTriangle(a, b, c, false))
                {

                    // After 30 passes per point, points lying on an ear's edge no longer block it,
                    // so touching or collinear vertices can still be clipped.
                    if (!PointsInsideTriangle(a, b, c, it > 30 * points.Length))
                    {
                        triangles.Add(pl.index);
                        triangles.Add(pl.next_element.index);
                        triangles.Add(pl.next_element.next_element.index);
                        // Unlinks the middle corner b. pl then moves on to c.
                        pl.next_element = pl.next_element.next_element;
                    }
                }

                // Two nodes left means the last triangle was emitted, giving N-2 triangles for N
                // points when every ear is found. Two input points end here with no triangle.
                if (pl.next_element.next_element == pl)
                    break;
                pl = pl.next_element;
            }

            return triangles.ToArray();
        }

    }


}
