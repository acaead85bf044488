namespace RalsaRo.Geometry3D
{
    using System;

    /// <summary>
    /// 3D vector with single precision
    /// </summary>
    public struct Float3
    {
        public float X, Y, Z;

        public Float3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Length()
        {
            // Euclidean length: (3, 4, 0) gives 5. The squares are summed in float before
            // Math.Sqrt.
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public static Float3 operator -(Float3 a, Float3 b)
        {
            return new Float3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
    }
}
