using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using NordeBex.ClientLib.UserLogin;
using PluginCore.Interoperability;
using PluginCore.RPC;
using PluginCore.ServiceCalls;
using RalsaRo.Geometry3D;
using Tekla.Structures.Dialog;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaShared;
using TeklaShared.Common;
using TeklaShared.Comments;
using TeklaShared.Comments.UI;
using Point = Tekla.Structures.Geometry3d.Point;
using Vector = Tekla.Structures.Geometry3d.Vector;

namespace TeklaComments
{
    public static class Comments
    {
        private static readonly string clientEndPoint = "https://id.vendor.example/service.aspx";

        /// <summary>
        /// Starts the comments: arguments are currently ignored, the comment list of the chosen project opens beside Tekla.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Nothing below works without a live model connection, so this stops before login.
            if (!new Model().GetConnectionStatus())
            {
                MessageBox.Show("No tekla model open", "Warning", MessageBoxButton.OK);
                return;
            }

            // A null result ends the program silently, with no error shown.
            LoginInfo loginInfo = CredentialManager.Manager.Login(clientEndPoint, MainWindow.Frame.Handle);
            if (loginInfo == null)
                return;

            Endpoints endpoints = new Endpoints(loginInfo.Environment);

            // Called before this run creates any web view, so only earlier processes are affected.
            CommentsShared.TerminateAllWildWebViewProcesses();

            CommentsExternals externals = new CommentsExternals
            {
                SelectFileByExternalID = SelectFileByExternalID,
                IsolateElementsInModelByIDs = IsolateElementsInModelByIDs
            };
            CommentsShared shared = new CommentsShared(endpoints, externals) { Auth = loginInfo.Auth };
            // A rejected plugin version stops the program before any window opens.
            if (!CADClientServiceCalls.ValidatePluginVersion(shared.GetCADClient(), Configurations.PluginVersion, true))
                return;

            // ProjectID is static and survives between uses. If the chooser closes without a
            // choice, it stays null and the comment list is not opened.
            if (CommentsShared.ProjectID == null)
                ModalWindowHelper.Instance.ShowDialogCentered(new FormBoxCommentProjectChooser(shared, null));

            if (CommentsShared.ProjectID != null)
            {
                FormBoxComments form = new FormBoxComments(shared, MainWindow.Frame.Handle, GetScreenshot);
                form.OnShow();
                // Blocks until the form closes; OnShutdown only runs afterwards.
                new Application().Run(form);
                form.OnShutdown();
            }

            // Reached on every path after login checks, including when no project was chosen.
            CommentsShared.CloseWebViews();
        }

        /// <summary>
        /// Opens the drawing whose external id (its Tekla GUID) the comment names.
        /// </summary>
        public static bool SelectFileByExternalID(string drawingExternalID, PluginService client)
        {
            // The match is on the GUID's string form, so the stored id must use the same format.
            var drawing = ModelHelper.GetAllDrawings().FirstOrDefault(d => d.GetIdentifier().GUID.ToString() == drawingExternalID);
            return drawing != null && Tekla.Structures.Drawing.DrawingHandler.Instance.SetActiveDrawing(drawing);
        }

        /// <summary>
        /// Shows only the isolated elements (unless all stay visible), selects the selected ones and moves the camera
        /// of the first visible view to the comment's view point (metres).
        /// </summary>
        public static bool IsolateElementsInModelByIDs(int commentID, List<string> isolationIFCGuids, List<string> selectionIFCGuids,
            Double3 viewPoint, Double3 direction, Double3 upVector, string name, bool defaultVisible)
        {
            var isolated = new List<ModelObject>();
            var selected = new ArrayList();
            var objects = new Model().GetModelObjectSelector().GetAllObjects();
            while (objects.MoveNext())
            {
                var guid = objects.Current.Identifier.GUID.ToString();
                // One object may be both isolated and selected.
                if (isolationIFCGuids.Contains(guid)) isolated.Add(objects.Current);
                if (selectionIFCGuids.Contains(guid)) selected.Add(objects.Current);
            }

            var views = ViewHandler.GetVisibleViews();
            // Returns before changing any visibility when nothing matched or no view is visible.
            if (isolated.Count + selected.Count == 0 || !views.MoveNext())
                return false;

            if (!defaultVisible)
            {
                // Hide everything first, then reveal the isolated set. The order matters because
                // the second call overrides the first for those objects.
                ModelObjectVisualization.SetTransparencyForAll(TemporaryTransparency.HIDDEN);
                ModelObjectVisualization.SetTransparency(isolated, TemporaryTransparency.VISIBLE);
            }
            new Tekla.Structures.Model.UI.ModelObjectSelector().Select(selected);

            var camera = new ViewCamera { View = (Tekla.Structures.Model.UI.View)views.Current };
            camera.Select();
            // Metres to model millimetres, e.g. 2.5 m becomes 2500.
            camera.Location = new Point(viewPoint.X * 1000, viewPoint.Y * 1000, viewPoint.Z * 1000);
            camera.DirectionVector = new Vector(direction.X, direction.Y, direction.Z);
            camera.UpVector = new Vector(upVector.X, upVector.Y, upVector.Z);
            return camera.Modify();
        }

        /// <summary>
        /// Returns the Tekla window as a base64 image url.
        /// </summary>
        private static string GetScreenshot()
        {
            var rectangle = ModalWindowHelper.Instance.GetWindowRectangle(MainWindow.Frame.Handle).Value;
            // The height comes from Bottom minus Top; the width uses the rectangle's Width.
            using (var bitmap = new Bitmap(rectangle.Width, rectangle.Bottom - rectangle.Top))
            using (var stream = new MemoryStream())
            {
                // The Graphics is disposed before Save so the copied pixels are in the bitmap.
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(rectangle.Left, rectangle.Top, 0, 0, bitmap.Size);
                bitmap.Save(stream, ImageFormat.Png);
                // Data URL form, so the caller can use it directly as an image source.
                return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
