/*
 * Mutable 2D double vector used both as a point and as a direction. It offers length,
 * normalization, distance, rotation, dot and cross products, arithmetic operators, exact equality,
 * and an invariant-culture text form that Parse reads back.
 */
namespace RalsaRo.Geometry2D
{
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;

    /// <summary>
    /// 2D vector / point with double precision
    /// </summary>
    public struct Double2
    {
        /// <summary>
        /// Components
        /// </summary>
        public double X, Y;

        public Double2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static Double2 Zero
        {
            get { return new Double2(0, 0); }
        }

        /// <summary>
        /// Keeps the data contract serializer from writing these derived views as extra members.
        /// </summary>
        [IgnoreDataMember]
        public Double2 XY
        {
            get { return this; }
        }

        [IgnoreDataMember]
        public Double2 YX
        {
            get { return new Double2(Y, X); }
        }

        public double Length()
        {
            return Math.Sqrt(X * X + Y * Y);
        }

        /// <summary>
        /// Normalizes this vector in place
        /// </summary>
        public void Normalize()
        {
            // A zero vector gives 0/0, so both components become NaN.
            double len = Length();
            X /= len;
            Y /= len;
        }

        public static Double2 Normalize(Double2 v)
        {
            // v is a copy passed by value, so normalizing it leaves the caller's vector untouched.
            v.Normalize();
            return v;
        }

        public double Dist(Double2 other)
        {
            return (this - other).Length();
        }

        public double DistSq(Double2 other)
        {
            double dx = X - other.X, dy = Y - other.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Rotates this vector counter-clockwise in place
        /// </summary>
        public void Rotate(double radians)
        {
            // The old X is kept in a local because the new Y still needs it. Rotating (1, 0) by
            // π/2 gives about (0, 1).
            double c = Math.Cos(radians), s = Math.Sin(radians);
            double x = X * c - Y * s;
            Y = X * s + Y * c;
            X = x;
        }

        public static double Dot(Double2 a, Double2 b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        /// <summary>
        /// Z component of the cross product: positive when b lies counter-clockwise of a
        /// </summary>
        public static double Cross(Double2 a, Double2 b)
        {
            // Example: a = (1, 0) and b = (0, 1) give 1·1 − 0·0 = 1.
            return a.X * b.Y - a.Y * b.X;
        }

        public static Double2 operator +(Double2 a, Double2 b)
        {
            return new Double2(a.X + b.X, a.Y + b.Y);
        }

        public static Double2 operator -(Double2 a, Double2 b)
        {
            return new Double2(a.X - b.X, a.Y - b.Y);
        }

        public static Double2 operator -(Double2 a)
        {
            return new Double2(-a.X, -a.Y);
        }

        public static Double2 operator *(Double2 a, double s)
        {
            return new Double2(a.X * s, a.Y * s);
        }

        public static bool operator ==(Double2 a, Double2 b)
        {
            // Exact comparison with no tolerance. A NaN component makes a vector unequal even to
            // itself.
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(Double2 a, Double2 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Double2 && this == (Double2)obj;
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this is (X hash × 397) XOR Y hash, and
            // swapping X and Y changes the hash.
            return X.GetHashCode() * 397 ^ Y.GetHashCode();
        }

        /// <summary>
        /// "X Y" in invariant culture, read back by <see cref="Parse"/>
        /// </summary>
        public override string ToString()
        {
            // "R" round-trips each double, so Parse on this text gives back the same values.
            return ToString("R");
        }

        public string ToString(string format)
        {
            return X.ToString(format, CultureInfo.InvariantCulture) + " " + Y.ToString(format, CultureInfo.InvariantCulture);
        }

        public static Double2 Parse(string s)
        {
            // RemoveEmptyEntries tolerates repeated spaces, so "1.5  -2" gives (1.5, -2). Parts
            // after the second are ignored, and fewer than two parts throws
            // IndexOutOfRangeException.
            string[] parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new Double2(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }
}
