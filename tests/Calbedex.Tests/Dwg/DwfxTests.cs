/*
 * Builds a DWFx package on disk with System.IO.Packaging, then loads it with LoadDWG.GetDWGData
 * and checks the meshes and the text it returns. The package holds a fixed page, its w2x part, a
 * resource dictionary, an image part and a font part. The mesh indices asserted below follow the
 * element order of Page. A last check feeds one Glyphs element straight to
 * XpsDataParser.ParseElement with element-id lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using RalsaRo.DWG;
using RalsaRo.DWG.Elements;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    public class DwfxTests
    {
        /// <summary>
        /// Mesh order: 0 the wall, 1 the green square, 2 the square filled with the dictionary's
        /// logo brush, 3 and 4 the blue square and black line in the clipped canvas, 5 the arc, 6
        /// the square with the inline image brush. The path with a Path.Data child yields nothing.
        /// Only the first canvas is scaled, by 2.
        /// </summary>
        const string Page =
            "<FixedPage xmlns='http://schemas.microsoft.com/xps/2005/06' xmlns:x='http://schemas.microsoft.com/xps/2005/06/resourcedictionary-key' Width='800' Height='600'>" +
            "<FixedPage.Resources><ResourceDictionary Source='../Resources/brushes.dict' /></FixedPage.Resources>" +
            "<Canvas Name='sheet_1' RenderTransform='2,0,0,2,0,0'>" +
            "<Path Name='wall' Stroke='#FF0000' StrokeThickness='0.5' Data='M 0,0 L 100,0 100,50' />" +
            "<Path Fill='#00FF00' Data='M 0,0 L 10,0 10,10 0,10 z' />" +
            "<Path Fill='{StaticResource logo}' Data='M 0,0 L 4,0 4,4 0,4 z' />" +
            "<Glyphs Name='label' UnicodeString='Office' FontUri='/Resources/0C1B2A39-4857-6675-8493-A2B1C0D9E8F7.odttf' FontRenderingEmSize='10' OriginX='5' OriginY='20' Fill='#0000FF' />" +
            "</Canvas><Canvas Clip='M 0,0 L 50,0 50,20 25,50 0,20 z'>" +
            "<Path Fill='#0000FF' Data='M 0,0 L 50,0 50,50 0,50 z' />" +
            "<Path Stroke='#000000' StrokeThickness='1' Data='M -10,10 L 60,10' />" +
            "</Canvas>" +
            "<Path Stroke='#000000' Data='M 0,0 a 20,10 90 0 1 0,40' />" +
            "<Path Stroke='#000000'><Path.Data><PathGeometry Figures='M 0,0 L 1,1' /></Path.Data></Path>" +
            "<Path Data='M 0,0 L 4,0 4,4 0,4 z'><Path.Fill><ImageBrush ImageSource='/Resources/logo.png' Viewbox='0,0,4,4' ViewboxUnits='Absolute' Viewport='0,0,4,4' ViewportUnits='Absolute' /></Path.Fill></Path>" +
            "</FixedPage>";

        static void AddPart(Package package, string name, string contentType, byte[] data)
        {
            using (Stream s = package.CreatePart(new Uri(name, UriKind.Relative), contentType).GetStream())
                s.Write(data, 0, data.Length);
        }

        // A TrueType font holding only a name table with the family name, obfuscated as XPS does for .odttf parts
        static byte[] ObfuscatedFont(string family, Guid guid)
        {
            byte[] name = Encoding.BigEndianUnicode.GetBytes(family);
            var font = new List<byte> { 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            font.AddRange(Encoding.ASCII.GetBytes("name").Concat(new byte[] { 0, 0, 0, 0, 0, 0, 0, 28, 0, 0, 0, (byte)(18 + name.Length) }));
            font.AddRange(new byte[] { 0, 0, 0, 1, 0, 18, 0, 3, 0, 1, 4, 9, 0, 1, 0, (byte)name.Length, 0, 0 });
            font.AddRange(name);
            // The first 32 bytes are XORed with the GUID's 32-digit hex form, read two digits at a
            // time from the end: byte 0 takes digits 30-31, byte 15 takes digits 0-1, and bytes
            // 16-31 repeat that cycle. The fontname assertion passes only if the loader reverses
            // this with the GUID in the font part's name.
            string key = guid.ToString("N");
            for (int i = 0; i < 32; i++)
                font[i] ^= Convert.ToByte(key.Substring(30 - (i % 16) * 2, 2), 16);
            return font.ToArray();
        }

        [Fact]
        public void GetDWGData_ReadsDwfxPages()
        {
            using (var files = new DwgFiles())
            {
                string dwfx = Path.Combine(files.Dir, "sheet.dwfx");
                byte[] image = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
                // The package is closed at the end of this using block, before GetDWGData opens
                // the same file, because Package writes its parts and content types when it is
                // closed.
                using (Package package = Package.Open(dwfx, FileMode.Create))
                {
                    AddPart(package, "/Documents/1/Pages/1.fpage", "application/vnd.ms-package.xps-fixedpage+xml", Encoding.UTF8.GetBytes(Page));
                    AddPart(package, "/Documents/1/Pages/1.w2x", "application/xml", Encoding.UTF8.GetBytes("<W2X><RenditionSync Refs='label' Text_HAlign='Center' Bold='true' /></W2X>"));
                    // The page's Source '../Resources/brushes.dict', taken relative to
                    // /Documents/1/Pages/, resolves to this part name. Its 'logo' key is the
                    // StaticResource used by the third path.
                    AddPart(package, "/Documents/1/Resources/brushes.dict", "application/vnd.ms-package.xps-resourcedictionary+xml", Encoding.UTF8.GetBytes(
                        "<ResourceDictionary xmlns='http://schemas.microsoft.com/xps/2005/06' xmlns:x='http://schemas.microsoft.com/xps/2005/06/resourcedictionary-key'>" +
                        "<ImageBrush x:Key='logo' ImageSource='/Resources/logo.png' Viewbox='0,0,4,4' ViewboxUnits='Absolute' Viewport='0,0,4,4' ViewportUnits='Absolute' /></ResourceDictionary>"));
                    AddPart(package, "/Resources/logo.png", "image/png", image);
                    // This part name carries the same GUID that keys the font bytes, and the
                    // Glyphs' FontUri points to it.
                    AddPart(package, "/Resources/0C1B2A39-4857-6675-8493-A2B1C0D9E8F7.odttf", "application/vnd.ms-package.obfuscated-opentype",
                        ObfuscatedFont("Arial Narrow", new Guid("0C1B2A39-4857-6675-8493-A2B1C0D9E8F7")));
                }

                var elements = LoadDWG.GetDWGData(dwfx, false, false, false, out List<LoadDWG.DWGLayer> layers, out LoadDWG.filetypes type, false, false, null);

                Assert.Equal(LoadDWG.filetypes.dwfx, type);
                Assert.Equal("1", layers.Single().name);
                Assert.All(elements, e => Assert.Equal(0, e.layerid));
                var meshes = elements.OfType<Mesh>().ToList();
                Assert.Equal(7, meshes.Count); // a path whose geometry is a child element is skipped
                Assert.Equal(0xFF0000, meshes[0].rgb);
                Assert.Equal(new[] { 0, 1, 1, 2 }, meshes[0].Lines);
                // Wall vertex 2 is (100,50) in page units; the canvas doubles it to (200,100) and
                // y is then negated.
                Assert.Equal(200, meshes[0].Vertices[2].X, 6); // RenderTransform x2, y flipped
                Assert.Equal(-100, meshes[0].Vertices[2].Y, 6);
                Assert.Equal(1.0, meshes[0].LineWidth, 6);
                Assert.Equal(0x00FF00, meshes[1].FillRGB);
                Assert.Equal(6, meshes[1].Triangles.Count);
                Assert.Equal(image, meshes[2].TextureFile);
                // The pentagon lies wholly inside the 50 x 50 square, so the result is the
                // pentagon itself: a 50 x 20 rectangle (1000) plus a triangle of base 50 and
                // height 30 (750).
                Assert.Equal(1750, DwgFiles.Area(meshes[3]), 6); // square clipped to the canvas's pentagon
                // The line runs from x -10 to 60 at y 10, where the pentagon spans x 0 to 50; the
                // kept ends lie 0.602 beyond each side.
                Assert.Equal(new[] { -0.602, 50.602 }, meshes[4].Vertices.Select(v => Math.Round(v.X, 3))); // line clipped, 0.6 stroke width allowed
                // The x radius 20, turned by 90 degrees, lies along y, so the chord from (0,0) to
                // (0,40) is the long axis. The half arc therefore bulges by the other radius, 10,
                // towards positive x. This path is outside any transformed canvas.
                Assert.Equal(new[] { 0.0, 10.0 }, new[] { meshes[5].Vertices.Min(v => Math.Round(v.X, 1)), meshes[5].Vertices.Max(v => Math.Round(v.X, 1)) }); // arc rotated 90 degrees: 10 wide
                Assert.Equal(image, meshes[6].TextureFile); // inline image brush, part name from the package root
                var text = elements.OfType<Text>().Single();
                Assert.Equal("Office", text.text);
                Assert.Equal("Arial Narrow", text.fontname);
                Assert.Equal(Text.Alignment.Center, text.align);
                Assert.True(text.bold);
                Assert.Equal(0x0000FF, text.rgb);
                Assert.Equal(10, text.pos.X, 6);
                Assert.Equal(-40, text.pos.Y, 6);

                var idExtensions = new RalsaRo.DWG.DWFxParser.GraphicsExtensions2D();
                idExtensions.fpageNameLookup["label"] = new RalsaRo.DWG.DWFxParser.GraphicsExtensions2D.ObjectElement { Name = "i1" };
                var idDefinitions = new RalsaRo.DWG.DWFxParser.ObjectDefinitions();
                idDefinitions.InstanceProperties["i1"] = new Dictionary<string, string> { { "Id", "7" } };
                var glyphs = System.Xml.Linq.XElement.Parse("<Glyphs Name='label' UnicodeString='A' FontUri='a.ttf' FontRenderingEmSize='10' OriginX='0' OriginY='0' Fill='#0000FF' />");
                var idText = XpsDataParser.ParseElement(glyphs, new XpsDataParser.RenderTransform(), idExtensions, idDefinitions, null, new Dictionary<string, global::DWFxParser.FontReference>()).Single();
                // With true as the second argument, the expected value 65800 is the id 7 plus 1 +
                // 256 + 65536 rather than the Fill #0000FF.
                Assert.Equal(7 + 1 + 256 + 65536, idText.ToDWGElements(0, true).Single().rgb); // coloured by element id
            }
        }
    }
}
