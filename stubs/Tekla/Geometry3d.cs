// Stands in for the Tekla Structures Open API (Tekla.Structures.dll, Geometry3d): points, vectors, boxes,
// coordinate systems and matrices, computed for real.
namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X;
        public double Y;
        public double Z;

        public Point() { }

        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Internal here, while the Tekla API's Point(Point) copy constructor is public, so code
        /// outside this assembly cannot call it.
        /// </summary>
        internal Point(Point point) : this(point.X, point.Y, point.Z) { }

        public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static bool operator ==(Point a, Point b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Point a, Point b) => !(a == b);

        public override bool Equals(object obj) => obj is Point p && this == p;

        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    }

    public class Vector : Point
    {
        public Vector() { }

        public Vector(double x, double y, double z) : base(x, y, z) { }

        public Vector(Point point) : base(point) { }

        public double Dot(Vector v) => X * v.X + Y * v.Y + Z * v.Z;
    }

    public class AABB
    {
        public Point MinPoint;
        public Point MaxPoint;

        public AABB(Point minPoint, Point maxPoint)
        {
            MinPoint = minPoint;
            MaxPoint = maxPoint;
        }

        public Point GetCenterPoint()
        {
            return new Point((MinPoint.X + MaxPoint.X) / 2, (MinPoint.Y + MaxPoint.Y) / 2, (MinPoint.Z + MaxPoint.Z) / 2);
        }
    }

    public class CoordinateSystem
    {
        public Point Origin;
        public Vector AxisX;
        public Vector AxisY;

        internal CoordinateSystem() : this(new Point(), new Vector(1, 0, 0), new Vector(0, 1, 0)) { }

        /// <summary>
        /// Both constructors are internal here, while Tekla's CoordinateSystem constructors are
        /// public, so other assemblies cannot build a coordinate system.
        /// </summary>
        internal CoordinateSystem(Point origin, Vector axisX, Vector axisY)
        {
            Origin = origin;
            AxisX = axisX;
            AxisY = axisY;
        }
    }

    // Affine transformation: three rows of rotation plus the translation row.
    public class Matrix
    {
        private readonly double[,] m = new double[4, 3];

        // Builds the local-to-global matrix of a coordinate system (axes normalised, Z = X x Y).
        internal static Matrix ToGlobal(CoordinateSystem cs)
        {
            Vector x = Unit(cs.AxisX);
            Vector y = Unit(cs.AxisY);
            Vector z = Unit(new Vector(x.Y * y.Z - x.Z * y.Y, x.Z * y.X - x.X * y.Z, x.X * y.Y - x.Y * y.X));
            var r = new Matrix();
            Vector[] rows = { x, y, z };
            for (int i = 0; i < 3; i++)
            {
                r.m[i, 0] = rows[i].X;
                r.m[i, 1] = rows[i].Y;
                r.m[i, 2] = rows[i].Z;
            }
            r.m[3, 0] = cs.Origin.X;
            r.m[3, 1] = cs.Origin.Y;
            r.m[3, 2] = cs.Origin.Z;
            return r;
        }

        private static Vector Unit(Vector v)
        {
            double l = System.Math.Sqrt(v.Dot(v));
            return l == 0 ? new Vector(v) : new Vector(v.X / l, v.Y / l, v.Z / l);
        }

        public Point Transform(Point p)
        {
            return new Point(
                p.X * m[0, 0] + p.Y * m[1, 0] + p.Z * m[2, 0] + m[3, 0],
                p.X * m[0, 1] + p.Y * m[1, 1] + p.Z * m[2, 1] + m[3, 1],
                p.X * m[0, 2] + p.Y * m[1, 2] + p.Z * m[2, 2] + m[3, 2]);
        }
    }
}
