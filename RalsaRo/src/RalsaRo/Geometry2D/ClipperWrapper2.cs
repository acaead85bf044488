namespace RalsaRo.Geometry2D
{
    using System.Collections.Generic;
    using System.Linq;
    using Clipper2Lib;

    /// <summary>
    /// Polygon clipping and offsetting through Clipper2; coordinates are scaled by scale to integers
    /// </summary>
    public static class ClipperWrapper2
    {
        /// <summary>
        /// Intersection of the subject polygons with the clip polygons (even-odd)
        /// </summary>
        public static List<List<Double2>> ClipMesh(List<List<Double2>> subject, List<List<Double2>> clip, float scale = 10000f)
        {
            // Even-odd: an area covered by two clip polygons counts as outside. The float scale is
            // widened to double.
            return FromPaths(Clipper.Intersect(ToPaths(subject, scale), ToPaths(clip, scale), FillRule.EvenOdd), scale);
        }

        /// <summary>
        /// Grows (offset > 0) or shrinks the closed polygons by offset
        /// </summary>
        public static List<List<Double2>> OffsetPath(List<List<Double2>> path, double offset, float scale)
        {
            // offset is in input units and is scaled together with the points. EndType.Polygon
            // treats every path as closed.
            return FromPaths(Clipper.InflatePaths(ToPaths(path, scale), offset * scale, JoinType.Miter, EndType.Polygon), scale);
        }

        /// <summary>
        /// The pieces of the open polyline inside the clip polygons
        /// </summary>
        public static IEnumerable<List<Double2>> ClipLines(List<Double2> polyline, List<List<Double2>> clip, float scale)
        {
            // A Clipper64 instance is used because only it accepts open subjects.
            var clipper = new Clipper64();
            clipper.AddOpenSubject(ToPaths(new List<List<Double2>> { polyline }, scale));
            clipper.AddClip(ToPaths(clip, scale));
            Paths64 closed = new Paths64(), open = new Paths64();
            // The clipped lines come out in open. closed is only filled by closed subjects, so it
            // stays empty here.
            clipper.Execute(ClipType.Intersection, FillRule.EvenOdd, closed, open);
            return FromPaths(open, scale);
        }

        internal static Paths64 ToPaths(List<List<Double2>> paths, double scale)
        {
            // Point64 rounds the scaled values. With scale 10000, 1.23456 becomes 12346.
            return new Paths64(paths.Select(p => new Path64(p.Select(v => new Point64(v.X * scale, v.Y * scale)))));
        }

        internal static List<List<Double2>> FromPaths(Paths64 paths, double scale)
        {
            // Dividing by the same scale puts every result on a grid of 1/scale.
            return paths.Select(p => p.Select(v => new Double2(v.X / scale, v.Y / scale)).ToList()).ToList();
        }
    }
}
