/*
 * Converts lengths from the unit in Tekla's Distance.CurrentUnitType into meters, and formats
 * coordinates as invariant text. Scalars, points, vectors, 2D UV pairs and UV boxes all end up in
 * the scalar or Point conversion. Those read the current unit on every call, so results follow the
 * setting at call time. BoundingBoxUV flattens a 3D box to its X and Y extents. The instance
 * ToMeter methods convert in place, while the MathUtils overloads return new objects.
 */
using System.Globalization;
using Tekla.Structures.Datatype;
using Tekla.Structures.Geometry3d;

namespace TeklaShared.Common
{
    /// <summary>
    /// Axis-aligned 2D box held as two UV corners; Min and Max can be replaced through their
    /// setters and are not checked against each other.
    /// </summary>
    public class BoundingBoxUV
    {
        public UV Min { get; set; }
        public UV Max { get; set; }

        /// <summary>
        /// Drops Z: an AABB from (0,0,0) to (100,200,300) gives Min (0,0) and Max (100,200).
        /// </summary>
        public BoundingBoxUV(AABB boundingBox)
        {
            Min = new UV(boundingBox.MinPoint.X, boundingBox.MinPoint.Y);
            Max = new UV(boundingBox.MaxPoint.X, boundingBox.MaxPoint.Y);
        }

        public BoundingBoxUV(UV min, UV max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Converts in place by swapping in new UV objects, so each call scales again: in
        /// millimeters a Max of (2000, 0) becomes (2, 0), and a second call gives (0.002, 0). Use
        /// MathUtils.ToMeter(BoundingBoxUV) for a converted copy.
        /// </summary>
        public void ToMeter()
        {
            Min = MathUtils.ToMeter(Min);
            Max = MathUtils.ToMeter(Max);
        }
    }

    /// <summary>
    /// Pair of planar coordinates whose U and V are readable only inside this assembly; apart from
    /// ToMeter, its operations return new instances.
    /// </summary>
    public class UV
    {
        private double u;
        private double v;

        internal double U => u;

        internal double V => v;
        
        public UV(){}
        public UV(double u, double v)
        {
            this.u = u;
            this.v = v;
        }

        public override string ToString()
        {
            return $"({u}, {v})";
        }
        
        /// <summary>
        /// Scaling works with the number on either side; a null UV throws NullReferenceException
        /// explicitly rather than reaching Multiply.
        /// </summary>
        public static UV operator *(double value, UV right)
        {
            if (right == null)
                throw new System.NullReferenceException();
            return right.Multiply(value);
        }

        public static UV operator *(UV left, double value)
        {
            if (left == null)
                throw new System.NullReferenceException();
            return left.Multiply(value);
        }
        
        /// <summary>
        /// A null left operand throws ArgumentException, but a null right operand yields null, so a
        /// missing value passes on to the caller; e.g. (3, 4) - (1, 1) gives (2, 3). Addition below
        /// follows the same null rules.
        /// </summary>
        public static UV operator -(UV left, UV right)
        {
            if (left == null)
                throw new System.ArgumentException();
            if (right == null)
                return null;
            return left.Subtract(right);
        }

        public static UV operator +(UV left, UV right)
        {
            if (left == null)
                throw new System.ArgumentException();
            if (right == null)
                return null;
            return left.Add(right);
        }

        private UV Subtract(UV right)
        {
            if (right == null)
                throw new System.ArgumentException();
            return new UV(u - right.U, v - right.V);
        }

        private UV Add(UV right)
        {
            if (right == null)
                throw new System.ArgumentException();
            return new UV(u + right.U, v + right.V);
        }

        private UV Multiply(double value)
        {
            return new UV(u * value, v * value);
        }

        /// <summary>
        /// Mutates this instance, so repeated calls divide again and every holder of the reference
        /// sees the change.
        /// </summary>
        public void ToMeter()
        {
            v = MathUtils.ToMeter(v);
            u = MathUtils.ToMeter(u);
        }
    }
    
    public static class MathUtils
    {
        /// <summary>
        /// Number format for Geometry3D
        /// </summary>
        public static NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;

