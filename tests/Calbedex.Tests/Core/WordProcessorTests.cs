/*
 * Builds small Word packages on disk with System.IO.Packaging, then runs WordProcessor on them.
 * Tags such as {{S:...}}, {{T:...}}, {{DT...}} and {{I:...}} are extracted as links and given
 * values. The filled result is written as a docx or a PDF, whose contents are then read back.
 * xUnit makes a new instance for each test, so the constructor and Dispose give every test its own
 * temporary directory and remove it afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using RalsaRo.Text;
using Xunit;

namespace Calbedex.Tests.Core
{
    public class WordProcessorTests : IDisposable
    {
        /// <summary>
        /// The WordprocessingML namespace, used both for every w: element and for reading text runs
        /// back.
        /// </summary>
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        readonly string dir = Path.Combine(Path.GetTempPath(), "wp" + Guid.NewGuid().ToString("N"));

        public WordProcessorTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes the XML string as a UTF-8 part at the given URI; disposing the stream flushes the
        /// bytes into the part.
        /// </summary>
        static void AddPart(Package package, string uri, string contentType, string xml)
        {
            PackagePart part = package.CreatePart(new Uri(uri, UriKind.Relative), contentType);
            using (Stream s = part.GetStream())
            {
                byte[] b = Encoding.UTF8.GetBytes(xml);
                s.Write(b, 0, b.Length);
            }
        }

        // A minimal Word template: string tags and a table row with table tags; document.xml indented as WordProcessor writes it
        string BuildTemplate(string extra = "")
        {
            string path = Path.Combine(dir, "template.docx");
            using (Package package = Package.Open(path, FileMode.Create))
            {
                AddPart(package, "/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
                    XDocument.Parse("<w:document xmlns:w=\"" + W + "\"><w:body>" +
                    "<w:p><w:r><w:t xml:space=\"preserve\">Project: {{S:ProjectName}}</w:t></w:r></w:p>" +
                    "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>{{T:rooms:a}}</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>{{T:rooms:b}}</w:t></w:r></w:p></w:tc></w:tr></w:tbl>" +
                    "<w:p><w:r><w:t xml:space=\"preserve\">Checked by {{S:Checker}} with a long note that the filled document no longer has.</w:t></w:r></w:p>" +
                    extra + "</w:body></w:document>").ToString());
                // The styles part is empty but linked from the document part, next to the
                // package-level officeDocument relationship that points at document.xml.
                AddPart(package, "/word/styles.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml",
                    "<w:styles xmlns:w=\"" + W + "\"/>");
                package.CreateRelationship(new Uri("/word/document.xml", UriKind.Relative), TargetMode.Internal,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                package.GetPart(new Uri("/word/document.xml", UriKind.Relative)).CreateRelationship(new Uri("styles.xml", UriKind.Relative),
                    TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles");
            }
            return path;
        }

        [Fact]
        public void FillsTemplateToDocxAndPdf()
        {
            string template = BuildTemplate();
            var links = WordProcessor.ExtractWordLinks(template);
            // The two table tags {{T:rooms:a}} and {{T:rooms:b}} yield one Table link named rooms;
            // the stable descending sort puts the String links first, in document order.
            Assert.Equal(new[] { "String:ProjectName", "String:Checker", "Table:rooms" },
                links.Select(l => l.Type + ":" + l.Path).OrderByDescending(s => s.StartsWith("String")).ToArray());

            string csv = Path.Combine(dir, "rooms.csv");
            // A single semicolon-separated row: its two fields fill the rooms columns a and b, and
            // the space before Office is dropped.
            File.WriteAllText(csv, "101; Office\n");
            foreach (var l in links)
                l.Value = l.Path == "ProjectName" ? "Tower" : l.Path == "Checker" ? "Ann" : csv;

            string docx = Path.Combine(dir, "out.docx");
            var wp = new WordProcessor(links, template, docx);
            wp.Run();
            // An empty ErrorMessage means Run finished without error.
            Assert.Equal("", wp.ErrorMessage);
            using (Package package = Package.Open(docx, FileMode.Open, FileAccess.Read))
            using (Stream s = package.GetPart(new Uri("/word/document.xml", UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read))
            {
                var texts = XDocument.Load(s).Descendants(XName.Get("t", W)).Select(t => t.Value).ToArray();
                Assert.Equal(new[] { "Project: Tower", "101", "Office", "Checked by Ann with a long note that the filled document no longer has." }, texts);
            }

            string pdf = Path.Combine(dir, "out.pdf");
            // Same links and template; only the .pdf output path differs.
            wp = new WordProcessor(links, template, pdf);
            wp.Run();
            Assert.Equal("", wp.ErrorMessage);
            // Only the first eight characters are read, which is enough for the %PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf).Substring(0, 8));

            // A shape sized in fractional points, read under a comma culture, and a dynamic table wider than it is high
            string cells(int r) => string.Concat(Enumerable.Range(0, 4).Select(c => "<w:tc><w:p><w:r><w:t>" + (r == 1 && c == 2 ? "{{DT:grid}}" : "{{DT}}") + "</w:t></w:r></w:p></w:tc>"));
            template = BuildTemplate("<w:p><w:r><w:pict><v:shape xmlns:v=\"urn:schemas-microsoft-com:vml\" style=\"width:100.5pt;height:50.25pt;\" alt=\"{{I:logo}}\"/></w:pict></w:r></w:p>" +
                "<w:tbl>" + string.Concat(Enumerable.Range(0, 3).Select(r => "<w:tr>" + cells(r) + "</w:tr>")) + "</w:tbl>");
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // Extracted under de-DE, so the sizes 100.5 and 50.25 must still be read with a
                // point as the decimal separator.
                links = WordProcessor.ExtractWordLinks(template);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // The value 35:17 matches the shape's size in millimetres with fractions dropped:
            // 100.5 pt is about 35.45 mm, and 50.25 pt about 17.73 mm.
            Assert.Equal("35:17", links.Single(l => l.Type == WordProcessor.WordTag.Image).Value);
            string grid = Path.Combine(dir, "grid.csv");
            // Two rows of four fields, fewer rows than the three in the template table.
            File.WriteAllText(grid, "a;b;c;d\ne;f;g;h\n");
            foreach (var l in links)
                l.Value = l.Path == "grid" ? grid : l.Path == "rooms" ? csv : l.Type == WordProcessor.WordTag.Image ? "" : l.Path;
            wp = new WordProcessor(links, template, docx);
            wp.Run();
            Assert.Equal("", wp.ErrorMessage);
            using (Package package = Package.Open(docx, FileMode.Open, FileAccess.Read))
            using (Stream s = package.GetPart(new Uri("/word/document.xml", UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read))
            {
                var rows = XDocument.Load(s).Descendants(XName.Get("tbl", W)).Last().Elements(XName.Get("tr", W));
                // Only the two data rows are left in the last table.
                Assert.Equal(new[] { "a b c d", "e f g h" }, rows.Select(r => string.Join(" ", r.Descendants(XName.Get("t", W)).Select(t => t.Value))).ToArray());
            }

            // A missing template is reported through ErrorMessage rather than thrown, and the test
            // goes on to check the message.
            wp = new WordProcessor(links, Path.Combine(dir, "missing.docx"), docx);
            wp.Run();
            Assert.EndsWith("missing.docx not found", wp.ErrorMessage);
        }
    }
}
