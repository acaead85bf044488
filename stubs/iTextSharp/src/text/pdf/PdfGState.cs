// Stand-in for iTextSharp.text.pdf.PdfGState (iTextSharp 5, not served here): the fill opacity of the
// graphics state, as DrawingPDFExporter sets it.
namespace iTextSharp.text.pdf
{
    public class PdfGState
    {
        internal float fillOpacity = 1f;

        /// <summary>0 transparent .. 1 opaque.</summary>
        public float FillOpacity { set { fillOpacity = value; } }
    }
}
