/*
 * Hosts a shared comments web page in a WPF window placed beside the Tekla Structures window and
 * relays commands between that page and the model. On the first OnShow the shared web view is
 * attached to the grid, its commands are subscribed, and Refresh waits for the view to reach Ready
 * before navigating to the component with the current project ID; later shows only ask the page to
 * reload. Page commands open modal dialogs (show, add, change project), which lock the page until
 * Window_OnClosed unlocks it, or select drawings and model elements and report back when nothing
 * is found. OnError and OnShutdown detach the handlers, remove the view and clear the initialized
 * flag, so the next OnShow attaches the view again.
 */
namespace TeklaShared.Comments.UI
{
    using RalsaRo.Geometry3D;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using PluginCore.Comments.Events;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows;
    using Tekla.Structures.Model.UI;
    using static System.Net.Mime.MediaTypeNames;
    using Microsoft.Toolkit.Wpf.UI.Controls;
    using PluginCore.Interoperability;
    using PluginCore.Logging;
    using PluginCore;

    public partial class FormBoxComments : Window
    {
        /// <summary>
        /// Supplies the shared web view, error reporting, the model and drawing functions and the
        /// CAD client used by the handlers below.
        /// </summary>
        private readonly CommentsShared _BoxCommentShared;
        private readonly IntPtr _hwnd;
        /// <summary>
        /// Called only when the page asks to add a comment; its string result is handed to the add
        /// dialog as the screenshot.
        /// </summary>
        private Func<string> _screenShotFunction;

        private BoxCommentWebView _WebView;
        /// <summary>
        /// Set once in the constructor, so every navigation and custom command in this window
        /// targets the same web component.
        /// </summary>
        private readonly string _Method;
        /// <summary>
        /// Chooses between first-time setup and a plain reload in OnShow; set after the view is
        /// added to the grid and cleared by OnError and OnShutdown.
        /// </summary>
        private bool _WebViewInitialized;

        private Bitmap memoryImage;

        /// <summary>
        /// Is the window docked along ide the Tekla Structures window or floating on the screen.
        /// </summary>
        public bool IsDocked = false;

        /// <summary>
        /// The window position is worked out from the Tekla window handle while the window is
        /// built, before it is shown.
        /// </summary>
        public FormBoxComments(CommentsShared boxCommentShared, IntPtr hwnd, Func<string> screenShotFunction)
        {
            Logger.Instance.Log("BoxCommen: Init");

            _BoxCommentShared = boxCommentShared;
            _hwnd = hwnd;
            _screenShotFunction = screenShotFunction;
            _Method = CommentsShared.WebAll_Method;

            InitializeComponent();

            Title += " " + Configurations.PluginVersion;

            SetInitialWindowPosition();

        }

        public void OnShow()
        {
            Logger.Instance.Log("BoxComment: show");

            // Handlers are subscribed only in this branch, so showing the window again does not
            // attach CommandReceived a second time.
            if (!_WebViewInitialized)
            {
                Logger.Instance.Log("BoxComment: Load webview");

                _WebView = _BoxCommentShared.BoxCommentWebAll;
                Grid.Children.Add(_WebView.View);
                _WebViewInitialized = true;
                Logger.Instance.Log("BoxComment: Set display");

                SetDisplay(true);
                _WebView.CommandReceived += WebView_OnCommandReceived;

                Logger.Instance.Log("BoxComment: Refresh");

                Refresh();
            }
            else
            {
                Logger.Instance.Log("BoxComment: Reload");

                Reload();
            }

            Logger.Instance.Log("BoxComment: Resize");

            // Runs on both paths so the view is resized whether it was just attached or only
            // reloaded.
            Resize();
        }

        public void Reload()
        {
            Logger.Instance.Log("BoxComment: Send reload");

            Send_ReloadPage();
        }

        internal void SetDisplay(bool display)
        {
            _WebView.Displaying = display;
        }

