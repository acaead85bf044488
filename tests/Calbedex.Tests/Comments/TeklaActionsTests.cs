using System;
using System.Collections.Generic;
using System.Linq;
using RalsaRo.Geometry3D;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaShared.Common;
using Xunit;
using GADrawing = Tekla.Structures.Drawing.GADrawing;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using Start = TeklaComments.Comments;

namespace Calbedex.Tests.Comments
{
    // The two Tekla actions the comment page asks for, on the Tekla stand-in.
    [Collection("Tekla stand-in")]
    public class TeklaActionsTests
    {
        [Fact]
        public void DrawingOpensByItsExternalId()
        {
            var drawing = new GADrawing { Name = "Comment plan" };
            drawing.Insert();

            // A GUID freshly made with Guid.NewGuid belongs to no drawing, so the second call
            // returns false.
            Assert.True(Start.SelectFileByExternalID(drawing.GetIdentifier().GUID.ToString(), null));
            Assert.False(Start.SelectFileByExternalID(Guid.NewGuid().ToString(), null));
        }

        [Fact]
        public void ElementsAreSelectedAndTheCameraMovesToTheViewPoint()
        {
            // Both beams are passed as elements to isolate, but only the second one is in the list
            // to select.
            var isolated = new Beam();
            var selected = new Beam();
            isolated.Insert();
            selected.Insert();
            var view = new View { Name = "Comment view" };
            view.Insert();
            // The view is shown so that GetVisibleViews below finds it and its camera can be read.
            ViewHandler.ShowView(view);
            var guids = new List<string> { isolated.Identifier.GUID.ToString(), selected.Identifier.GUID.ToString() };

            Assert.True(Start.IsolateElementsInModelByIDs(5, guids, guids.Skip(1).ToList(),
                new Double3(1, 2, 3), new Double3(0, 1, 0), new Double3(0, 0, 1), "Beam clash", false));

            Assert.Equal(new[] { selected }, new ModelObjectSelector().GetSelectedObjects().ToList<ModelObject>());
            var views = ViewHandler.GetVisibleViews();
            views.MoveNext();
            var camera = new ViewCamera { View = (View)views.Current };
            Assert.True(camera.Select());
            // The location (1, 2, 3) arrives multiplied by 1000, while the direction and up
            // vectors arrive unchanged.
            Assert.Equal((1000.0, 2000.0, 3000.0), (camera.Location.X, camera.Location.Y, camera.Location.Z));
            Assert.Equal((0.0, 1.0, 0.0), (camera.DirectionVector.X, camera.DirectionVector.Y, camera.DirectionVector.Z));
            Assert.Equal((0.0, 0.0, 1.0), (camera.UpVector.X, camera.UpVector.Y, camera.UpVector.Z));

            // Elements the model does not hold: the page is told the model was not found.
            var unknown = new List<string> { Guid.NewGuid().ToString() };
            // The false result tells the page that the model was not found.
            Assert.False(Start.IsolateElementsInModelByIDs(5, unknown, unknown, new Double3(), new Double3(), new Double3(), "", true));
        }
    }
}
