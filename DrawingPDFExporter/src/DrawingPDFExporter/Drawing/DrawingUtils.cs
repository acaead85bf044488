/*
 * Small conversions for PDF drawing with iTextSharp: packed colours to rgb, alpha and BaseColor,
 * fill opacity through a graphics state, angle units and text extents.
 */
using System;
using iTextSharp.text;
using iTextSharp.text.pdf;
using RalsaRo.Geometry3D;

namespace Calbedex.Utilities.DrawingPDFExporter.Drawing {
    public class DrawingUtils {

        /// <summary>
        /// Splits a drawing colour 0xAARRGGBB into its rgb parts (0..1) and alpha (0..1).
        /// </summary>
        public static void ToColor(int argb, out Double3 rgb, out double alpha) {
            // Masking each shifted byte keeps the sign of a negative argb out. For example,
            // 0x80FF0000 gives rgb (1, 0, 0) and alpha 128/255 ≈ 0.502.
            rgb = new Double3(((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0);
            alpha = ((argb >> 24) & 0xFF) / 255.0;
        }

        public static BaseColor ToColor(Double3 rgb) {
            return ToColor(rgb, 1.0);
        }

        public static BaseColor ToColor(Double3 rgb, double alpha) {
            return new BaseColor((float)rgb.X, (float)rgb.Y, (float)rgb.Z, (float)alpha);
        }

        /// <summary>
        /// Starts the content with an explicit opaque fill state, so Adobe Reader does not take one over from before.
        /// </summary>
        public static void FixAdobeReader(PdfContentByte content) {
            SetAlphaFill(content, 1.0);
        }

        public static void SetAlphaFill(PdfContentByte content, double alpha) {
            // Only fill opacity is set; stroke opacity keeps its current value.
            var state = new PdfGState();
            state.FillOpacity = (float)alpha;
            content.SetGState(state);
        }

        public static double DegreesToRadians(double degrees) {
            return degrees * Math.PI / 180.0;
        }

        public static double RadiansToDegrees(double radians) {
            return radians * 180.0 / Math.PI;
        }

        public static double GetTextWidth(BaseFont font, double size, string text) {
            return font.GetWidthPoint(text, (float)size);
        }

        public static double GetTextHeight(BaseFont font, double size, string text) {
            // Ascent minus descent gives the full height of this particular text, because the
            // descent of glyphs below the baseline is negative.
            return font.GetAscentPoint(text, (float)size) - font.GetDescentPoint(text, (float)size);
        }

    }

}
