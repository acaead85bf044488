/*
 * Axis-aligned 3D box that grows point by point and is tested for overlap with another box.
 */
namespace RalsaRo.Geometry
{
    using System;
    using RalsaRo.Geometry3D;

    /// <summary>
    /// Axis aligned 3D bounding box. A new box is empty and intersects nothing.
    /// </summary>
    public class AABB
    {
        /// <summary>
        /// Min starts at +MaxValue and max at -MaxValue, so the first Update sets both corners to
        /// that point.
        /// </summary>
        private Double3 min = new Double3(double.MaxValue, double.MaxValue, double.MaxValue);
        private Double3 max = new Double3(-double.MaxValue, -double.MaxValue, -double.MaxValue);

        public void Update(Double3 p)
        {
            min = new Double3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Double3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }

        public bool Intersects(AABB other)
        {
            // Touching faces count as overlap (<= and >=). An empty box fails the test because its
            // min exceeds any real max.
            return min.X <= other.max.X && max.X >= other.min.X && min.Y <= other.max.Y && max.Y >= other.min.Y && min.Z <= other.max.Z && max.Z >= other.min.Z;
        }
    }
}
