/*
 * Runs the upload pipeline's non-UI pieces against the Tekla model that the test collection
 * shares. The pieces covered are geometry export to a packaged DC3 file, property export to
 * properties.xml, packing and unpacking of publishing options, base-point placement,
 * drawing-allowance checks, the DBE zip and colour conversion. The constructor empties the model's
 * static object list and creates a per-instance temp folder, which Dispose deletes, so each test
 * starts from the same state. Box inserts beams that later calls read back through new Model
 * instances, so it relies on the list having been cleared first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using PluginCore.RPC;
using PluginCore.Utilities;
using RalsaRo.Geometry3D;
using Tekla.Structures.Dialog;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using Tekla2019.Upload;
using Tekla2019.Upload.Wizard;
using Xunit;
using Color = Tekla.Structures.Model.UI.Color;

namespace Calbedex.Tests.Upload
{
    // The upload pipeline's WPF-free parts, run on the Tekla stand-in (one model, shared with other tests).
    [Collection("Tekla stand-in")]
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the folder name keeps each test instance's output apart from any other
        /// run's, so Dispose can delete the whole tree without touching other files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "upload-" + Guid.NewGuid());

        public UploadTests()
        {
            // Tests write exports such as properties.xml directly into this folder, so it must
            // exist before any test body runs.
            Directory.CreateDirectory(dir);
            // Start from an empty model: the stand-in keeps what earlier tests inserted.
            ((IList)typeof(Model).GetField("Objects", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        public void Dispose()
        {
            // Recursive delete, because tests leave files and subfolders behind, for example the
            // unpacked DBE zip.
            Directory.Delete(dir, true);
        }

        // A beam whose solid is the box between the two corners (mm).
        private static Beam Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Bit 1 of the index picks x, bit 2 picks y and bit 4 picks z, so corner 5 is (x1, y0,
            // z1) and corner 3 is (x1, y1, z0).
            var c = Enumerable.Range(0, 8).Select(i => new Point((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1)).ToArray();
            Face Quad(int a, int b, int d, int e) => new Face(new Loop(c[a], c[b], c[d], c[e]));
            // The six quads are the z0, z1, y0, y1, x0 and x1 faces in that order. For example,
            // Quad(0, 1, 3, 2) joins the four corners whose z bit is clear.
            var beam = new Beam { Name = "COLUMN", Class = "3", Finish = "PAINT",
                Solid = new Tekla.Structures.Model.Solid(Quad(0, 1, 3, 2), Quad(4, 5, 7, 6), Quad(0, 1, 5, 4), Quad(2, 3, 7, 6), Quad(0, 2, 6, 4), Quad(1, 3, 7, 5)) };
            // Inserting adds the beam to the model's shared object list, which is how later model
            // queries in these tests find it.
            beam.Insert();
            return beam;
        }

        [Fact]
        public void Dc3PackageHoldsTheGeometryOfTheParts()
        {
            var elements = new List<Tekla.Structures.Model.ModelObject> { Box(0, 0, 0, 1000, 2000, 3000), Box(2000, 0, 0, 3000, 2000, 3000) };
            // The writer reports to the progress form; a form needs a display, so this one is never shown (no constructor run).
            BuildingExplorerExport.Progress = (TeklaProgressBar)FormatterServices.GetUninitializedObject(typeof(TeklaProgressBar));
            string file = Path.Combine(dir, "model.dc3");

            // Two boxes have 12 quad faces in all. The expected 24 polygons, 16 coordinates, 72
            // triangle indices and 24 polygon ids match two triangles per face, three indices per
            // triangle and 8 corners per box.
            int polygons = new DC3Writer(new Model()) { element2ModelId = new Element2ModelID() }
                .WriteFile(ref elements, file, new List<Point>(), 1f, new Point());

            Assert.Equal(24, polygons);
            using (Package package = Package.Open(file, FileMode.Open, FileAccess.Read))
            {
                var structure = XDocument.Load(package.GetPart(new Uri("/structure.xml", UriKind.Relative)).GetStream());
                Assert.Equal(16, structure.Descendants("Coordinates").Sum(c => (int)c.Attribute("entries")));
                Assert.Equal(72, structure.Descendants("TriangleIndices").Sum(c => (int)c.Attribute("entries")));
                Assert.Equal(24, structure.Descendants("PolygonIds").Sum(c => (int)c.Attribute("entries")));
                // The geometry payload is stored in a separate part whose name begins with
                // /data.b, beside structure.xml.
                Assert.Contains(package.GetParts(), p => p.Uri.ToString().StartsWith("/data.b"));
            }

            // An assembly is written as its main part and its secondary parts.
            elements = new List<Tekla.Structures.Model.ModelObject> { new Tekla.Structures.Model.Assembly {
                // The assembly yields the same two boxes as before, one as its main part and one
                // as its secondary, so the same polygon count of 24 is expected.
                MainPart = Box(0, 0, 0, 1000, 2000, 3000), Secondaries = new ArrayList { Box(2000, 0, 0, 3000, 2000, 3000) } } };
            Assert.Equal(24, new DC3Writer(new Model()) { element2ModelId = new Element2ModelID() }
                .WriteFile(ref elements, file, new List<Point>(), 1f, new Point()));
        }

        [Fact]
        public void PropertiesGoToTheirGroupsAndIntoPropertiesXml()
        {
            var beam = Box(0, 0, 0, 100, 100, 100);
            beam.ReportProperties["PROFILE"] = "HEA200";
            beam.ReportProperties["NAME"] = "COLUMN";
            beam.ReportProperties["LENGTH"] = 3000.0;

            // CLASS appears here although only PROFILE, NAME and LENGTH were set, because Box
            // already gave the beam a Class of "3".
            var groups = beam.GetProperties().ToDictionary(p => p.Name, p => p.GroupID);
            Assert.Equal((int)GroupEnum.General, groups["PROFILE"]);
            Assert.Equal((int)GroupEnum.General, groups["CLASS"]);
            Assert.Equal((int)GroupEnum.General, groups["NAME"]);
            Assert.Equal((int)GroupEnum.Unknown, groups["LENGTH"]);

            var ids = new Element2ModelID();
            // Registering the beam's id first gives it model id 1, which the mid attribute of the
            // exported element is expected to carry.
            ids.ConvertToModelID(beam.Identifier.ID);
            BuildingExplorerExport.ExportProperties(new Model(), new byte[] { 1 }, dir, ids, new List<Tekla.Structures.Model.ModelObject> { beam });

            var dbe = XDocument.Load(Path.Combine(dir, "properties.xml")).Root;
            Assert.Equal(new[] { "category", "storagetype", "displayunittype", "group" }, dbe.Element("enums").Elements("enum").Select(e => (string)e.Attribute("name")));
            var e0 = dbe.Element("elements").Element("e");
            Assert.Equal(("COLUMN", "1", beam.Identifier.GUID.ToString()), ((string)e0.Attribute("n"), (string)e0.Attribute("mid"), (string)e0.Attribute("guid")));
            // The LENGTH report property is written under the name Length, and the double 3000.0
            // is written as the text "3000".
            Assert.Equal("3000", e0.Elements("p").Single(p => (string)p.Attribute("n") == "Length").Attribute("v").Value);
        }

        [Fact]
        public void SelectionInfoRoundTrips()
        {
            var basePoint = new BasePoint("Site");
            var options = new PublishingOptions { ExternalID = "ext", View3DID = 7, View3DName = "3D", NameFormatIndex = 2, FileFormat = "dwg", LocalPath = "C:\\out", BasePoint = basePoint };
            options.SheetMapping.ConstantDiscipline = "ARK";
            options.SheetMapping.DisciplineParameter = "TITLE1";
            options.Sheets.Add(new PublishingOptions.SheetSelectionObject { Name = "Plan", DrawingUniqueID = "d1" });
            options.PackedBoxSelections["Status"] = "Draft";

            var unpacked = new PublishingOptions();
            // Unpacking expects the external id, a question mark and then the packed text, so the
            // prefix is rebuilt here by hand.
            unpacked.UnpackSelectionInfo("ext?" + options.PackSelectionInfo("abc"));

            Assert.Equal(("ARK", "TITLE1", 2), (unpacked.SheetMapping.ConstantDiscipline, unpacked.SheetMapping.DisciplineParameter, unpacked.NameFormatIndex));
            // Only drawing ids survive the round trip, so the sheet named Plan comes back as "d1".
            Assert.Equal(new[] { "d1" }, unpacked.LastUploadSheets);
            Assert.Equal((basePoint.Guid.ToString(), "dwg", "C:\\out"), (unpacked.BasePointGuid, unpacked.FileFormat, unpacked.LocalPath));
            // The view is carried by the guid of the element Get3DViewXElement builds, not by
            // View3DID or View3DName.
            Assert.Equal(options.Get3DViewXElement().Attribute("guid").Value, unpacked.ExportViewGuid);
            Assert.Equal("Draft", unpacked.UnpackedBoxSelections["Status"]);
        }

        [Fact]
        public void BasePointsAndModelOriginGiveTheSharedPlacement()
        {
            ProjectInfo.BasePoints.Clear();
            // Worked example: 1000, 2000 and 3000 mm become 1, 2 and 3 m, and the rotation
            // expected below is π/2 − 0.25.
            var selected = new BasePoint("Site") { Id = 1, NorthSouth = 1000, Elevation = 2000, EastWest = 3000, AngleToNorth = 0.25, IsProjectBasePoint = true };
            ProjectInfo.BasePoints.Add(selected);

            var xml = BuildingExplorerExport.GetBasePoints(new PublishingOptions { BasePoint = selected }, out Double3 origin, out double rotation);
            // ProjectInfo.BasePoints is static, so it is emptied again right after the call and no
            // other test sees this point.
            ProjectInfo.BasePoints.Clear();

            Assert.Equal(new[] { "Site", "Model Origin" }, xml.Select(x => (string)x.Attribute("name")));
            Assert.Equal(new[] { "true", "false" }, xml.Select(x => (string)x.Attribute("selected")));
            Assert.Equal(Math.PI / 2 - 0.25, rotation, 9);
            Assert.Equal("3 2 -1", origin.ToString("0.###")); // (N, elevation, E) in metres turned a quarter about the vertical

            Box(0, 0, 0, 1000, 2000, 3000);
            Box(2000, 0, 0, 3000, 2000, 3000);
            // The two boxes together span 0–3000 mm in x, 0–2000 mm in y and 0–3000 mm in z. The
            // model centre is asserted from that extent.
            var centre = BuildingExplorerExport.GetOriginPointWithinModel(new Model());
            Assert.Equal((1.0, 0.0, 1.5), (centre.X, centre.Y, centre.Z));
        }

        [Fact]
        public void SerializerWritesOneElementPerItemOfAGenericType()
        {
            // An anonymous object holding a dictionary shows how generic types are handled, with
            // each key/value pair written as its own element.
            var xml = new RalsaRo.Xml.Serializer().Serialize(new { Name = "Plan", Entries = new Dictionary<string, int> { ["A"] = 1 } }, "appmeta.xml");

            Assert.Equal("Plan", (string)xml.Element("Name"));
            var entry = xml.Element("Entries").Elements().Single();
            Assert.Equal(("A", "1"), ((string)entry.Element("Key"), (string)entry.Element("Value")));
        }

        [Fact]
        public void NewSheetsBeyondTheSiteAllowanceAreRefused()
        {
            var options = new PublishingOptions();
            options.Sheets.Add(new PublishingOptions.SheetSelectionObject { Name = "A", DrawingUniqueID = "a", Operation = PublishingOptions.SheetSelectionObject.UpdateOperation.New });
            options.Sheets.Add(new PublishingOptions.SheetSelectionObject { Name = "B", DrawingUniqueID = "b", Operation = PublishingOptions.SheetSelectionObject.UpdateOperation.Update });

            // Only sheets whose operation is New count against the allowance. With 5 of 5 used,
            // the single new sheet exceeds it, while the Update sheet is ignored.
            Assert.True(BuildingExplorerExport.ExceededMaxDrawings(options, new SiteRestrictions { MaxDrawings = 5, UsedDrawings = 5 }, out string message));
            Assert.Contains("New selected: 1", message);
            // With 5 used, one new sheet is allowed against a maximum of 6.
            Assert.False(BuildingExplorerExport.ExceededMaxDrawings(options, new SiteRestrictions { MaxDrawings = 6, UsedDrawings = 5 }, out message));
            // A maximum of 0 is not treated as a limit, even with 50 drawings already used.
            Assert.False(BuildingExplorerExport.ExceededMaxDrawings(options, new SiteRestrictions { MaxDrawings = 0, UsedDrawings = 50 }, out message));
        }

        [Fact]
        public void DbePackageHoldsManifestAndNonPayloadFiles()
        {
            var dbe = new BuildingExplorerExport.DbeFileCreator();
            File.WriteAllText(Path.Combine(dbe.ContentPath, "properties.xml"), "<dbe/>");
            dbe.content.Add(new BuildingExplorerExport.DbePropertiesReference("properties.xml"));
            dbe.content.Add(new BuildingExplorerExport.DbeDc3File("model.dc3", 3, 12, 0) { IsPayload = true });
            dbe.DisplayName = "Model\u001FA";
            dbe.ExportID = "ext";
            dbe.Project2SharedOrigin = new Double3(1, 2, 3);
            dbe.Project2Dbe = Double3.Zero;

            // The zip is expected to hold only manifest.xml and properties.xml. The payload DC3
            // entry is not packed, and the manifest points to it with the <fragmentfile>
            // placeholder.
            dbe.Save("2019.1");

            string unpacked = Path.Combine(dir, "dbe");
            ZipFile.ExtractToDirectory(dbe.ZipFile, unpacked);
            Assert.Equal(new[] { "manifest.xml", "properties.xml" }, Directory.GetFiles(unpacked).Select(Path.GetFileName).OrderBy(n => n));
            var manifest = XDocument.Load(Path.Combine(unpacked, "manifest.xml")).Root;
            Assert.Equal(("Model A", "ext", "2"), ((string)manifest.Attribute("displayname"), (string)manifest.Attribute("id"), (string)manifest.Attribute("hashguids")));
            Assert.Equal("<fragmentfile>", manifest.Element("dc3file").Attribute("filepath").Value);
            Assert.Equal("properties.xml", manifest.Element("propertiesreference").Attribute("filepath").Value);
            // Dispose removes both the staging folder and the zip, which the next assertion
            // checks.
            dbe.Dispose();
            Assert.False(Directory.Exists(dbe.ContentPath) || File.Exists(dbe.ZipFile));
        }

        [Fact]
        public void ColoursConvertAndTheDwgSettingFileIsCopiedThenRemoved()
        {
            Assert.Equal(Conversion.DefaultColor, Conversion.ConvertToInt4(null));
            // The 0.5 green channel becomes 128, so channels are scaled to 0–255.
            Assert.Equal(new DC3Writer.Int4(255, 128, 0, -70), Conversion.ConvertToInt4(new Color { Red = 1, Green = 0.5, Blue = 0, Transparency = 0.3 }));
            // The channels differ by 0.02, which is within the 0.05 tolerance. Below, a null
            // colour never compares equal.
            Assert.True(Conversion.CompareColors(new Color { Red = 0.5 }, new Color { Red = 0.52 }, 0.05));
            Assert.False(Conversion.CompareColors(new Color(), null));

            string attributes = Directory.CreateDirectory(Path.Combine(dir, "attributes")).FullName;
            using (var settings = new SettingFile())
            {
                settings.LoadSettings();
                settings.Copy(attributes);
                Assert.True(File.Exists(Path.Combine(attributes, "Daluxsettings.dwgsetting")));
            }
            // Leaving the using block disposes the setting file, which deletes the copy it made.
            Assert.False(File.Exists(Path.Combine(attributes, "Daluxsettings.dwgsetting")));
        }
    }
}
