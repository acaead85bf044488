// Stand-in for iTextSharp.text.pdf.PdfSpotColor (iTextSharp 5, not served here): a named ink with its
// alternate RGB colour, as DrawingPDFExporter uses it. The page shows the alternate colour; the name is not kept.
namespace iTextSharp.text.pdf
{
    public class PdfSpotColor
    {
        internal readonly BaseColor altcs;

        public PdfSpotColor(string name, BaseColor altcs)
        {
            this.altcs = altcs;
        }
    }
}
