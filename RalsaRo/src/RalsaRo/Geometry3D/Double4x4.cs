namespace RalsaRo.Geometry3D
{
    using System;

    /// <summary>
    /// 4x4 transformation matrix for row vectors (p' = p * M, as in DirectX): A * B applies A first.
    /// </summary>
    public class Double4x4
    {
        /// <summary>
        /// Elements, [row, column]
        /// </summary>
        private readonly double[,] m = new double[4, 4];

        public static Double4x4 Identity
        {
            // Ones on the diagonal and zeros elsewhere. A new instance on each read, so callers
            // may change it.
            get { return CreateScaling(1, 1, 1); }
        }

        public static Double4x4 CreateTranslation(double x, double y, double z)
        {
            Double4x4 r = Identity;
            // Row vectors put the translation in the bottom row: (1,2,3) moved by (10,0,0) gives
            // (11,2,3).
            r.m[3, 0] = x;
            r.m[3, 1] = y;
            r.m[3, 2] = z;
            return r;
        }

        public static Double4x4 CreateTranslation(Double3 t)
        {
            return CreateTranslation(t.X, t.Y, t.Z);
        }

        public static Double4x4 CreateScaling(double x, double y, double z)
        {
            Double4x4 r = new Double4x4();
            r.m[0, 0] = x;
            r.m[1, 1] = y;
            r.m[2, 2] = z;
            // m[3,3] = 1 keeps w at 1 for points, so TransformCoordinate divides by one.
            r.m[3, 3] = 1;
            return r;
        }

        /// <summary>
        /// Rotation about the Y axis (Z towards X for positive angles)
        /// </summary>
        public static Double4x4 CreateRotationY(double rad)
        {
            Double4x4 r = Identity;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            r.m[0, 0] = c;
            // With rad = pi/2, (0,0,1) maps to (1,0,0).
            r.m[0, 2] = -s;
            r.m[2, 0] = s;
            r.m[2, 2] = c;
            return r;
        }

        /// <summary>
        /// Counter-clockwise rotation about the Z axis
        /// </summary>
        public static Double4x4 CreateRotationZ(double rad)
        {
            Double4x4 r = Identity;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            r.m[0, 0] = c;
            // With rad = pi/2, (1,0,0) maps to (0,1,0).
            r.m[0, 1] = s;
            r.m[1, 0] = -s;
            r.m[1, 1] = c;
            return r;
        }

        public static Double4x4 operator *(Double4x4 a, Double4x4 b)
        {
            // The result starts at zero, so += sums row i of a times column j of b.
            Double4x4 r = new Double4x4();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        r.m[i, j] += a.m[i, k] * b.m[k, j];
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Transforms a point (w = 1) and divides by the resulting w
        /// </summary>
        public Double3 TransformCoordinate(Double3 p)
        {
            double[] v = new double[4];
            for (int j = 0; j < 4; j++)
            {
                // The point is a row vector with w = 1, hence the bare m[3, j] term.
                v[j] = p.X * m[0, j] + p.Y * m[1, j] + p.Z * m[2, j] + m[3, j];
            }
            // For the matrices built here and their products the last column stays (0,0,0,1), so
            // v[3] is 1.
            return new Double3(v[0] / v[3], v[1] / v[3], v[2] / v[3]);
        }
    }
}
