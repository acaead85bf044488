// Stand-in for Word2Pdf.exe, the Windows converter RalsaRo's WordProcessor starts beside its assembly
// ("Word2Pdf.exe <in.docx> <out.pdf>", errors on standard error). It writes the text of the document's
// paragraphs into a PDF through PdfSharpCore; layout, tables and images are not rendered.
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Word2Pdf
{
    static class Program
    {
        static readonly XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        static int Main(string[] args)
        {
            try
            {
                XDocument doc;
                using (Package package = Package.Open(args[0], FileMode.Open, FileAccess.Read))
                using (Stream s = package.GetPart(new Uri("/word/document.xml", UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read))
                {
                    doc = XDocument.Load(s);
                }

                using (PdfDocument pdf = new PdfDocument())
                {
                    XFont font = new XFont("DejaVu Sans", 11);
                    XGraphics gfx = null;
                    double y = 0, margin = 50;
                    foreach (XElement p in doc.Descendants(w + "p"))
                    {
                        string text = string.Concat(p.Descendants(w + "t").Select(t => t.Value));
                        foreach (string line in Wrap(text))
                        {
                            if (gfx == null || y > gfx.PageSize.Height - margin)
                            {
                                gfx = XGraphics.FromPdfPage(pdf.AddPage());
                                y = margin;
                            }
                            gfx.DrawString(line, font, XBrushes.Black, margin, y);
                            y += font.Height * 1.2;
                        }
                    }
                    if (pdf.PageCount == 0)
                        pdf.AddPage();
                    pdf.Save(args[1]);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        // Splits a paragraph into lines of about 95 characters at spaces
        static string[] Wrap(string text)
        {
            var lines = new System.Collections.Generic.List<string>();
            string line = "";
            foreach (string word in text.Split(' '))
            {
                if (line.Length > 0 && line.Length + word.Length >= 95)
                {
                    lines.Add(line);
                    line = "";
                }
                line += (line.Length > 0 ? " " : "") + word;
            }
            lines.Add(line);
            return lines.ToArray();
        }
    }
}
