// Stand-in for iTextSharp.text.Utilities (iTextSharp 5, not served here): the unit conversions
// DrawingPDFExporter calls (1 pt = 1/72 inch).
namespace iTextSharp.text
{
    public static class Utilities
    {
        public static float MillimetersToPoints(float value)
        {
            return value / 25.4f * 72f;
        }

        public static float PointsToMillimeters(float value)
        {
            return value / 72f * 25.4f;
        }
    }
}
