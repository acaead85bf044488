using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Calbedex.Utilities.DrawingPDFExporter;
using Calbedex.Utilities.DrawingPDFExporter.Drawing;
using iTextSharp.awt.geom;
using iTextSharp.text.pdf;
using PdfSharpCore.Pdf.IO;
using RalsaRo.DWG.Elements;
using RalsaRo.Geometry2D;
using Xunit;

namespace Calbedex.Tests.Pdf
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, deleted in Dispose
    /// together with everything DwgToPdf left in it.
    /// </summary>
    public class PdfExportTests : IDisposable
    {
        // A drawing in the loader's records (mm, scaled to m by InsUnitScale): a red frame 400 x 277 mm,
        // a blue quarter arc, a green filled square, an embedded 2 x 2 PNG and a grey line on a layer that is off.
        private const string Drawing =
            "InsUnitScale 0.001\n" +
            "Layer 0 0 0 :0\n" +
            "Layer 1 1 0 :Off\n" +
            "Line 10 10 410 10 16711680 0\nLine 410 10 410 287 16711680 0\nLine 410 287 10 287 16711680 0\nLine 10 287 10 10 16711680 0\n" +
            "Line 100 100 200 200 8421504 1\n" +
            "Arc 250 150 150 250 150 150 255 0\n" +
            "Mesh 0 65280 0 0 4 8 300 50 380 50 380 120 300 120 3 0 1 2 3 0 2 3\n" +
            "EmbeddedImage 0 0 0 0 4 8 20 200 80 200 80 260 20 260 3 0 1 2 3 0 2 3 4 0 1 1 1 1 0 0 0 74 " +
            "89504e470d0a1a0a0000000d4948445200000002000000020802000000fdd49a730000001149444154789c63f8cf000420e23f9000001bf203fd5c61178e0000000049454e44ae426082\n";

        private readonly string dir = Path.Combine(Path.GetTempPath(), "pdf-tests-" + Guid.NewGuid().ToString("N"));

        public PdfExportTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string WriteDrawing(string name, string records)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, records);
            return path;
        }

        // Draws the drawing file into a 600 x 400 pt page of a caller's PdfWriter; returns the page's content operators.
        private string WriteToPage(PDFExporterOptions options, out PdfSharpCore.Pdf.PdfPage page, string records = Drawing)
        {
            var stream = new MemoryStream();
            var document = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(600, 400));
            PdfWriter writer = PdfWriter.GetInstance(document, stream);
            document.Open();
            // The target box is the whole 600 x 400 pt page.
            DrawingPDFExporter.WriteDrawing2PDF(WriteDrawing("plan.dwg", records), writer.DirectContent, writer,
                new AABS(Double2.Zero, new Double2(600, 400)), options);
            document.Close();
            // The PDF is read back with PdfSharpCore, so the assertions see what a reader sees.
            page = PdfReader.Open(new MemoryStream(stream.ToArray()), PdfDocumentOpenMode.Import).Pages[0];
            // CreateSingleContent joins the page's content streams, and UnfilteredValue is
            // decompressed, so the regexes match plain operators.
            return Encoding.ASCII.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
        }

        // x values of the path points of the content (PdfSharpCore writes them in page coordinates).
        private static List<double> PathXs(string content)
        {
            // Only move-to and line-to points count; curve points ("c") are not taken. Numbers
            // parse with a "." decimal whatever the culture.
            return Regex.Matches(content, @"(-?[\d.]+) -?[\d.]+ [ml]\n").Cast<Match>()
                .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
        }

        [Fact]
        public void WriteDrawing2PDF_DrawsLinesArcFillAndImageIntoTheCallersPage()
        {
            PdfSharpCore.Pdf.PdfPage page;
            string content = WriteToPage(new PDFExporterOptions { ScaleDrawing = true }, out page);

            Assert.Equal(600, page.Width.Point, 3);
            Assert.Equal(400, page.Height.Point, 3);
            Assert.Contains("1 0 0 RG", content);                  // red frame lines
            Assert.Contains("0 0 1 RG", content);                  // blue arc ...
            Assert.Matches(@" c\n", content);                      // ... drawn as curves
            Assert.Contains("0 1 0 rg", content);                  // green fill ...
            Assert.Matches(@"\nB\n", content);                     // ... filled and stroked
            Assert.Contains("Do", content);                        // the image
            Assert.DoesNotContain("0.502 0.502 0.502 RG", content); // the line on the layer that is off
            // Scaled to the page (letterbox by the height 277/400 mm) and centred: the frame spans 400/277 * 400 pt.
            List<double> xs = PathXs(content);
            // 600/400 = 1.5 pt per mm is more than 400/277 ≈ 1.444, so the height limits: 400 mm ×
            // 1.444 ≈ 577.6 pt, spanning 11.2 to 588.8 around 300.
            Assert.Equal(300 - 400.0 / 277 * 200, xs.Min(), 1);
            Assert.Equal(300 + 400.0 / 277 * 200, xs.Max(), 1);

            // A text in a font of this machine is drawn too.
            TextUtils.RegisterSystemFonts();
            // The text check runs only where DejaVu Sans is installed; elsewhere it is silently
            // skipped.
            if (TextUtils.IsFontRegistered("DejaVu Sans"))
            {
                Assert.Matches(@" Tj\n", WriteToPage(new PDFExporterOptions { ScaleDrawing = true }, out page,
                    "Font 1 :DejaVu Sans\nText 20 20 0 10 0 0 0 1 0 0 :Sample\n" + Drawing));
            }
        }

        [Fact]
        public void WriteDrawing2PDF_OptionsChoosePlacementScaleAndClipping()
        {
            PdfSharpCore.Pdf.PdfPage page;

            // Not scaled: drawn 1:1 (400 mm wide frame), centred on the page.
            List<double> xs = PathXs(WriteToPage(new PDFExporterOptions(), out page));
            // 400 mm at 72 pt per inch is about 1133.9 pt, wider than the page, so the frame runs
            // off both sides, from about -266.9 to 866.9.
            Assert.Equal(400 / 25.4 * 72, xs.Max() - xs.Min(), 1);
            Assert.Equal(300, (xs.Max() + xs.Min()) / 2, 1);

            // Origin: the drawing's lower left corner at the page origin.
            xs = PathXs(WriteToPage(new PDFExporterOptions { ScaleDrawing = true, Placement = Placement.Origin }, out page));
            // With Origin, the leftmost frame line lands at x 0.
            Assert.Equal(0, xs.Min(), 1);

            // Clipping to the left half of the page: clip path set, elements reaching beyond it are left out.
            var options = new PDFExporterOptions { ScaleDrawing = true };
            // Height 400 pt and width 300 pt: the left half of the 600 x 400 page.
            options.Clip(Double2.Zero, 400, 300);
            string content = WriteToPage(options, out page);
            // "W n" sets the clip path without painting it.
            Assert.Matches(@"\nW n\n", content);
            Assert.DoesNotContain("1 0 0 RG", content); // every frame line reaches into the right half
            Assert.Contains("Do", content);             // the image lies in the left half

            // The same in drawing millimetres (207.75 x 277 mm at the page scale of 400/277 pt per mm).
            options = new PDFExporterOptions { ScaleDrawing = true };
            // At 400/277 pt per mm, 277 mm is 400 pt and 207.75 mm is 300 pt, the same box as
            // above.
            options.ClipMM(Double2.Zero, 277, 207.75);
            content = WriteToPage(options, out page);
            Assert.DoesNotContain("1 0 0 RG", content);
            Assert.Contains("Do", content);

            // A drawing without height (one horizontal line) is drawn 1:1 too.
            xs = PathXs(WriteToPage(new PDFExporterOptions(), out page, "InsUnitScale 0.001\nLayer 0 0 0 :0\nLine 10 10 110 10 16711680 0\n"));
            // 100 mm is about 283.5 pt.
            Assert.Equal(100 / 25.4 * 72, xs.Max() - xs.Min(), 1);
        }

        [Fact]
        public void LinearAlgebra_MapsPointsAndBoxesThroughTransforms()
        {
            AffineTransform m = AffineTransform.GetTranslateInstance(10, 20);
            // Concatenate applies the scale before the translation: (1, 1) becomes (2, 3), then
            // (12, 23).
            m.Concatenate(AffineTransform.GetScaleInstance(2, 3)); // scale first, then translate

            Assert.Equal(new Double2(12, 23), LinearAlgebra.Multiply(new Double2(1, 1), m));
            AABS box = LinearAlgebra.TransformBoundingBox(new AABS(Double2.Zero, new Double2(1, 1)), m);
            Assert.Equal(new Double2(10, 20), box.Min);
            Assert.Equal(new Double2(12, 23), box.Max);
            // The mirror maps (1, 2) to (-1, 2); the box is sorted again, so Min stays below Max.
            box = LinearAlgebra.TransformBoundingBox(new AABS(Double2.Zero, new Double2(1, 2)), AffineTransform.GetScaleInstance(-1, 1));
            Assert.Equal(new Double2(-1, 0), box.Min);   // mirrored: min stays below max
            Assert.Equal(new Double2(0, 2), box.Max);
            // NaN and infinities both count as invalid.
            Assert.True(LinearAlgebra.IsInvalid(new Double2(double.NaN, 0)));
            Assert.True(LinearAlgebra.IsInvalid(double.PositiveInfinity));
        }

        [Fact]
        public void TextUtils_SelectsTheStyledFaceAndFallsBackToTheDefaultFont()
        {
            TextUtils.RegisterSystemFonts();
            if (!TextUtils.IsFontRegistered("DejaVu Sans"))
            {
                // Returning early passes the test without checking anything.
                return; // no DejaVu fonts on this machine
            }

            var bold = new Text(Double2.Zero, 0, 2.5f, Text.Alignment.Left, 0, "Bold", 0, "DejaVu Sans", bold: true);
            // The size comes from the argument, not from the text's height of 2.5.
            iTextSharp.text.Font font = TextUtils.GetFont(bold, 10);
            Assert.Equal("DejaVu Sans", font.Familyname);
            Assert.Equal(10f, font.Size);
            Assert.Equal(iTextSharp.text.Font.BOLD, font.Style);

            // An unknown font falls back to the default font (Arial Unicode MS or Arial); without it the text cannot be drawn.
            var unknown = new Text(Double2.Zero, 0, 2.5f, Text.Alignment.Left, 0, "x", 0, "NoSuchFont");
            if (TextUtils.IsFontRegistered("Arial") || TextUtils.IsFontRegistered("Arial Unicode MS"))
            {
                Assert.NotNull(TextUtils.getBaseFont(unknown));
            }
            else
            {
                var e = Assert.Throws<TextUtils.FontMissingException>(() => TextUtils.getBaseFont(unknown));
                // The message names the default font first, then the requested one.
                Assert.Equal("Missing font: Arial AND NoSuchFont", e.Message);
            }
        }

        // Runs DwgToPdf under Mono with its own temp folder (where it looks for its log file).
        private int RunDwgToPdf(params string[] args)
        {
            // DwgToPdf.exe must sit beside the exporter's assembly; each argument is quoted so
            // paths with spaces stay one argument.
            string exe = Path.Combine(Path.GetDirectoryName(typeof(DrawingPDFExporter).Assembly.Location), "DwgToPdf.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
            };
            // The tool looks for its log in its temp folder, so the log read here is the one in
            // this test's folder.
            start.EnvironmentVariables["TMPDIR"] = dir + "/";
            using (Process process = Process.Start(start))
            {
                // There is no timeout: a tool that hangs stops the test run.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void DwgToPdf_LoadsMeasuresAndStopsAtTheWpfFontStepWithTheErrorLogged()
        {
            string drawing = WriteDrawing("sample.dwg", "Font 1 :Arial\nText 20 20 0 10 0 0 0 1 0 0 :Sample\n" + Drawing);
            string log = Path.Combine(dir, "CalbedexARCHICAD.log");
            // The run appends to this empty file, and the assertions read it whole.
            File.WriteAllText(log, "");

            Assert.Equal(15, RunDwgToPdf(drawing, "420", "297"));

            string logged = File.ReadAllText(log);
            // The log begins with the drawing path the tool received.
            Assert.StartsWith("process argument: " + drawing, logged);
            Assert.Contains("PresentationCore", logged); // WPF glyph typefaces (DWGLoaderDotNet's GlyphTypefaceWrapper) ...
            Assert.Contains("Document.Export", logged);  // ... created by the export's font step
        }

        [Fact]
        public void DwgToPdf_ExitCodesOfItsErrorPaths()
        {
            string drawing = WriteDrawing("plan.dwg", Drawing);
            string log = Path.Combine(dir, "CalbedexARCHICAD.log");

            Assert.Equal(12, RunDwgToPdf(WriteDrawing("empty.dwg", "Layer 0 0 0 :0\n"), "420", "297")); // nothing to measure
            Assert.Equal(14, RunDwgToPdf(WriteDrawing("plan.dgn", Drawing), "420", "297"));           // no ".dwg" in the name
            Assert.Equal(19, RunDwgToPdf(WriteDrawing("upper.DWG", Drawing), "420", "297"));          // ".DWG" is exported ...
            Assert.True(File.Exists(Path.Combine(dir, "upper.pdf")));                                   // ... beside it (until the WPF font step)
            Assert.Equal(19, RunDwgToPdf(Path.Combine(dir, "missing.dwg"), "420", "297"));             // error, no log file
            // Only where /proc and /dev/full exist: the log first becomes a link to a file that
            // cannot be written (17), then to a device where every write fails for lack of space
            // (16).
            if (File.Exists("/proc/sys/kernel/ostype") && File.Exists("/dev/full"))
            {
                CreateSymbolicLink(log, "/proc/sys/kernel/ostype");
                Assert.Equal(17, RunDwgToPdf(drawing, "420", "297"));                                  // log not writable
                // Deleting the link removes the link, not its target.
                File.Delete(log);
                CreateSymbolicLink(log, "/dev/full");
                Assert.Equal(16, RunDwgToPdf(drawing, "420", "297"));                                  // log write fails otherwise
            }
        }

        private static void CreateSymbolicLink(string link, string target)
        {
            using (Process ln = Process.Start(new ProcessStartInfo("ln", "-s " + target + " " + link) { UseShellExecute = false }))
            {
                // Waiting makes sure the link exists before the tool runs.
                ln.WaitForExit();
            }
        }
    }
}
