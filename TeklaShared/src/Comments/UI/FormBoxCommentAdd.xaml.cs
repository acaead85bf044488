/*
 * Shows the add-comment component inside the shared generic web view. Once the view is ready, the
 * window navigates it to the add component with the current project ID. The page's Init command is
 * answered with a reloadPage command carrying the base64 URL, and its CloseWindow command records
 * whether a reload is needed and then closes. On closing, the handlers are removed, the view is
 * detached and disposed, and Closed is raised with a BoxCommentsClosedArgs that carries the reload
 * flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Newtonsoft.Json.Linq;
using PluginCore.Comments.Events;

namespace TeklaShared.Comments.UI
{
    /// <summary>
    /// Interaction logic for FormBoxCommentAdd.xaml
    /// </summary>
    public partial class FormBoxCommentAdd : Window
    {
        private string _Base64url;
        private bool _ReloadOnClose;

        private readonly CommentsShared _BoxCommentShared;
        private BoxCommentWebView _WebView;
        private readonly string _Method;

        public FormBoxCommentAdd(string base64url, CommentsShared boxCommentShared)
        {
            _Base64url = base64url;
            _BoxCommentShared = boxCommentShared;
            _Method = CommentsShared.WebAdd_Method;
            // Reading this property can block for up to WebViewTimeout and may rebuild the shared
            // view.
            _WebView = _BoxCommentShared.BoxCommentWebGeneric;

            InitializeComponent();

            Grid.Children.Add(_WebView.View);

            _WebView.Displaying = true;
            _WebView.CommandReceived += WebView_OnCommandReceived;
            // Commands are subscribed above, so the handler is in place before any navigation
            // starts.
            Refresh();
        }

        private void Refresh()
        {
            switch (_WebView.State)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Error:
                    var msg = $"An error occured in refresh for {_Method}";
                    _BoxCommentShared.HandleError(msg, true);
                    // Closed once shown: a window closed before it is shown cannot be shown
                    Dispatcher.BeginInvoke(new Action(Close));
                    return;

                case BoxCommentWebView.WebViewState.Initializing:
                    // Navigation waits for the view's next state change.
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    return;

                case BoxCommentWebView.WebViewState.Ready:
                    // An already ready view gets the navigation at once; the subscription after it
                    // makes a later change to Error, Initializing or Undefined close the window.
                    WebView_OnStateChangeEvent(this, BoxCommentWebView.WebViewState.Ready);
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    return;

                default:
                    return;
            }
        }

        private void WebView_OnStateChangeEvent(object sender, BoxCommentWebView.WebViewState state)
        {
            switch (state)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Initializing:
                case BoxCommentWebView.WebViewState.Error:
                    var msg = $"An error occured in ready for '{_Method}', webViewState: {Enum.GetName(typeof(BoxCommentWebView.WebViewState), state)}";
                    _BoxCommentShared.HandleError(msg, true);
                    // Any state other than Ready reported by the view ends the window after the
                    // error is handled.
                    Close();
                    return;
                case BoxCommentWebView.WebViewState.Ready:
                {
                    // CommentsShared.ProjectID must be set here, since .Value throws on null.
                    var paramObj = new JObject
                    {
                        ["ProjectID"] = CommentsShared.ProjectID.Value
                    };
                    _WebView.NavigateToComponent(_Method, paramObj);

                    return;
                }
                default:
                    return;
            }
        }

        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            switch (e.Command)
            {
                case "Init":
                    Handle_Init();
                    return;
                case "CloseWindow":
                    // The argument must be present and boolean, or the cast throws.
                    Handle_CloseWindow((bool)e.Arguments["refreshOnClose"].Value);
                    return;

                default:
                {
                    var msg = $"Unknown command: {e.Command} in method: {_Method}";
                    _BoxCommentShared.HandleError(msg, true);
                    return;
                }
            }
        }

        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        private void Handle_CloseWindow(bool refreshOnClose)
        {
            // Stored for DataWindow_OnClosing, which passes it on in the closed arguments.
            _ReloadOnClose = refreshOnClose;
            Close();
        }

        private void Send_ReloadPage()
        {
            var command = "reloadPage";
            var message = new JObject
            {
                ["Base64url"] = _Base64url
            };
            _WebView.SendCustomCommand(_Method, command, message);
        }

        /// <summary>
        /// Handles the form closing for FormBoxCommentAdd
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DataWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // Handlers are removed before disposal so the shared view stops calling into this
            // closing window.
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;

            Grid.Children.Remove(_WebView.View);
            _WebView.Displaying = false;
            _WebView.Dispose();

            var evnt = new BoxCommentsClosedArgs()
            {
                ReloadRequired = _ReloadOnClose
            };
            // Raises Closed here with the custom arguments; the framework's own later call passes
            // a plain EventArgs and is filtered out by OnClosed.
            this.OnClosed(evnt);
        }

        /// <summary>
        /// Closed is raised once, with the arguments given in DataWindow_OnClosing
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (e is BoxCommentsClosedArgs)
                base.OnClosed(e);
        }
    }
}
