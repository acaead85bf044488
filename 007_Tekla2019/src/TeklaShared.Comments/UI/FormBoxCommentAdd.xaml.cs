using Newtonsoft.Json.Linq;
using PluginCore.Comments.Events;
using PluginCore.RPC;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TeklaShared.Comments;

namespace TeklaShared.Comments.UI
{
    /// <summary>
    /// Interaction logic for FormBoxCommentAdd.xaml
    /// </summary>
    public partial class FormBoxCommentAdd : Window
    {
        private string _Base64url;
        private bool _ReloadOnClose = false;
        private readonly CommentsShared _BoxCommentShared;

        private BoxCommentWebView _WebView;
        private readonly string _Method;

        public FormBoxCommentAdd(string base64url, CommentsShared boxCommentShared)
        {
            _Base64url = base64url;
            _BoxCommentShared = boxCommentShared;
            _Method = CommentsShared.WebAdd_Method;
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
                    string errMsg = "An error occured in refresh for " + _Method;
                    _BoxCommentShared.HandleError(errMsg, true);
                    Close();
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
                    string errMsg = "An error occured in ready for '" + _Method + "', webViewState: " + Enum.GetName(typeof(BoxCommentWebView.WebViewState), state);
                    _BoxCommentShared.HandleError(errMsg, true);
                    Close();
                    break;
                case BoxCommentWebView.WebViewState.Ready:
                    var navData = new JObject();
                    navData["ProjectID"] = CommentsShared.ProjectID.Value;
                    _WebView.NavigateToComponent(_Method, navData);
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
                case "CloseWindow":
                    var refreshStatus = e.Arguments["refreshOnClose"].Value;
                    Handle_CloseWindow((bool)refreshStatus);
                    break;
                default:
                    string errMsg = "Unknown command: " + e.Command + " in method: " + _Method;
                    _BoxCommentShared.HandleError(errMsg, true);
                    break;
            }
        }

        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        private void Handle_CloseWindow(bool refreshOnClose)
        {
            _ReloadOnClose = refreshOnClose;
            Close();
        }

        private void Send_ReloadPage()
        {
            string navHandle = "reloadPage";
            var navData = new JObject();
            navData["Base64url"] = _Base64url;

            _WebView.SendCustomCommand(_Method, navHandle, navData);
        }

        /// <summary>
        /// Handles the form closing for FormBoxCommentAdd
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DataWindow_OnClosing(object sender, CancelEventArgs e)
        {
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;
            Grid.Children.Remove(_WebView.View);
            _WebView.Displaying = false;
            _WebView.Dispose();
            var arg = new BoxCommentsClosedArgs { ReloadRequired = _ReloadOnClose };
            OnClosed(arg);
        }
    }
}