        /// <summary>
        /// Same teardown as OnError, but the view is not disposed here.
        /// </summary>
        public void OnShutdown()
        {
            // Removing a delegate that was never added is a no-op in C#, so this is harmless when
            // Refresh never subscribed.
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;
            Grid.Children.Remove(_WebView.View);
            SetDisplay(false);
            _WebViewInitialized = false;
            GC.Collect();
        }

        /// <summary>
        /// A view that is already Ready gets its handler invoked directly, because no state change
        /// event will arrive for it; an Initializing view is only subscribed and navigates when the
        /// Ready change fires. Undefined or Error reports the failure and tears the view down.
        /// </summary>
        private void Refresh()
        {
            Logger.Instance.Log("BoxComment: Refresh - " + _WebView.State.ToString());

            switch (_WebView.State)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Error:

                    var error = $"An error occured in refresh for {_Method}";
                    _BoxCommentShared.HandleError(error,true);
                    OnError();

                    return;

                case BoxCommentWebView.WebViewState.Ready:

                    WebView_OnStateChangeEvent(this, BoxCommentWebView.WebViewState.Ready);
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;

                    break;
                case BoxCommentWebView.WebViewState.Initializing:

                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;

                    break;
            }
        }

        private void OnError()
        {
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;
            Grid.Children.Remove(_WebView.View);
            SetDisplay(false);
            _WebViewInitialized = false;
            
            _WebView.Dispose();
        }

