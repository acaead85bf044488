/*
 * Single-precision 2D vector with a zero constant and widening to Double2.
 */
namespace RalsaRo.Geometry2D
{
    /// <summary>
    /// 2D vector with single precision
    /// </summary>
    public struct Float2
    {
        public float X, Y;

        public Float2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Float2 Zero
        {
            get { return new Float2(0, 0); }
        }

        public Double2 ToDouble2()
        {
            // Widening is exact but keeps the float rounding, so 0.1f becomes 0.100000001490116.
            return new Double2(X, Y);
        }
    }
}
