/*
 * Round-trips a small drawing between the DWG reader and the DVG XML format. Drawing is the text
 * handed to DwgFiles.Write, holding layer, UCS, font, polyline, ellipse, text and mesh records.
 * Describe turns an element list into one string of type name, layer id and unformatted XML, so
 * two lists can be compared as strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RalsaRo.DWG;
using RalsaRo.DWG.Elements;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    public class DvgTests
    {
        const string Drawing =
            "Layer 0 0 0 :0\n" +
            "Layer 1 0 0 :Walls\n" +
            "UCS 10 20 1 0 0 1\n" +
            "Font 1 :Arial\n" +
            "PolylineStart\n" +
            "Line 0 0 1000 0 255 1\n" +
            "Arc 1000 0 0 0 500 0 255 1\n" +
            "PolylineEnd\n" +
            "Ellip 0 0 0.5 200 100 0 3.14 65280 0\n" +
            "Text 10 20 0.5 250 1 0 1 1 0 1 :Office \\U+00C5\n" +
            "Mesh 0 8421504 2 1 4 4 0 0 10 0 10 10 0 10 4 0 1 2 3\n";

        static string Describe(IEnumerable<DWGElement> elements)
        {
            return string.Join("|", elements.Select(e => e.GetType().Name + ":" + e.layerid + ":" + e.WriteXml().ToString(System.Xml.Linq.SaveOptions.DisableFormatting)));
        }

        [Fact]
        public void DwgToDvgAndBack_KeepsElementsAndLayers()
        {
            using (var files = new DwgFiles())
            {
                string dwg = files.Write("plan.dwg", Drawing), dvg = Path.Combine(files.Dir, "plan.dvg");
                // These loaded elements and layers are the reference for the round trips below.
                var loaded = LoadDWG.GetDWGData(dwg, false, true, false, out List<LoadDWG.DWGLayer> layers, true, true, null);

                LoadDWG.DWG2DVG(dwg, dvg, true, false, true);
                var back = LoadDWG.GetDWGData(dvg, false, false, false, out List<LoadDWG.DWGLayer> backLayers, out LoadDWG.filetypes type, true, false, null);
                // The layer names survive the file conversion, in id order.
                Assert.Equal(new[] { "0", "Walls" }, backLayers.Select(l => l.name));
                Assert.Equal(Describe(loaded), Describe(back));

                var xml = LoadDWG.WriteDVG(loaded, layers, 0.001);
                // The filter leaves out Mesh elements, so five of the six elements come back.
                back = LoadDWG.GetDVGData(xml, out backLayers, name => name != "Mesh");
                Assert.Equal(new[] { "UCS", "Font", "Polyline", "EllipticArc", "Text" }, back.Select(e => e.GetType().Name));
                // 250 × 1.225 = 306.25, and the 0.001 factor given to WriteDVG makes it 0.30625.
                Assert.Equal(0.30625f, ((Text)back[4]).scale, 5); // vectorized: text x1.225
                Assert.Equal(306.25f, ((Text)loaded[4]).scale, 3); // WriteDVG scales back

                // This reading yields EndPoint elements, checked below, which must also survive
                // WriteDVG and GetDVGData.
                var points = LoadDWG.GetDWGData(dwg, true, true, false, out layers, false, true, null);
                back = LoadDWG.GetDVGData(LoadDWG.WriteDVG(points, layers), out backLayers);
                Assert.NotEmpty(points.OfType<EndPoint>());
                Assert.Equal(Describe(points.OfType<EndPoint>()), Describe(back.OfType<EndPoint>()));

                LoadDWG.WriteDVGToFile(loaded, layers, LoadDWG.filetypes.dwg, dvg);
                back = LoadDWG.GetDWGData(dvg, false, false, false, out backLayers, out type, true, false, null);
                // The file records the source type given to WriteDVGToFile.
                Assert.Equal(LoadDWG.filetypes.dwg, type);
                Assert.Equal(Describe(loaded), Describe(back));

                // a drawing without layer records, and one whose layer ids leave a gap
                LoadDWG.DWG2DVG(files.Write("nolayers.dwg", "Line 0 0 1 1 0 0\n"), dvg, true, false, true);
                // Without layer records, the single line still loads.
                Assert.Single(LoadDWG.GetDWGData(dvg, false, false, false, true, null));
                LoadDWG.DWG2DVG(files.Write("gap.dwg", "Layer 0 0 0 :0\nLayer 2 0 0 :Doors\nLine 0 0 1 1 0 2\n"), dvg, true, false, true);
                back = LoadDWG.GetDWGData(dvg, false, false, false, out backLayers, true, false, null);
                // The missing id 1 is filled with an unnamed layer, so layer id 2 still points at
                // Doors.
                Assert.Equal(new[] { "0", "", "Doors" }, backLayers.Select(l => l.name));
                Assert.Equal(2, back.Single().layerid);

                // older files mark centered text with align="True" only
                back = LoadDWG.GetDVGData(XElement.Parse("<CalbedexVectorGraphics><Layer name=\"0\" off=\"False\">" +
                    "<Text p=\"0 0\" rot=\"0\" scale=\"1\" align=\"True\" txt=\"A\" /><Text p=\"0 0\" rot=\"0\" scale=\"1\" align=\"False\" txt=\"B\" /></Layer></CalbedexVectorGraphics>"), out backLayers);
                // align="True" reads as Center, and "False" as Left.
                Assert.Equal(new[] { "Center", "Left" }, back.Cast<Text>().Select(t => t.align.ToString()));

                // a window through DVG, and its text form under a comma culture
                var window = new Window(new Opening("w1", new RalsaRo.Geometry2D.Double2(900.5, 1200), true, new RalsaRo.Geometry3D.Double3(1.5, 2, 0), new RalsaRo.Geometry3D.Double3(0, 1, 0), 0));
                Assert.Equal(Describe(new[] { window }), Describe(LoadDWG.GetDVGData(LoadDWG.WriteDVG(new List<DWGElement> { window }, layers), out backLayers)));
                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                // The text form is split on spaces and commas, so it must use points for decimals
                // even under de-DE.
                try { Assert.Equal(window.ToString(), Window.Parse(window.ToString().Split(' ', ',')).ToString()); }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            }
        }
    }
}
