// Stand-in for iTextSharp.text.Font (iTextSharp 5, not served here): a BaseFont at a size, with style bits
// (bold/italic are simulated when drawn) and a colour, as DrawingPDFExporter uses it.
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public class Font
    {
        public const int NORMAL = 0;
        public const int BOLD = 1;
        public const int ITALIC = 2;
        public const int BOLDITALIC = 3;

        private readonly BaseFont baseFont;
        private int style;
        internal BaseColor color;

        public Font(BaseFont bf, float size) : this(bf, size, NORMAL, null)
        {
        }

        internal Font(BaseFont bf, float size, int style, BaseColor color)
        {
            baseFont = bf;
            Size = size;
            this.style = style;
            this.color = color;
        }

        /// <summary>"unknown" when no font was found.</summary>
        public string Familyname { get { return baseFont == null ? "unknown" : baseFont.familyName; } }

        public BaseFont BaseFont { get { return baseFont; } }

        public float Size { get; set; }

        public int Style { get { return style; } }

        public BaseColor Color { set { color = value; } }

        public void SetStyle(int style)
        {
            this.style = style;
        }

        /// <summary>Adds the named style ("bold", "italic").</summary>
        public void SetStyle(string style)
        {
            // Only an exact "bold" or "italic" counts here; iTextSharp also reads "underline",
            // "line-through" and combined names.
            if (style == "bold")
            {
                this.style |= BOLD;
            }
            else if (style == "italic")
            {
                this.style |= ITALIC;
            }
        }
    }
}
