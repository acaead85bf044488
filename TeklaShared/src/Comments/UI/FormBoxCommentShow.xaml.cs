/*
 * Shows one comment in a WPF window by hosting the shared comment web view from CommentsShared.
 * The constructor places that view in the Grid, subscribes to its commands and calls Refresh,
 * which navigates to the show component at once if the view is Ready or waits for its state change
 * if it is still initializing. Page commands either reload the page or close the window with a
 * reload flag. On closing, the view is unhooked, removed and disposed, and Closed is raised with
 * BoxCommentsClosedArgs carrying that flag.
 */
using System;
using System.Windows;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using PluginCore.Comments.Events;
using Tekla.Structures;

namespace TeklaShared.Comments.UI
{
    public partial class FormBoxCommentShow
    {
        private int _CommentID;
        /// <summary>
        /// Set only by the RefreshOnClose command and passed on as ReloadRequired when the window
        /// closes.
        /// </summary>
        private bool _ReloadOnClose = false;

        private readonly CommentsShared _BoxCommentShared;

        private BoxCommentWebView _WebView;

        private readonly string _Method;

        public FormBoxCommentShow(int commentID, CommentsShared boxCommentShared)
        {
            _CommentID = commentID;
            _BoxCommentShared = boxCommentShared;
            _Method = CommentsShared.WebShow_Method;

            // The view is borrowed from the shared object, yet this window disposes it in
            // DataWindow_OnClosing.
            _WebView = _BoxCommentShared.BoxCommentWebGeneric;
            InitializeComponent();
            Grid.Children.Add(_WebView.View);
            _WebView.Displaying = true;
            _WebView.CommandReceived += WebView_OnCommandReceived;
            

            Refresh();
        }

        private void Refresh()
        {
            switch (_WebView.State)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Error:
                    {
                        var msg = $"An error occured in refresh for {_Method}";
                        _BoxCommentShared.HandleError(msg, true);
                        // Closed once shown: a window closed before it is shown cannot be shown
                        Dispatcher.BeginInvoke(new Action(Close));
                        return;
                    }
                case BoxCommentWebView.WebViewState.Ready:
                    // Navigates immediately, then subscribes so that later state changes are still
                    // handled.
                    WebView_OnStateChangeEvent(this, BoxCommentWebView.WebViewState.Ready);
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    break;
                case BoxCommentWebView.WebViewState.Initializing:
                    // Navigation waits until the view reports Ready through
                    // WebView_OnStateChangeEvent.
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    break;
            }
        }

        private void WebView_OnStateChangeEvent(object sender, BoxCommentWebView.WebViewState state)
        {
            switch (state)
            {
                // Any state other than Ready reaching this handler counts as a failure: it is
                // reported and the window closes.
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Initializing:
                case BoxCommentWebView.WebViewState.Error:
                    {
                        var msg = $"An error occured in ready for '{_Method}', webViewState: {Enum.GetName(typeof(BoxCommentWebView.WebViewState), state)}";
                        _BoxCommentShared.HandleError(msg, true);
                        Close();
                        return;
                    }
                case BoxCommentWebView.WebViewState.Ready:
                    // The component receives the project ID held in CommentsShared and the comment
                    // ID given to the constructor.
                    var args = new JObject
                    {
                        ["ProjectID"] = CommentsShared.ProjectID.Value,
                        ["CommentID"] = _CommentID
                    };
                    _WebView.NavigateToComponent(_Method, args);
                    break;
            }
        }

        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            switch (e.Command)
            {
                case "Init":
                    Handle_Init();
                    break;
                case "RefreshOnClose":
                    Handle_RefreshOnClose();
                    break;
                // Unknown commands are reported, but the window stays open.
                default:
                    {
                        var msg = $"Unknown command: {e.Command} in method: {_Method}";
                        _BoxCommentShared.HandleError(msg, true);
                        break;
                    }
            }
        }

        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        private void Handle_RefreshOnClose()
        {
            // The flag is set before Close because DataWindow_OnClosing reads it to build the
            // closed arguments.
            _ReloadOnClose = true;
            Close();
        }

        private void Send_ReloadPage()
        {
            _WebView.SendCustomCommand(_Method, "reloadPage");
        }

        public void DataWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // Handlers are removed before disposal, so this window no longer reacts to a view it
            // has given up.
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;
            Grid.Children.Remove(_WebView.View);
            _WebView.Displaying = false;
            _WebView.Dispose();

            var args = new BoxCommentsClosedArgs
            {
                ReloadRequired = _ReloadOnClose
            };

            // Called directly with the custom arguments; the framework's own later call with plain
            // EventArgs is filtered out by the override below.
            OnClosed(args);
        }

        /// <summary>
        /// Closed is raised once, with the arguments given in DataWindow_OnClosing
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Only the BoxCommentsClosedArgs call reaches base, so Closed handlers always receive
            // the ReloadRequired value.
            if (e is BoxCommentsClosedArgs)
                base.OnClosed(e);
        }
    }
}
