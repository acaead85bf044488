// Stand-in for iTextSharp.text.BaseColor (iTextSharp 5, not served here): an RGB colour with alpha,
// components 0..1, as DrawingPDFExporter uses it.
using PdfSharpCore.Drawing;

namespace iTextSharp.text
{
    public class BaseColor
    {
        public static readonly BaseColor RED = new BaseColor(1f, 0f, 0f);

        internal readonly float r, g, b, a;

        public BaseColor(float red, float green, float blue, float alpha = 1f)
        {
            r = red; g = green; b = blue; a = alpha;
        }

        internal XColor ToXColor(double alphaFactor = 1.0)
        {
            return XColor.FromArgb(ToByte(a * alphaFactor), ToByte(r), ToByte(g), ToByte(b));
        }

        private static int ToByte(double v)
        {
            return (int)System.Math.Round(System.Math.Max(0.0, System.Math.Min(1.0, v)) * 255.0);
        }
    }
}
