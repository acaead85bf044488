// Stand-in for iTextSharp.text.Rectangle and iTextSharp.text.PageSize (iTextSharp 5, not served here):
// page rectangles in PDF points as DrawingPDFExporter uses them.
namespace iTextSharp.text
{
    public class Rectangle
    {
        internal float llx, lly, urx, ury;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            this.llx = llx; this.lly = lly; this.urx = urx; this.ury = ury;
        }

        public Rectangle(float urx, float ury) : this(0, 0, urx, ury)
        {
        }

        public float Width { get { return urx - llx; } }

        public float Height { get { return ury - lly; } }

        /// <summary>The same rectangle turned by 90 degrees: width and height swapped.</summary>
        public Rectangle Rotate()
        {
            // Unlike iTextSharp, whose Rotate also adds 90 to the rectangle's Rotation, this stub
            // keeps no rotation and only swaps the sides.
            return new Rectangle(lly, llx, ury, urx);
        }
    }

    public static class PageSize
    {
        public static readonly Rectangle A0 = new Rectangle(2384, 3370);
        public static readonly Rectangle A1 = new Rectangle(1684, 2384);
        public static readonly Rectangle A2 = new Rectangle(1191, 1684);
        public static readonly Rectangle A3 = new Rectangle(842, 1191);
        public static readonly Rectangle A4 = new Rectangle(595, 842);
        public static readonly Rectangle A5 = new Rectangle(420, 595);
        public static readonly Rectangle A6 = new Rectangle(297, 420);
        public static readonly Rectangle A7 = new Rectangle(210, 297);
        public static readonly Rectangle A8 = new Rectangle(148, 210);
        public static readonly Rectangle A9 = new Rectangle(105, 148);
        public static readonly Rectangle A10 = new Rectangle(73, 105);
    }
}
