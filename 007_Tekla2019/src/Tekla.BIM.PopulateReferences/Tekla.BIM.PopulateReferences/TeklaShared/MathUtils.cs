using System.Globalization;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Datatype;
using System;

namespace TeklaShared.Common
{
    public class MathUtils
    {
        public static Vector ToMeter(Vector vector)
        {
            var point = vector as Point;
            if (point == null) throw new System.InvalidCastException("Cannot cast Vector to Point");
            var getVector = ToMeter(vector as Point);
            return getVector;
        }

        public static double ToMeter(double value)
        {
            if (value == 0) return value;

            switch (Distance.CurrentUnitType)
            {
                case Distance.UnitType.Millimeter:
                    return value / 1000;
                case Distance.UnitType.Centimeter:
                    return value / 10;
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

        public static BoundingBoxUV ToMeter(BoundingBoxUV boxUv)
        {
            var min = ToMeter(boxUv.Min);
            var max = ToMeter(boxUv.Max);

            return new BoundingBoxUV(min, max);
        }

        public static UV ToMeter(UV uv)
        {
            return new UV(ToMeter(uv.U), ToMeter(uv.V));
        }

        public static Vector ToMeter(Point point)
        {
            if (point == null) throw new NullReferenceException("Point is invalid");
            switch (Distance.CurrentUnitType)
            {
                case Distance.UnitType.Millimeter:
                    return new Vector(point.DivideBy(1000));
                case Distance.UnitType.Centimeter:
                    return new Vector(point.DivideBy(10));
                case Distance.UnitType.Meter:
                    return new Vector(point);
                case Distance.UnitType.Inch:
                    return new Vector(point.MultiplyBy(0.0254));
                case Distance.UnitType.Foot:
                    return new Vector(point.MultiplyBy(0.3048));
                default:
                    return null;
            }
        }

        public static NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;

        public static object GetPoint(Point origin)
        {
            return origin.X.ToString("0.####", nfi) + " " + origin.Y.ToString("0.####", nfi) + " " + origin.Z.ToString("0.####", nfi);
        }

        public static string GetPoint(UV p)
        {
            return p.U.ToString("0.####", nfi) + " " + p.V.ToString("0.####", nfi);
        }
    }
}
