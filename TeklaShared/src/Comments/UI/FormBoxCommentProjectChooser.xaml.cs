/*
 * Shows a project chooser by hosting the shared comments web view in this window's grid and
 * driving it through commands. The constructor attaches the view and checks its state. Once the
 * view is Ready, the page for the web project method is opened, and the page answers with Init,
 * CloseWindow or ProjectSelected. A selection stores the chosen ID and freshly fetched settings on
 * the shared object, and records whether that project differs from the one passed in. Closing
 * detaches and disposes the view, then raises Closed carrying that flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Newtonsoft.Json.Linq;
using PluginCore.Comments.Events;

namespace TeklaShared.Comments.UI
{
    /// <summary>
    /// Standardformular for Kommentarprojekt
    /// </summary>
    public partial class FormBoxCommentProjectChooser : Window
    {
        #region Fields
        /// <summary>
        /// Handed to Closed listeners; only a selection of a project other than the starting one
        /// sets it true.
        /// </summary>
        private bool _ProjectChanged;

        /// <summary>
        /// Project ID the window was opened with; null when there is none.
        /// </summary>
        private int? _ProjectID;

        private readonly CommentsShared _BoxCommentShared;
        private BoxCommentWebView _WebView;

        private readonly string _Method;
        #endregion Fields
        /// <summary>
        ///  Standardformular for Kommentarprojekt
        /// </summary>
        public FormBoxCommentProjectChooser(CommentsShared boxCommentShared, int? projectID)
        {
            _ProjectID = projectID;
            _BoxCommentShared = boxCommentShared;
            _Method = CommentsShared.WebProject_Method;

            _WebView = _BoxCommentShared.BoxCommentWebGeneric;

            InitializeComponent();
            Grid.Children.Add(_WebView.View);

            // Displaying is set here and cleared again in DataWindow_OnClosing.
            _WebView.Displaying = true;
            _WebView.CommandReceived += WebView_OnCommandReceived;

            Refresh();
        }

        #region WebView Commands
        #region WebView incoming

        /// <summary>
        /// Dispatches commands sent by the page; an unknown name goes to the shared error handler
        /// and the window stays open.
        /// </summary>
        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            switch (e.Command)
            {
                case "Init":
                    Handle_Init();
                    break;
                case "CloseWindow":
                    Handle_CloseWindow();
                    break;
                case "ProjectSelected":
                    // The arguments are read dynamically, so projectID must be present and
                    // convertible to int for this cast to succeed at runtime.
                    dynamic arguments = e.Arguments;
                    dynamic projectID = arguments["projectID"];
                    Handle_ProjectSelected((int)projectID.Value);
                    break;
                default:
                    string error = "Unknown command: " + e.Command + " in method: " + _Method;
                    _BoxCommentShared.HandleError(error, true, "", null, true);
                    break;
            }
        }

        private void Handle_ProjectSelected(int projectID)
        {
            CommentsShared.ProjectID = projectID;
            var freshSettings = _BoxCommentShared.GetBoxService().GetBoxCommentProject(projectID);
            _BoxCommentShared.Settings = freshSettings;
            // Lifted comparison with the nullable start value: opened with 5, choosing 5 gives
            // false and choosing 7 gives true; opened with null, any choice gives true.
            _ProjectChanged = projectID != _ProjectID;
            Visibility = Visibility.Hidden;
            Close();
        }

        private void Handle_CloseWindow()
        {
            // Closing through the page reports no change.
            _ProjectChanged = false;
            Close();
        }

        private void Handle_Init()
        {
            // The page announces Init once it has loaded and is answered with a reload request for
            // the same method.
            Send_ReloadPage();
        }

        #endregion WebView incoming

        #region WebView outgoing

        private void Send_ReloadPage()
        {
            string commandName = "reloadPage";
            _WebView.SendCustomCommand(_Method, commandName, null);
        }

        #endregion WebView outgoing
        #endregion WebView Commands

        /// <summary>
        /// Ready is handled at once and then also watched, so a later drop to another state closes
        /// the window; Initializing only waits for the event.
        /// </summary>
        private void Refresh()
        {
            switch (_WebView.State)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Error:
                    string error = "An error occured in refresh for " + _Method;
                    _BoxCommentShared.HandleError(error, true, "", null, true);
                    // Closed once shown: a window closed before it is shown cannot be shown
                    Dispatcher.BeginInvoke(new Action(Close));
                    break;
                case BoxCommentWebView.WebViewState.Ready:
                    WebView_OnStateChangeEvent(this, BoxCommentWebView.WebViewState.Ready);
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    break;
                case BoxCommentWebView.WebViewState.Initializing:
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    break;
            }
        }

        private void WebView_OnStateChangeEvent(object sender, BoxCommentWebView.WebViewState state)
        {
            switch (state)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Initializing:
                case BoxCommentWebView.WebViewState.Error:
                    // Any state other than Ready, including a late return to Initializing, is
                    // treated as an error and closes the window.
                    string error = "An error occured in ready for '"+ _Method + "', webViewState: " + Enum.GetName(typeof(BoxCommentWebView.WebViewState), state);
                    _BoxCommentShared.HandleError(error, true, "", null, true);
                    Close();
                    break;

                case BoxCommentWebView.WebViewState.Ready:
                    JObject arguments = new JObject();
                    // Opens the page registered under the method name, with empty arguments.
                    _WebView.NavigateToComponent(_Method, arguments);
                    break;
            }
        }

        /// <summary>
        /// Undoes what the constructor attached, then raises Closed with the change flag; because
        /// OnClosed filters by argument type, this call is the one that reaches listeners.
        /// </summary>
        public void DataWindow_OnClosing(object sender, CancelEventArgs e)
        {
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;
            Grid.Children.Remove(_WebView.View);

            _WebView.Displaying = false;
            _WebView.Dispose();

            var args = new BoxCommentsClosedArgs()
            {
                ProjectChanged = _ProjectChanged
            };
            OnClosed(args);
        }

        /// <summary>
        /// Closed is raised once, with the arguments given in DataWindow_OnClosing
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // The window's own closing call passes plain EventArgs, which fails this test and is
            // dropped.
            if (e is BoxCommentsClosedArgs)
                base.OnClosed(e);
        }
    }
}
