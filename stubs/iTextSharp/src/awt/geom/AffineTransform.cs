// Stand-in for iTextSharp.awt.geom.AffineTransform (iTextSharp 5, not served here): the 2-D affine maths
// DrawingPDFExporter calls. x' = m00*x + m01*y + m02, y' = m10*x + m11*y + m12.
using System;

namespace iTextSharp.awt.geom
{
    public class AffineTransform
    {
        internal double m00, m10, m01, m11, m02, m12;

        public AffineTransform()
        {
            SetToIdentity();
        }

        public AffineTransform(double m00, double m10, double m01, double m11, double m02, double m12)
        {
            this.m00 = m00; this.m10 = m10; this.m01 = m01; this.m11 = m11; this.m02 = m02; this.m12 = m12;
        }

        public static AffineTransform GetTranslateInstance(double mx, double my)
        {
            return new AffineTransform(1, 0, 0, 1, mx, my);
        }

        public static AffineTransform GetScaleInstance(double scx, double scy)
        {
            return new AffineTransform(scx, 0, 0, scy, 0, 0);
        }

        public void SetToIdentity()
        {
            m00 = m11 = 1;
            m10 = m01 = m02 = m12 = 0;
        }

        public void Translate(double mx, double my)
        {
            Concatenate(GetTranslateInstance(mx, my));
        }

        public void Rotate(double angle)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            Concatenate(new AffineTransform(cos, sin, -sin, cos, 0, 0));
        }

        /// <summary>this = this x t: t is applied first.</summary>
        public void Concatenate(AffineTransform t)
        {
            Set(Multiply(t, this));
        }

        /// <summary>this = t x this: this is applied first, then t.</summary>
        public void preConcatenate(AffineTransform t)
        {
            Set(Multiply(this, t));
        }

        public AffineTransform CreateInverse()
        {
            double det = m00 * m11 - m01 * m10;
            if (Math.Abs(det) < 1e-300)
            {
                // iTextSharp, like Java's AffineTransform, throws NoninvertibleTransformException
                // once the determinant is below 1e-10 in size; this stub throws
                // InvalidOperationException, and only below 1e-300.
                throw new InvalidOperationException("Determinant is zero");
            }
            return new AffineTransform(m11 / det, -m10 / det, -m01 / det, m00 / det,
                (m01 * m12 - m11 * m02) / det, (m10 * m02 - m00 * m12) / det);
        }

        public Point Transform(Point src, Point dst)
        {
            // A null dst throws here, while iTextSharp, like Java, allocates a new point for it.
            double x = src.x, y = src.y;
            dst.x = x * m00 + y * m01 + m02;
            dst.y = x * m10 + y * m11 + m12;
            return dst;
        }

        public void Transform(Point[] src, int srcOff, Point[] dst, int dstOff, int length)
        {
            for (int i = 0; i < length; i++)
            {
                dst[dstOff + i] = Transform(src[srcOff + i], dst[dstOff + i]);
            }
        }

        // Result of applying first, then second.
        private static AffineTransform Multiply(AffineTransform first, AffineTransform second)
        {
            return new AffineTransform(
                first.m00 * second.m00 + first.m10 * second.m01,
                first.m00 * second.m10 + first.m10 * second.m11,
                first.m01 * second.m00 + first.m11 * second.m01,
                first.m01 * second.m10 + first.m11 * second.m11,
                first.m02 * second.m00 + first.m12 * second.m01 + second.m02,
                first.m02 * second.m10 + first.m12 * second.m11 + second.m12);
        }

        private void Set(AffineTransform t)
        {
            m00 = t.m00; m10 = t.m10; m01 = t.m01; m11 = t.m11; m02 = t.m02; m12 = t.m12;
        }
    }
}
