/*
 * Exercises the shared Tekla helpers against Tekla API types whose static state holds one open
 * model, which is why the class runs in a single collection. It covers conversion to metres,
 * including after the current distance unit changes, and vector arithmetic. It also covers face
 * areas and triangulation, collecting solids from model objects, and enumerator filters over
 * selected objects. The rest checks model, view, base point and drawing queries, salted id hashing
 * and name formatting. Tests that change global state, such as the unit type, Model.Connected or
 * the base points, reset it.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Tekla.Structures.Datatype;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Solid;
using TeklaShared.Common;
using Xunit;
using Drawing = Tekla.Structures.Drawing.Drawing;
using GADrawing = Tekla.Structures.Drawing.GADrawing;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using SharedElements = TeklaShared.Elements;

namespace Calbedex.Tests.TeklaShared
{
    // The Tekla stand-in holds one open model (static), so every test using it runs in this collection.
    [Collection("Tekla stand-in")]
    public class TeklaSharedTests
    {
        [Fact]
        public void PointsVectorsAndUvBoxesConvertToMetres()
        {
            // Millimetres are the default unit, so 1500 becomes 1.5 and -250 becomes -0.25;
            // GetPoint joins the components with spaces.
            Vector v = new Point(1500, -250, 0).ToMeter();
            Assert.Equal("1.5 -0.25 0", v.GetPoint());
            Assert.Equal(1.25, 1250.0.ToMeter());

            var a = new Vector(1, 2, 3);
            var b = new Vector(4, 5, 6);
            Assert.Equal("5 7 9", a.Addition(b).GetPoint());
            Assert.Equal("-3 -3 -3", a.Subtract(b).GetPoint());
            Assert.Equal("2 4 6", a.MultiplyBy(2).GetPoint());
            Assert.Equal("-1 -2 -3", a.Negate().GetPoint());
            // The arithmetic helpers return new vectors and leave a unchanged.
            Assert.Equal("1 2 3", a.GetPoint());

            // The box from (0, 500, 0) to (2000, 3000, 10) becomes a UV box in metres without z:
            // Min (0, 0.5) and Max (2, 3), which gives the doubled and difference values checked
            // below.
            var box = MathUtils.ToMeter(new BoundingBoxUV(new AABB(new Point(0, 500, 0), new Point(2000, 3000, 10))));
            Assert.Equal("0 0.5", box.Min.GetPoint());
            Assert.Equal("(4, 6)", (box.Max * 2).ToString());
            Assert.Equal("(2, 2.5)", (box.Max - box.Min).ToString());

            try
            {
                // With centimetres as the current unit the same helpers divide by 100, so 100
                // becomes 1 metre.
                Distance.CurrentUnitType = Distance.UnitType.Centimeter;
                Assert.Equal(1.0, 100.0.ToMeter());
                Assert.Equal("1 2 0", new Point(100, 200, 0).ToMeter().GetPoint());
            }
            finally
            {
                Distance.CurrentUnitType = Distance.UnitType.Millimeter;
            }
        }

        [Fact]
        public void FacesGiveAreaAndMeshesAndModelObjectsGiveSolids()
        {
            var outer = new Loop(new Point(0, 0, 0), new Point(2000, 0, 0), new Point(2000, 3000, 0), new Point(0, 3000, 0));
            var face = new Face(outer);
            // A 2000 by 3000 rectangle gives 6e6 square units; the 1000 by 1000 hole below
            // subtracts 1e6, leaving 5e6.
            Assert.Equal(6e6, face.GetFaceArea());
            var hole = new Loop(new Point(500, 1000, 0), new Point(500, 2000, 0), new Point(1500, 2000, 0), new Point(1500, 1000, 0));
            Assert.Equal(5e6, new Face(outer, hole).GetFaceArea());
            Assert.Equal(0, new Face().GetFaceArea());
            // The rectangle splits into two triangles, 0-1-2 and 2-3-0.
            Assert.Equal(new[] { 0, 1, 2, 2, 3, 0 }, face.Triangulate().GetIndices());
            // The test expects Triangulate to return null for this five-point loop.
            Assert.Null(new Loop(new Point(), new Point(1, 0, 0), new Point(2, 1, 0), new Point(1, 2, 0), new Point(0, 1, 0)).Triangulate());

            var solid = new Solid(face);
            var objects = new ModelObject[]
            {
                new Beam { Solid = solid }, new PourObject { Solid = solid }, new BoltArray { Solid = solid },
                new Reinforcement { Solid = solid }, new Weld { Solid = solid }, new Grid()
            };
            // Five of the six objects carry a solid and the Grid is expected to be skipped; each
            // result is the very instance assigned.
            var solids = SharedElements.GetSolids(objects);
            Assert.Equal(5, solids.Count);
            Assert.All(solids, s => Assert.Same(solid, s));
        }

        [Fact]
        public void EnumeratorHelpersSelectAndFilterModelObjects()
        {
            var first = new Beam { Name = "B1" };
            var second = new Beam { Name = "B2" };
            var reference = new ReferenceModelObject();
            var grid = new Grid();
            // Selecting sets the shared selection, which every new selector below reads back in
            // the same order.
            new ModelObjectSelector().Select(new ArrayList { first, reference, second, grid });

            var kept = new ModelObjectSelector().GetSelectedObjects()
                .Exclude<ModelObject>(typeof(ReferenceModelObject), typeof(ReferenceModel)).ToList();
            Assert.Equal(new ModelObject[] { first, second, grid }, kept);
            // Only beams are kept, in selection order.
            Assert.Equal(new[] { first, second }, new ModelObjectSelector().GetSelectedObjects().ToList<Beam>(false));
            Assert.Same(second, new ModelObjectSelector().GetSelectedObjects().Where<Part>(p => p.Name == "B2").Single());
            Assert.Same(first, new ModelObjectSelector().GetSelectedObjects().FirstOrDefault<ModelObject>());
            Assert.Same(grid, new ModelObjectSelector().GetSelectedObjects().FirstOrDefault<Grid>());
            Assert.True(new ModelObjectSelector().GetSelectedObjects().Any<Grid>());
            Assert.Same(second, new ModelObjectSelector().GetSelectedObjects().FirstOrDefault<Beam>(b => b.Name == "B2"));
            // DistinctBy keeps the first item for each key, so two items with the same name give
            // one element.
            Assert.Equal(new[] { first }, new[] { first, first }.DistinctBy(p => p.Name));
        }

        [Fact]
        public void ModelHelperAnswersViewBasePointAndDrawingQueries()
        {
            var model = new Model();
            var view = new View { Name = "3D" };
            // Insert gives the view an identifier, which GetViewById then finds; a null id returns
            // null.
            view.Insert();
            Assert.Same(view, ModelHelper.GetViewById(model, view.Identifier.ID));
            Assert.Null(ModelHelper.GetViewById(model, null));
            try
            {
                Model.Connected = false;
                // With the model disconnected, GetAllViews returns null rather than an empty
                // collection.
                Assert.Null(ModelHelper.GetAllViews(model));
            }
            finally
            {
                // Restored so that later tests in the collection see a connected model.
                Model.Connected = true;
            }

            ProjectInfo.BasePoints.Add(new BasePoint("Project") { IsProjectBasePoint = true });
            // The result holds the added project point followed by Model Origin.
            Assert.Equal(new[] { "Project", "Model Origin" }, ModelHelper.GetBasePoints().Cast<BasePoint>().Select(p => p.Name));
            // Cleared because the base points are static and would leak into other tests.
            ProjectInfo.BasePoints.Clear();

            Model.Info.ModelPath = "/models/Hall A";
            // The base name is the last segment of the model path.
            Assert.Equal("Hall A", ModelHelper.GetTeklaBaseName(model));

            var drawing = new GADrawing { Name = "Plan", Title1 = "Level 1" };
            drawing.Insert();
            Assert.Contains(drawing, ModelHelper.GetAllDrawings());
            Assert.Equal("Level 1", ModelHelper.GetDrawingPropertyValue(drawing, "Title1"));
            // An unknown property name gives null instead of throwing.
            Assert.Null(ModelHelper.GetDrawingPropertyValue(drawing, "NoSuchProperty"));
            Assert.Contains("Title1", ModelHelper.GetPropertySignatures(typeof(Drawing)));
        }

        [Fact]
        public void IdsAreHashedWithTheSaltAndNamesFormatted()
        {
            var salt = Encoding.UTF8.GetBytes("site");
            const string hashed = "81mx0CVLeCiltpn/Vk3aiw"; // MD5 of "sitea-b", base64 without padding
            Assert.Equal(hashed, ModelHelper.HashGuid("a-b", salt));
            // A raw id is hashed, but a value that is already hashed comes back unchanged, so
            // applying this twice gives the same result.
            Assert.Equal(hashed, ModelHelper.HashGuidIfNotHashed("a-b", salt));
            Assert.Equal(hashed, ModelHelper.HashGuidIfNotHashed(hashed, salt));
            // A non-string value with no salt comes back as its text.
            Assert.Equal("2.5", ModelHelper.HashGuid(2.5, null));

            // The id comes from the guid attribute when there is one, otherwise from the text
            // before the tag.
            Assert.Equal("guid-1", ModelHelper.StripExternalID("<ViewSelection guid=\"guid-1\" />"));
            Assert.Equal("ext-7", ModelHelper.StripExternalID("ext-7<ViewSelection"));

            // The third argument picks the layout: 2 puts the prefix first, 3 puts it last, and
            // with a null prefix only the name is returned.
            Assert.Equal("A1 - Plan", ModelHelper.GetCalbedexName("Plan", "A1", 2));
            Assert.Equal("Plan - A1", ModelHelper.GetCalbedexName("Plan", "A1", 3));
            Assert.Equal("Plan", ModelHelper.GetCalbedexName("Plan", null, 1));
        }
    }
}
