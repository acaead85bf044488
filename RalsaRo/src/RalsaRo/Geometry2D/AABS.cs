/*
 * Axis-aligned 2D box grown from points or from other boxes, with size and center, and with
 * containment, overlap and inclusion tests.
 */
namespace RalsaRo.Geometry2D
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Axis aligned bounding square (2D box). A new box is empty: Min = +max, Max = -max.
    /// </summary>
    public class AABS
    {
        /// <summary>
        /// These are fields rather than properties, so Update can set Min.X and the other
        /// components in place on the structs.
        /// </summary>
        public Double2 Min, Max;

        public AABS()
        {
            Min = new Double2(double.MaxValue, double.MaxValue);
            Max = new Double2(-double.MaxValue, -double.MaxValue);
        }

        public AABS(Double2 min, Double2 max)
        {
            Min = min;
            Max = max;
        }

        public Double2 Size
        {
            // On an empty box this is (-Infinity, -Infinity), since -MaxValue minus MaxValue
            // overflows.
            get { return Max - Min; }
        }

        public Double2 Center
        {
            // On an empty box this is (0, 0), since MaxValue and -MaxValue cancel.
            get { return (Min + Max) * 0.5; }
        }

        public void Update(double x, double y)
        {
            Min.X = Math.Min(Min.X, x);
            Min.Y = Math.Min(Min.Y, y);
            Max.X = Math.Max(Max.X, x);
            Max.Y = Math.Max(Max.Y, y);
        }

        public void Update(Double2 p)
        {
            Update(p.X, p.Y);
        }

        /// <summary>
        /// Merging an empty box leaves this box unchanged, because its corners lose every min and
        /// max comparison.
        /// </summary>
        public void Update(AABS other)
        {
            Min.X = Math.Min(Min.X, other.Min.X);
            Min.Y = Math.Min(Min.Y, other.Min.Y);
            Max.X = Math.Max(Max.X, other.Max.X);
            Max.Y = Math.Max(Max.Y, other.Max.Y);
        }

        public void Update(IEnumerable<Double2> points)
        {
            foreach (Double2 p in points)
            {
                Update(p);
            }
        }

        public bool Contains(Double2 p)
        {
            // Bounds are inclusive, so (10, 5) lies in the box (0,0)-(10,10).
            return p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y;
        }

        public bool Intersects(AABS other)
        {
            return Min.X <= other.Max.X && Max.X >= other.Min.X && Min.Y <= other.Max.Y && Max.Y >= other.Min.Y;
        }

        /// <summary>
        /// True when the other box lies inside this one
        /// </summary>
        public bool Includes(AABS other)
        {
            // Checking the two corners suffices for axis-aligned boxes. With this box at
            // (0,0)-(10,10), the other box (2,2)-(5,12) is not included because (5,12) lies
            // outside. An empty other box is never included.
            return Contains(other.Min) && Contains(other.Max);
        }
    }
}
