using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using PluginCore.Comments.Events;
using PluginCore.RPC;

namespace TeklaShared.Comments.UI
{
    public partial class FormBoxCommentProjectChooser
    {
        private bool _ProjectChanged = false;
        private int? _ProjectID;

        private readonly CommentsShared _BoxCommentShared;
        private BoxCommentWebView _WebView;

        private readonly string _Method;

        public FormBoxCommentProjectChooser(CommentsShared boxCommentShared, int? projectID)
        {
            _ProjectID         = projectID;
            _BoxCommentShared = boxCommentShared;
            _Method            = CommentsShared.WebProject_Method;
            _WebView           = _BoxCommentShared.BoxCommentWebGeneric;

            InitializeComponent();

            Grid.Children.Add(_WebView.View);
            _WebView.Displaying = true;
            _WebView.CommandReceived += WebView_OnCommandReceived;

            Refresh();
        }

        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            switch (e.Command)
            {
                case "Init":                Handle_Init();           break;
                case "CloseWindow":         Handle_CloseWindow();    break;
                case "ProjectSelected":     Handle_ProjectSelected((int)e.Arguments["projectID"].Value);      break;
                default:
                    string errorMessage = "Unknown command: " + e.Command + " in method: " + _Method;
                    _BoxCommentShared.HandleError(errorMessage);
                    break;
            }
        }

        private void Handle_ProjectSelected(int projectID)
        {
            CommentsShared.ProjectID = projectID;
            
            BoxService boxService = _BoxCommentShared.GetBoxService();
            BoxCommentProjectSetting projectSetting = ((BoxCADServiceClient) boxService).GetBoxCommentProject(projectID);

            _BoxCommentShared.Settings      = projectSetting;
            _ProjectChanged                 = projectID != _ProjectID;
            Visibility                      = Visibility.Hidden;

            Close();
        }

        private void Handle_CloseWindow()
        {
            _ProjectChanged = false;
            Close();
        }

        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        #region WebView

        #region Send
        private void Send_ReloadPage()
        {
            string command = "reloadPage";

            _WebView.SendCustomCommand(_Method, command);
        }
        #endregion

        #region Methods
        private void Refresh()
        {
            switch (_WebView.State)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Error:
                    string refreshText = "An error occured in refresh for " + _Method;
                    _BoxCommentShared.HandleError(refreshText);

                    this.Close();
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
                    string error = "An error occured in ready for '" + _Method + "', webViewState: " +
                                   Enum.GetName(typeof(BoxCommentWebView.WebViewState), state);
                    _BoxCommentShared.HandleError(error);

                    this.Close();
                    break;

                case BoxCommentWebView.WebViewState.Ready:
                    JObject projectData = new JObject();
                    _WebView.NavigateToComponent(_Method, projectData);
                    break;
            }
        }
        #endregion
        #endregion

        #region Events
        public void DataWindow_OnClosing(object sender, CancelEventArgs e)
        {
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;

            Grid.Children.Remove(_WebView.View);
            _WebView.Displaying = false;
            _WebView.Dispose();

            BoxCommentsClosedArgs closedArgs = new BoxCommentsClosedArgs()
            {
                ProjectChanged = _ProjectChanged
            };

            OnClosed(closedArgs);
        }
        #endregion
    }
}
