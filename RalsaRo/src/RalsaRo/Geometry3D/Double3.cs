namespace RalsaRo.Geometry3D
{
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;
    using RalsaRo.Geometry2D;

    /// <summary>
    /// 3D vector / point with double precision
    /// </summary>
    public struct Double3
    {
        /// <summary>
        /// Components
        /// </summary>
        public double X, Y, Z;

        public Double3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// A new value on each read; equal to default(Double3).
        /// </summary>
        public static Double3 Zero
        {
            get { return new Double3(0, 0, 0); }
        }

        /// <summary>
        /// Left out of data contract serialization because it only mirrors X and Y.
        /// </summary>
        [IgnoreDataMember]
        public Double2 XY
        {
            get { return new Double2(X, Y); }
            // Setting XY leaves Z unchanged.
            set { X = value.X; Y = value.Y; }
        }

        [IgnoreDataMember]
        public Double3 YZX
        {
            // Cyclic shift of the components: (1, 2, 3) becomes (2, 3, 1).
            get { return new Double3(Y, Z, X); }
        }

        public static Double3 Cross(Double3 a, Double3 b)
        {
            // Cross((1,0,0), (0,1,0)) gives (0,0,1).
            return new Double3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Double3 operator +(Double3 a, Double3 b)
        {
            return new Double3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Double3 operator -(Double3 a, Double3 b)
        {
            return new Double3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Double3 operator -(Double3 a)
        {
            return new Double3(-a.X, -a.Y, -a.Z);
        }

        public static Double3 operator *(Double3 a, double s)
        {
            return new Double3(a.X * s, a.Y * s, a.Z * s);
        }

        public static bool operator ==(Double3 a, Double3 b)
        {
            // Exact comparison with no tolerance; a value with a NaN component is unequal to
            // itself.
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Double3 a, Double3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Double3 && this == (Double3)obj;
        }

        public override int GetHashCode()
        {
            return (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
        }

        /// <summary>
        /// "X Y Z" in invariant culture, read back by <see cref="Parse"/>
        /// </summary>
        public override string ToString()
        {
            // "R" round-trips each double, so Parse restores the exact components.
            return ToString("R");
        }

        public string ToString(string format)
        {
            return X.ToString(format, CultureInfo.InvariantCulture) + " " + Y.ToString(format, CultureInfo.InvariantCulture) + " " + Z.ToString(format, CultureInfo.InvariantCulture);
        }

        public static Double3 Parse(string s)
        {
            // Repeated spaces are skipped, and parts after the third are ignored. Fewer than three
            // parts throw IndexOutOfRangeException.
            string[] parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new Double3(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));
        }
    }
}
