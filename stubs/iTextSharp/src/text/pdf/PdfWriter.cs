// Stand-in for iTextSharp.text.pdf.PdfWriter (iTextSharp 5, not served here): writes the pages of a Document
// into a stream as a PDF file through PdfSharpCore, as DrawingPDFExporter uses it.
using System;
using System.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace iTextSharp.text.pdf
{
    public class PdfWriter
    {
        private readonly Document document;
        private readonly Stream stream;
        private readonly PdfDocument pdf = new PdfDocument();
        private PdfContentByte directContent;
        private float userunit = 1f;
        private bool closed;
        internal XGraphics graphics;
        internal bool pageHasContent;

        private PdfWriter(Document document, Stream stream)
        {
            this.document = document;
            this.stream = stream;
        }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            var writer = new PdfWriter(document, os);
            document.writer = writer;
            return writer;
        }

        /// <summary>The content of the current page; coordinates in points, origin bottom-left, y up.</summary>
        public PdfContentByte DirectContent
        {
            get { return directContent ?? (directContent = new PdfContentByte(this)); }
        }

        /// <summary>false: the current page counts as written even without content.</summary>
        public bool PageEmpty { set { pageHasContent = !value; } }

        /// <summary>Size of one unit in points (/UserUnit, PDF 1.6), for pages over 14400 units.</summary>
        public float Userunit { set { userunit = value; } }

        internal void AddPage()
        {
            if (graphics != null)
            {
                graphics.Dispose();
            }
            PdfPage page = pdf.AddPage();
            page.Width = XUnit.FromPoint(document.pageSize.Width);
            page.Height = XUnit.FromPoint(document.pageSize.Height);
            graphics = XGraphics.FromPdfPage(page);
            // PDF user space: origin bottom-left, y up.
            graphics.MultiplyTransform(new XMatrix(1, 0, 0, -1, 0, document.pageSize.Height));
            pageHasContent = false;
        }

        /// <summary>Writes the file and closes the stream; later calls do nothing.</summary>
        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            if (graphics != null)
            {
                graphics.Dispose();
            }
            // Any value is written here; iTextSharp rejects a user unit below 1 or above 75000.
            if (userunit != 1f)
            {
                pdf.Version = Math.Max(pdf.Version, 16);
                foreach (PdfPage page in pdf.Pages)
                {
                    page.Elements.SetReal("/UserUnit", userunit);
                }
            }
            pdf.Save(stream, true);
        }
    }
}