        /// <summary>
        /// Converts a Vector into meters
        /// </summary>
        /// <param name="vector">Vector to convert to meter</param>
        /// <returns></returns>
        public static Vector ToMeter(Vector vector)
        {
            if (vector == null)
                throw new System.InvalidCastException("Cannot cast Vector to Point");
            // Tekla's Vector derives from Point, so this cast only selects the Point overload,
            // which returns a new Vector.
            return ToMeter((Point)vector);
        }

        /// <summary>
        /// Converts a double value into meters.
        /// </summary>
        /// <param name="value">Value to convert to meters</param>
        /// <returns></returns>
        public static double ToMeter(this double value)
        {
            // Zero converts to zero in every unit, so the unit lookup is skipped.
            if (value == 0)
                return value;
            // In millimeters 2500 gives 2.5, in inches 10 gives 0.254, and any unlisted unit
            // returns the value unchanged.
            switch (Distance.CurrentUnitType)
            {
                case Distance.UnitType.Millimeter:
                    return value / 1000;
                case Distance.UnitType.Centimeter:
                    return value / 100;
                case Distance.UnitType.Meter:
                    return value;
                case Distance.UnitType.Inch:
                    return value * 0.0254;
                case Distance.UnitType.Foot:
                    return value * 0.3048;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Converts a Bounding Box UV into a meter longform
        /// </summary>
        /// <param name="boxUv"></param>
        public static BoundingBoxUV ToMeter(BoundingBoxUV boxUv)
        {
            // Builds a new box from converted copies and leaves boxUv untouched, unlike
            // BoundingBoxUV.ToMeter.
            var min = ToMeter(boxUv.Min);
            var max = ToMeter(boxUv.Max);

            return new BoundingBoxUV(min, max);
        }
        
        /// <summary>
        /// Converts a UV into a Meter Longform.
        /// </summary>
        /// <param name="uv"></param>
        public static UV ToMeter(UV uv)
        {
            return new UV(ToMeter(uv.U), ToMeter(uv.V));
        }

        /// <summary>
        /// Converts a Point (Meter Longform) into meters
        /// </summary>
        /// <param name="point">The point to convert to Meter Longform</param>
        /// <returns></returns>
        public static Vector ToMeter(Point point)
        {
            if (point == null)
                throw new System.NullReferenceException("Point is invalid");
            // Unlike the scalar overload, an unlisted unit returns null here; e.g. in millimeters
            // (1000, 0, -500) becomes (1, 0, -0.5), with DivideBy mapping zero components straight
            // to zero.
            switch (Distance.CurrentUnitType)
            {
                case Distance.UnitType.Millimeter:
                    return new Vector(Extensions.DivideBy(point, 1000));
                case Distance.UnitType.Centimeter:
                    return new Vector(Extensions.DivideBy(point, 100));
                case Distance.UnitType.Meter:
                    return new Vector(point);
                case Distance.UnitType.Inch:
                    return new Vector(Extensions.MultiplyBy(point, 0.0254));
                case Distance.UnitType.Foot:
                    return new Vector(Extensions.MultiplyBy(point, 0.3048));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns an ToString Invariant Culture format of an object
        /// </summary>
        /// <param name="origin">The point to format</param>
        /// <returns></returns>
        public static object GetPoint(this Point origin)
        {
            // Up to four decimals, trailing zeros dropped, dot separator from nfi: (1.5, 2,
            // 0.123456) gives "1.5 2 0.1235"; the result is a string typed as object.
            return origin.X.ToString("0.####", nfi) + " " + origin.Y.ToString("0.####", nfi) + " " +
                   origin.Z.ToString("0.####", nfi);
        }
        
        /// <summary>
        /// Returns an ToString Invariant Culture format of an object
        /// </summary>
        /// <param name="p">The UV to format</param>
        /// <returns></returns>
        public static string GetPoint(this UV p)
        {
            // Same four-decimal invariant format for the two coordinates, separated by one space.
            return p.U.ToString("0.####", nfi) + " " + p.V.ToString("0.####", nfi);
        }
    }
}
