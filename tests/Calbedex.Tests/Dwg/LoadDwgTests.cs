/*
 * Writes drawings in the loader's line record protocol and reads them with LoadDWG.GetDWGData for
 * DWG, DGN and PDF files. The checks cover element types and order, layers, unit scaling, polyline
 * grouping, text formatting codes, meshes and hatches. A last test checks that an Exception record
 * surfaces as NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalsaRo.DWG;
using RalsaRo.DWG.Elements;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    public class LoadDwgTests
    {
        /// <summary>
        /// Layer 1's name "Hidden: walls" shows that everything after the first ':' of a record is
        /// the name. The text string carries formatting codes that the loader turns into plain
        /// text.
        /// </summary>
        const string Drawing =
            "InsUnitScale 0.001\n" +
            "Layer 0 0 0 :0\n" +
            "Layer 1 1 0 :Hidden: walls\n" +
            "Font 1 :Arial\n" +
            "Line 0 0 1000 0 16711680 0\n" +
            "PolylineStart\n" +
            "Line 0 0 1000 0 255 1\n" +
            "Arc 1000 0 0 0 500 0 255 1\n" +
            "PolylineEnd\n" +
            "Text 10 20 0 250 1 0 1 1 1 0 :\\C1;Hello\\Pworld \\C5;\\U+00C5\n" +
            "Mesh 0 8421504 0 0 4 5 0 0 10 0 10 10 0 10 4 0 1 2 3\n" +
            "Line 0 0 5 5 0 7\n" +
            "MeshContours 0 255 0 0 4 0 0 0 10 0 10 10 0 10 ;C 0 255 0 0 4 0 2 2 8 2 8 8 2 8\n" +
            "UCS 10 20 1 0 0 1\n";

        [Fact]
        public void GetDWGData_ReadsDwgDgnRecordsWithPolylinesAndUnitScaling()
        {
            using (var files = new DwgFiles())
            {
                string dwg = files.Write("plan.dwg", Drawing);
                var elements = LoadDWG.GetDWGData(dwg, false, false, false, out List<LoadDWG.DWGLayer> layers, out LoadDWG.filetypes type, true, false, null);

                Assert.Equal(LoadDWG.filetypes.dwg, type);
                Assert.Equal(new[] { "0", "Hidden: walls" }, layers.Select(l => l.name));
                Assert.Equal(new[] { false, true }, layers.Select(l => l.off));
                Assert.Equal(new[] { "Font", "Line", "Polyline", "Text", "Mesh", "Line", "Mesh", "UCS" }, elements.Select(e => e.GetType().Name));
                var line = (Line)elements[1];
                // InsUnitScale 0.001 turns the 1000 mm line into 1 m, and the text height 250 into
                // the scale 0.25 asserted below.
                Assert.Equal(1.0, line.end.X, 9); // mm -> m
                Assert.Equal(new[] { 16711680, 0 }, new[] { line.rgb, line.layerid });
                Assert.Equal(2, ((Polyline)elements[2]).primitives.Count);
                var text = (Text)elements[3];
                // The \C colour codes are dropped, \P becomes a newline and \U+00C5 becomes Å.
                Assert.Equal("Hello\nworld \u00C5", text.text);
                Assert.Equal("Arial", text.fontname);
                Assert.Equal(Text.Alignment.Center, text.align);
                Assert.Equal(0.25f, text.scale, 5);
                Assert.True(text.bold);
                Assert.Equal(6, ((Mesh)elements[4]).Triangles.Count);
                Assert.Equal(-1, elements[5].layerid); // layer 7 does not exist
                // An outer contour of 10 x 10 mm with a 6 x 6 mm hole gives 100 - 36 = 64 mm²,
                // which is 64e-6 m².
                Assert.Equal(64e-6, DwgFiles.Area((Mesh)elements[6]), 12); // hatch with a hole, even-odd
                Assert.Equal(0.02, ((UCS)elements[7]).o.Y, 9); // the origin scales with the drawing

                // polylines off: the inner records are plain elements; no unit scaling
                elements = LoadDWG.GetDWGData(dwg, false, true, false, out layers, false, false, null);
                Assert.Equal(new[] { "Font", "Line", "Line", "Arc", "Text", "Mesh", "Line", "Mesh", "UCS" }, elements.Select(e => e.GetType().Name));
                Assert.Equal(1000.0, ((Line)elements[1]).end.X, 9);

                // DGN: texts compensated x1.225
                text = LoadDWG.GetDWGData(files.Write("plan.dgn", Drawing), false, true, true, out layers, false, false, null).OfType<Text>().Single();
                // This file is read without unit scaling, so the height becomes 250 x 1.225 =
                // 306.25.
                Assert.Equal(250 * 1.225f, text.scale, 3);
            }
        }

        [Fact]
        public void GetDWGData_ReadsPdfRecordsWithGlyphIds()
        {
            using (var files = new DwgFiles())
            {
                string pdf = files.Write("sheet.pdf", "PageCount 1\nPageSize 0 842 595\nLayer 0 0 0 :0\nFont 3 :Helvetica\n" +
                    "Text 10 20 0.5 12 0 255 0 3 0 1 1 0 0 2 36 37 :AB\nLine 0 0 1 1 0 0\n");
                var elements = LoadDWG.GetDWGData(pdf, false, false, false, out List<LoadDWG.DWGLayer> layers, out LoadDWG.filetypes type, false, true, null);

                Assert.Equal(LoadDWG.filetypes.pdf, type);
                var text = elements.OfType<Text>().Single();
                Assert.Equal(new[] { 36, 37 }, text.glyphIds);
                // The height 12 comes back as 12 x 0.87 = 10.44, and the glyph ids stay with the
                // text.
                Assert.Equal(12 * 0.87f, text.scale, 3);
                Assert.Equal("Helvetica", text.fontname);
                Assert.True(text.italic);
                Assert.Single(elements.OfType<Line>());
            }
        }

        [Fact]
        public void GetDWGData_ExceptionRecordThrows()
        {
            using (var files = new DwgFiles())
            {
                string broken = files.Write("broken.dwg", "Line 0 0 1 1 0 0\nException :Unsupported DWG version\n");
                // The Line record before it does not stop the throw, and the message is the
                // record's text after the colon.
                var e = Assert.Throws<NotSupportedException>(() => LoadDWG.GetDWGData(broken, false, false, false, true, null));
                Assert.Equal("Unsupported DWG version", e.Message); // a file the loader cannot read comes back the same way
            }
        }
    }
}