        /// <summary>
        /// Once subscribed, any state other than Ready, Initializing included, counts as a failure
        /// and tears the view down.
        /// </summary>
        private void WebView_OnStateChangeEvent(object sender, BoxCommentWebView.WebViewState state)
        {
            Logger.Instance.Log("BoxComment: State change - " + state.ToString());

            switch (state)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Initializing:
                case BoxCommentWebView.WebViewState.Error:

                    var error = $"An error occured in ready for '{_Method}', webViewState: {Enum.GetName(typeof(BoxCommentWebView.WebViewState), state)}";
                    _BoxCommentShared.HandleError(error,true);
                    OnError();

                    return;

                case BoxCommentWebView.WebViewState.Ready:

                    Resize();
                    // The page receives the current project ID as ProjectID when navigating to the
                    // component.
                    JObject data = new JObject() { ["ProjectID"] = CommentsShared.ProjectID.Value };
                    _WebView.NavigateToComponent(_Method, data);


                    break;
            } 
        }

        /// <summary>
        /// This works to resize the webview to the correct size if you first open with it full screen - may change later
        /// </summary>
        private void Resize()
        {
            // Forces a layout pass at a different size so the view recomputes its bounds. For a
            // grid 800 high and 400 wide, Width becomes 799 and Height 399, layout updates, then
            // NaN restores automatic sizing. The guard skips a grid not yet laid out, whose actual
            // size is 0.
            if (Grid.ActualHeight > 1 && Grid.ActualWidth > 1)
            {
                Grid.Width = Grid.ActualHeight - 1;
                Grid.Height = Grid.ActualWidth - 1;
                UpdateLayout();

                Grid.Width = double.NaN;
                Grid.Height = double.NaN;
            }

            UpdateLayout();
        }

        /// <summary>
        /// Arguments arrive as JSON; lists and Double3 vectors are deserialized with ToObject, the
        /// scalars by explicit casts. Unknown commands are reported but leave the view in place.
        /// </summary>
        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            switch (e.Command)
            {
                case "Init":
                    {
                        Handle_Init();
                    }
                    break;
                case "OpenComment":
                    {
                        var commentID = (int)e.Arguments["commentID"];
                        Handle_OpenComment(commentID);
                    }
                    break;
                case "AddComment":
                    {
                        Handle_AddComment();
                    }
                    break;
                case "SelectFile":
                    {
                        var drawingExternalID = (string)e.Arguments["drawingExternalID"].Value;
                        Handle_SelectFile(drawingExternalID);
                    }
                    break;
                case "SelectModel":
                    {
                        var commentID = (int)e.Arguments["commentID"];
                        var name = (string)e.Arguments["name"];
                        var isolationIFCGuids = e.Arguments["isolationIFCGuids"].ToObject<List<String>>();
                        var selectionIFCGuids = e.Arguments["selectionIFCGuids"].ToObject<List<String>>();
                        var viewPoint = e.Arguments["viewPoint"].ToObject<Double3>();
                        var direction = e.Arguments["direction"].ToObject<Double3>();
                        var upVector = e.Arguments["upVector"].ToObject<Double3>();
                        var defaultVisible = (bool)e.Arguments["defaultVisible"];
                        Handle_SelectModel(commentID, isolationIFCGuids, selectionIFCGuids, viewPoint, direction, upVector, name, defaultVisible);
                    }
                    break;
                case "CloseWindow":
                    {
                        Handle_CloseWindow();
                    }
                    break;
                case "ChangeProject":
                    {
                        Handle_ChangeProject();
                    }
                    break;
                default:
                    var error = $"Unknown command: {e.Command} in method: {_Method}";
                    _BoxCommentShared.HandleError(error,true);
                    break;
            }
        }

        /// <summary>
        /// The page announcing Init is answered with a reloadPage command.
        /// </summary>
        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        private void Handle_OpenComment(int commentID)
        {
            ShowBoxComment(commentID);
        }

        private void Handle_AddComment()
        {
            // The screenshot is taken before the dialog opens, so it captures the model as
            // currently shown.
            var base64url = GetImageScreenshot();
            ShowAddBoxComment(base64url);
        }

        private void Handle_SelectFile(string drawingExternalID)
        {
            // A false result means no drawing matched, and the page is told so through
            // drawingNotFound.
            if (!_BoxCommentShared.Functions.SelectFileByExternalID(drawingExternalID, _BoxCommentShared.GetCADClient()))
            {
                Send_DrawingNotFound();
            }
        }

        private void Handle_SelectModel(int commentID, List<String> isolationIFCGuids, List<String> selectionIFCGuids, Double3 viewPoint, Double3 direction, Double3 upVector, string name, bool defaultVisible)
        {
            // A false result from isolating the elements is sent back to the page as
            // modelNotFound.
            if (!_BoxCommentShared.Functions.IsolateElementsInModelByIDs(commentID, isolationIFCGuids, selectionIFCGuids, viewPoint, direction, upVector, name, defaultVisible))
            {
                Send_ModelNotFound();
            }
        }

        private void Handle_CloseWindow()
        {
            // Runs the same teardown as an error, which also disposes the view; the window itself
            // stays open.
            OnError();
        }

        private void Handle_ChangeProject()
        {
            ShowChangeProject();
        }

        /// <summary>
        /// Each Send_ method sends only a command name to the _Method component, with no payload.
        /// </summary>
        private void Send_ReloadPage()
        {
            var commandName = "reloadPage";

            _WebView.SendCustomCommand(_Method, commandName);
        }

        /// <summary>
        /// Sent before each modal dialog opens; Window_OnClosed sends the matching unlockPage.
        /// </summary>
        private void Send_LockPage()
        {
            var commandName = "lockPage";

            _WebView.SendCustomCommand(_Method, commandName);
        }

        private void Send_UnlockPage()
        {
            var commandName = "unlockPage";

            _WebView.SendCustomCommand(_Method, commandName);
        }

        private void Send_DrawingNotFound()
        {
            var commandName = "drawingNotFound";
            
            _WebView.SendCustomCommand(_Method, commandName);
        }

        private void Send_ModelNotFound()
        {
            var commandName = "modelNotFound";

            _WebView.SendCustomCommand(_Method, commandName);
        }

        private string GetImageScreenshot()
        {
            return _screenShotFunction.Invoke();
        }

        /// <summary>
        /// Docks to the right of the Tekla window when it is in its normal state and at least 400
        /// px of screen width remain. With a 1920 px screen and a window at left 0, width 1400,
        /// restWidth is 520, so Left is 1400, Width is 1920 - 1400 - 30 = 490 and Top is 30 below
        /// the Tekla window.
        /// </summary>
        private void SetInitialWindowPosition()
        {
            var TeklaStructuresHwnd = ModalWindowHelper.Instance.GetChildWindow(_hwnd);

            ModalWindowHelper.WindowState tsWindowsState = ModalWindowHelper.Instance.GetWindowPlacement(TeklaStructuresHwnd);

            // A Tekla window in any state other than normal, such as maximized, gets the floating
            // fallback size.
            if (tsWindowsState != ModalWindowHelper.WindowState.WS_SHOWNORMAL)
            {
                FallBackWindowSize();
                return;
            }

            var windowRectangle = ModalWindowHelper.Instance.GetWindowRectangle(TeklaStructuresHwnd);
            if (windowRectangle != null)
            {
                var restWidth = SystemParameters.PrimaryScreenWidth - windowRectangle.Value.Width;

                //if too small, fallback
                if (restWidth < 400)
                {
                    FallBackWindowSize();
                    return;
                }

                IsDocked = true;

                Left = windowRectangle.Value.Right;

                Width = SystemParameters.PrimaryScreenWidth - Left - 30;

                //add some default
                Top = windowRectangle.Value.Top + 30;
                Height = 950;
            }
            else
            {
                FallBackWindowSize();
            }
        }

        /// <summary>
        /// Floats near the bottom right of the primary screen. On a 1920×1080 screen the window is
        /// 450×950 at Left 1440 and Top 15, leaving 30 px on the right and 115 px below.
        /// </summary>
        private void FallBackWindowSize()
        {
            IsDocked = false;

            Width = 450;
            Height = 950;
            Left = SystemParameters.PrimaryScreenWidth - 480;
            Top = SystemParameters.PrimaryScreenHeight - 1065;
        }

        /// <summary>
        /// Detaches itself so each dialog's close is handled once. Only closures carrying
        /// BoxCommentsClosedArgs unlock the page and act on its flags.
        /// </summary>
        private void Window_OnClosed(object sender, EventArgs e)
        {
            var window = sender as Window;

            window.Closed -= Window_OnClosed;

            var args = e as BoxCommentsClosedArgs;

            if (args == null) return;

            Send_UnlockPage();

            // A project change takes precedence over a reload: the component is navigated again
            // with the new project ID.
            if (args.ProjectChanged)
            {
                JObject data = new JObject() { ["ProjectID"] = CommentsShared.ProjectID.Value };
                _WebView.NavigateToComponent(_Method, data);
            }
            else if (args.ReloadRequired)
            {
                Send_ReloadPage();
            }
        }

        private void ShowBoxComment(int commentID)
        {
            // The handler is attached before the dialog is shown so that its close is caught and
            // the page gets unlocked.
            FormBoxCommentShow formBoxCommentShow = new FormBoxCommentShow(commentID, _BoxCommentShared);

            Send_LockPage();

            formBoxCommentShow.Closed += Window_OnClosed;

            ModalWindowHelper.Instance.ShowDialogCentered(formBoxCommentShow);
        }

        private void ShowAddBoxComment(string base64url)
        {
            // Without a visible model view a warning is shown, and the page is neither locked nor
            // given a dialog.
            if (VisibleViewPresent())
            {
                FormBoxCommentAdd formBoxCommentAdd = new FormBoxCommentAdd(base64url, _BoxCommentShared);

                Send_LockPage();

                formBoxCommentAdd.Closed += Window_OnClosed;

                ModalWindowHelper.Instance.ShowDialogCentered(formBoxCommentAdd);
            }
        }

        private bool VisibleViewPresent()
        {
            if(ViewHandler.GetVisibleViews().Count == 0)
            {
                MessageBox.Show("You can't add a comment on a model withouth a visible view", "Warning",MessageBoxButton.OK);
                return false;
            }

            return true;
        }

        private void ShowChangeProject()
        {
            // The chooser receives the current project ID, and Window_OnClosed navigates again if
            // the project changed.
            FormBoxCommentProjectChooser formBoxCommentChangeProject = new FormBoxCommentProjectChooser(_BoxCommentShared, CommentsShared.ProjectID);

            Send_LockPage();

            formBoxCommentChangeProject.Closed += Window_OnClosed;

            ModalWindowHelper.Instance.ShowDialogCentered(formBoxCommentChangeProject);
        }
    }
}
