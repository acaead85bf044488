namespace RalsaRo.Clipper
{
    using System.Collections.Generic;
    using Clipper2Lib;
    using RalsaRo.Geometry2D;

    /// <summary>
    /// Clip polygon set for boolean operations through Clipper2
    /// </summary>
    public class ClipperWrapper
    {
        /// <summary>
        /// Coordinates are multiplied by 10000 and rounded to integers, so detail below 0.0001 is
        /// lost.
        /// </summary>
        private const double Scale = 10000;
        private readonly Paths64 paths;

        public ClipperWrapper(SimplePolygon2D polygon)
        {
            paths = ClipperWrapper2.ToPaths(new List<List<Double2>> { polygon.Points }, Scale);
        }

        private ClipperWrapper(Paths64 paths)
        {
            this.paths = paths;
        }

        /// <summary>
        /// The subject polygon set with this (clip) polygon set cut out of it
        /// </summary>
        public ClipperWrapper Difference(ClipperWrapper subject)
        {
            // NonZero counts overlapping paths as filled, unlike the even-odd rule in
            // ClipperWrapper2.
            return new ClipperWrapper(Clipper.Difference(subject.paths, paths, FillRule.NonZero));
        }

        public int PolygonCount()
        {
            return paths.Count;
        }

        public SimplePolygon2D ToPolygon2D(int i)
        {
            // i must be in 0..PolygonCount()-1. Holes come back as separate polygons and are not
            // attached to an outer one.
            return new SimplePolygon2D(ClipperWrapper2.FromPaths(new Paths64 { paths[i] }, Scale)[0]);
        }
    }
}
