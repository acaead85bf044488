// Stand-in for iTextSharp.awt.geom.Point2D and Point (iTextSharp 5, not served here): the points
// AffineTransform maps for 002 DrawingPDFExporter.
namespace iTextSharp.awt.geom
{
    public abstract class Point2D
    {
        public abstract double GetX();
        public abstract double GetY();
        public abstract void SetLocation(double x, double y);
    }

    public class Point : Point2D
    {
        public double x;
        public double y;

        public Point(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public override double GetX() { return x; }
        public override double GetY() { return y; }
        public override void SetLocation(double x, double y) { this.x = x; this.y = y; }
    }
}
