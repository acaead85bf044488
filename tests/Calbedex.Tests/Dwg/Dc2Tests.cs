/*
 * Tests the parts of DC2 export that run without WPF glyph typefaces. These are int arrays written
 * into linked binary streams, the splitting of large line meshes into bounded parts, glyph
 * placement for centered text, and the zip written by DC2Exporter. Where a constructor would need
 * typefaces, objects are made with FormatterServices.GetUninitializedObject, which skips
 * constructors. Only the fields the code under test reads are then set by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using LibTessDotNet;
using RalsaRo.DWG;
using RalsaRo.DWG.DC2;
using RalsaRo.DWG.Elements;
using RalsaRo.Geometry2D;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    // DC2 export needs WPF glyph typefaces at run time (not under Mono); these are its WPF-free parts.
    public class Dc2Tests
    {
        [Fact]
        public void BinaryStreamsAreLinkedAndDeltaEncoded()
        {
            var xml = new StringWriter();
            // BinWriters holds the binary streams that WriteIntArray fills; the XML elements only
            // record the stream, offset, count and format of the data.
            using (var bws = new DCFileCommon.BinWriters(true))
            using (XmlWriter xw = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                xw.WriteStartElement("Data");
                xw.WriteStartElement("Indices");
                // Of the eight values, 5, 7, 12, 3, 4 and 4 are kept; the differences from the
                // previous value are then 5, 2, 5, -9, 1 and 0, six entries in the first stream.
                DCFileCommon.WriteIntArray(xw, bws, true, new[] { 5, 7, 12, 99, 3, 4, 4, 99 }, true, true);
                xw.WriteEndElement();
                xw.WriteStartElement("Ids");
                // These go to the second stream as 32-bit values, so its XML offset names stream
                // 1.
                DCFileCommon.WriteIntArray(xw, bws, false, new[] { 1000, 1500 }, false, false);
                xw.WriteEndElement();
                // Writes one Stream element per binary stream with the flags each one uses; the
                // third stream is listed although this test writes nothing to it.
                DCFileCommon.EncodeStreamsForCompression(xw, bws);
                xw.WriteEndElement();
                xw.Flush();

                short[] shorts = new short[6];
                // GetBuffer reads the stream's bytes in place; 12 bytes hold six shorts.
                Buffer.BlockCopy(((MemoryStream)bws[0].BW.BaseStream).GetBuffer(), 0, shorts, 0, 12);
                Assert.Equal(new short[] { 5, 2, 5, -9, 1, 0 }, shorts); // every 4th left out, then delta16
                // The second Int32, at byte 4, holds 1500 - 1000.
                Assert.Equal(500, BitConverter.ToInt32(((MemoryStream)bws[1].BW.BaseStream).GetBuffer(), 4));
            }
            Assert.Equal("<Data><Indices offset=\"0\" entries=\"6\" format=\"1u16\" /><Ids offset=\"1:0\" entries=\"2\" format=\"1i32\" />" +
                "<Stream file=\"data.b00\" delta16=\"true\" /><Stream file=\"data.b01\" delta32=\"true\" /><Stream file=\"data.b02\" interleave16x4=\"true\" delta16=\"true\" /></Data>", xml.ToString());
        }

        [Fact]
        public void LargeLineMeshesAreSplit()
        {
            var positions = new List<Float2>();
            var colors = new List<uint>();
            // 1000 segments, each a pair of points with its own colour index repeated at both
            // ends.
            for (int i = 0; i < 1000; i++)
            {
                positions.Add(new Float2(i, 0));
                positions.Add(new Float2(i + 0.5f, 1));
                colors.AddRange(new[] { (uint)i, (uint)i });
            }
            var meshes = new List<List<LineMesh>>();
            var tasks = new List<Task>();
            var aabs = new AABS();
            // 300 is the most positions a part may hold; work can be queued as tasks in the list,
            // so all of them are awaited before the result is read.
            LineMesh.AddMeshToList(meshes, positions, colors, 300, aabs, tasks);
            Task.WaitAll(tasks.ToArray());

            var parts = meshes.Single();
            Assert.True(parts.Count > 1);
            // An even length in each part means no segment was cut between parts.
            Assert.All(parts, m => Assert.True(m.Positions.Length <= 300 && m.Positions.Length % 2 == 0));
            // Rebuilds each segment as colour index, start X and end X, so the sorted comparison
            // shows that every segment appears exactly once with its colour, in any order.
            var segments = parts.SelectMany(m => Enumerable.Range(0, m.Positions.Length / 2).Select(i => m.TableIndices[2 * i] + ":" + m.Positions[2 * i].X + ":" + m.Positions[2 * i + 1].X));
            Assert.Equal(Enumerable.Range(0, 1000).Select(i => i + ":" + i + ":" + (i + 0.5f)).OrderBy(s => s), segments.OrderBy(s => s));
            // The shared box grows to cover all positions, from (0, 0) to (999.5, 1).
            Assert.Equal("0 0 999.5 1", aabs.Min + " " + aabs.Max);
        }

        // A typeface whose every glyph is a unit square, advance 1
        class SquareTypeface : ITypeface
        {
            public WindingRule GetWindingRule() { return WindingRule.EvenOdd; }
            public double GetHeight() { return 1; }
            public double GetAdvance(uint glyphIdx) { return 1; }
            public AABS GetAABS(uint glyphIdx) { return new AABS(new Double2(0, 0), new Double2(1, 1)); }
            public char GetCharacter(uint glyphIdx) { return 'A'; }
            public uint GetGlyphIdx(char character) { return 0; }
            public double GetKerningX(uint glyphIdxLeft, uint glyphIdxRight) { return 0; }
            public double GetBaselineOffset(uint glyphIdx) { return 0; }
            public bool ContainsAllGlyphs(Text textElement, bool bailIfNotSupported = false) { return true; }
            public void CorrectIndexList(uint glyphIdx, int[] indexList) { }
            public uint GetCidFromGlyphIndex(uint glyphIdx) { return glyphIdx; }
            public List<List<Double2>> GetContours(uint glyphIdx) { return null; }
        }

        [Fact]
        public void GlyphOffsetsOfCenteredText()
        {
            // The text "AA" at (10, 20), centered; both of its glyphs use index 0.
            var text = new Text(new Double2(10, 20), 0, 1, Text.Alignment.Center, 0, "AA", 0, "Arial");
            var glyphs = new Dictionary<Text, List<List<uint>>> { { text, new List<List<uint>> { new List<uint> { 0, 0 } } } };
            // Typefaces and glyph meshes are keyed by TextMeshGenerator's own key functions, so
            // its lookups find these entries.
            var typefaces = new Dictionary<string, ITypeface> { { TextMeshGenerator.FontKeyName(text), new SquareTypeface() } };
            // GlyphMesh's constructor reaches the WPF typeface wrapper: only its box is needed here
            var mesh = (GlyphMesh)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(GlyphMesh));
            mesh.Aabs = new AABS(new Double2(0, 0), new Double2(1, 1));
            var meshes = new Dictionary<string, GlyphMesh> { { TextMeshGenerator.GlyphKeyName(0, text), mesh } };

            // The expected numbers imply each unit glyph spans 1.15 here: two glyphs make 2.3,
            // centering on x = 10 gives 8.85 to 11.15, and the glyphs start at -1.15 and 0 from
            // the text position.
            var offsets = TextMeshGenerator.GetGlyphOffsets(new Dictionary<string, InstancedGlyphMesh>(), text, glyphs, typefaces, meshes, out AABS aabs);
            Assert.Equal(new[] { -1.15, 0 }, offsets.Values.Single().Select(p => Math.Round(p.X, 6)));
            Assert.Equal("8.85 20 11.15 21.15", string.Join(" ", new[] { aabs.Min.X, aabs.Min.Y, aabs.Max.X, aabs.Max.Y }.Select(v => Math.Round(v, 6))));
        }

        [Fact]
        public void ExportWritesInvariantNumbersAndOverwrites()
        {
            // a DC2 holding one line mesh and one glyph (building it from a drawing needs WPF typefaces)
            var dc2 = (DC2)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(DC2));
            var group = (DC2MeshGroup)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(DC2MeshGroup));
            // One depth entry and one colour entry, both index 0, shared by the single line mesh.
            group.DepthTable = group.ColorTable = new uint[] { 0 };
            group.LineMeshes = new[] { new DC2LineMesh(new LineMesh(new[] { new Float2(0, 0), new Float2(1, 1) }, new uint[] { 0, 0 }, new AABS(new Double2(0, 0), new Double2(1, 1))), new Double2(0, 0)) };
            group.FaceMeshes = new DC2FaceMesh[0];
            group.TextureMeshes = new DC2TextureMesh[0];
            var glyph = (GlyphMesh)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(GlyphMesh));
            glyph.GlyphKeyName = "g";
            // A glyph 0.5 wide and 1 high, which the export writes as aspect 0.5.
            glyph.Aabs = new AABS(new Double2(0, 0), new Double2(0.5, 1));
            glyph.Positions = new[] { new Double2(0, 0), new Double2(0.5, 0), new Double2(0, 1) };
            glyph.Indices = new[] { 0, 1, 2 };
            glyph.BaselineOffset = 0.25;
            dc2.MeshGroups = new List<DC2MeshGroup> { group };
            dc2.TextGroups = new List<DC2TextGroup>();
            dc2.GlyphMeshesByGlyphKeyName = new Dictionary<string, DC2GlyphMesh> { { "g", new DC2GlyphMesh(glyph) } };

            string path = Path.Combine(Path.GetTempPath(), "dc2test-" + Guid.NewGuid().ToString("N") + ".dc2");
            var old = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under de-DE, any culture-dependent number would be written with a comma.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                new DC2Exporter(dc2).Export(true, path);
                new DC2Exporter(dc2).Export(true, path); // exported again over the first file
                string structure;
                // The .dc2 file is a zip, and its structure.xml entry describes the meshes.
                using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
                using (var reader = new StreamReader(zip.GetEntry("structure.xml").Open()))
                    structure = reader.ReadToEnd();
                Assert.Contains("aspect=\"0.5\" vertexbufferscale=\"1\" baselineoffset=\"0.25\"", structure);
                // The expected scale is formatted invariantly here, so the check holds whatever
                // value the line mesh computed.
                Assert.Contains("scale=\"" + group.LineMeshes[0].Scale.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"", structure);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = old;
                // The culture is restored and the file removed even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
