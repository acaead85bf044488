// Stand-in for iTextSharp.text.Document (iTextSharp 5, not served here): a PDF document of one page size
// whose pages a PdfWriter (PdfSharpCore underneath) writes, as DrawingPDFExporter uses it.
using System;

namespace iTextSharp.text
{
    public class Document : IDisposable
    {
        internal readonly Rectangle pageSize;
        internal iTextSharp.text.pdf.PdfWriter writer;

        public Document(Rectangle pageSize)
        {
            this.pageSize = pageSize;
        }

        public void Open()
        {
            // Throws without a bound PdfWriter; iTextSharp's Document opens without one.
            writer.AddPage();
        }

        /// <summary>Starts a new page unless the current page is still empty.</summary>
        public bool NewPage()
        {
            if (writer.pageHasContent)
            {
                writer.AddPage();
                return true;
            }
            return false;
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
