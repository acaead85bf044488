// Stand-in for iTextSharp.awt.geom.Point (iTextSharp 5, not served here): the points AffineTransform maps
// for DrawingPDFExporter.
namespace iTextSharp.awt.geom
{
    public class Point
    {
        public double x;
        public double y;

        public Point(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
