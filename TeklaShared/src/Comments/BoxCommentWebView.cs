/*
 * Hosts a WebView that loads a comments web page, tracks when the page is ready, and passes
 * commands in both directions. The constructor builds the control and registers its handlers. Once
 * the control is loaded, it records the control's process id with the shared object and navigates
 * to the URL. Ready needs both a successful first navigation and a "NavigationInit" message from
 * the page. Until then Mre stays reset, so callers sending commands block up to a timeout.
 * Outgoing commands are evaluated as window.method.command(json), and incoming ScriptNotify JSON
 * is either handled here or raised as CommandReceived.
 */
using System;
using System.Threading;
using PluginCore.Logging;
using Microsoft.Toolkit.Wpf.UI.Controls;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeklaShared.Comments
{
    public class BoxCommentWebView
    {
        /// <summary>
        /// Parsed with new Uri only in WebView_OnLoaded, so a malformed value throws there rather
        /// than in the constructor.
        /// </summary>
        private readonly string _Url;
        private WebView _WebView;
        /// <summary>
        /// Set by the first DOMContentLoaded and never cleared; after that, every navigation start
        /// re-sets the plugin globals on the current document.
        /// </summary>
        private bool _DomContentLoaded = false;
        /// <summary>
        /// Set by a successful first navigation; SendReadyIfNeeded also needs
        /// _NavigationSetupCompleted, and the two can arrive in either order.
        /// </summary>
        private bool _InitCompleted = false;
        private bool _NavigationSetupCompleted = false;
        private readonly CommentsShared _BoxCommentShared;
        internal WebView View => _WebView;
        internal event EventHandler<WebViewState> StateChangeEvent;
        internal event EventHandler<CommandHandle> CommandReceived;
        internal uint? ProcessID = null;
        /// <summary>
        /// Gate for outgoing commands, signaled only once State becomes Ready or Error; WaitOne
        /// then returns at once for every caller.
        /// </summary>
        internal ManualResetEvent Mre = new ManualResetEvent(true);
        /// <summary>
        /// Combined with showUserError and passed as the second argument to HandleError for
        /// failures raised here.
        /// </summary>
        internal bool Displaying = false;
        internal enum WebViewState { Undefined, Initializing, Ready, Error }
        internal WebViewState State = WebViewState.Undefined;

        public BoxCommentWebView(string url, WebViewControlProcess process, CommentsShared boxCommentShared)
        {
            Logger.Instance.Log("BoxCommentWebView: Init");
            _BoxCommentShared = boxCommentShared;
            Logger.Instance.Log("BoxCommentWebView: Mre reset");
            // Reset before any setup so that commands issued from other threads during
            // construction wait for Ready or Error.
            Mre.Reset();
            _Url = url;
            InitializeComponent();
            CreateWebView(process);
            InitializeWebView();
            HookUpOnWebView();
            Logger.Instance.Log("BoxCommentWebView: Done");
        }
        private void InitializeComponent()
        {
            Logger.Instance.Log("InitializeComponent: Start");
            _InitCompleted = false;
            _NavigationSetupCompleted = false;
            State = WebViewState.Initializing;
            Logger.Instance.Log("InitializeComponent: Invoking");
            StateChangeEvent?.Invoke(this, State);
            Logger.Instance.Log("InitializeComponent: Done");
        }
        private void CreateWebView(WebViewControlProcess process)
        {
            Logger.Instance.Log("CreateWebView: Starting");
            _WebView = new WebView(process);
            Logger.Instance.Log("CreateWebView: Done");
        }
        private void InitializeWebView()
        {
            Logger.Instance.Log("InitializeWebView: Begin");
            // The settings and scripts between BeginInit and EndInit are applied together; the
            // initialize scripts run in each page before the page's own scripts.
            _WebView.BeginInit();
            _WebView.IsIndexedDBEnabled = false;
            _WebView.IsJavaScriptEnabled = true;
            // Lets the page post strings through window.external.notify, which arrive in
            // WebView_OnScriptNotify.
            _WebView.IsScriptNotifyAllowed = true;
            Logger.Instance.Log("InitializeWebView: Add scripts");
            _WebView.AddInitializeScript("eval(window['plugin'] = true)");
            _WebView.AddInitializeScript("eval(window['pluginVersion'] = " + Configurations.PluginVersion + " )");
            Logger.Instance.Log("InitializeWebView: End");
            _WebView.EndInit();
            Logger.Instance.Log("InitializeWebView: Done");
        }

        private void HookUpOnWebView()
        { 
            Logger.Instance.Log("HookUpOnWebView: Start");
            _WebView.Loaded += WebView_OnLoaded;
            _WebView.ScriptNotify += WebView_OnScriptNotify;
            _WebView.DOMContentLoaded += WebView_OnDOMContentLoaded;
            _WebView.NavigationStarting += WebView_OnNavigationStarting;
            Logger.Instance.Log("HookUpOnWebView: Done");
        }
        /// <summary>
        /// Only checks once the view is Ready: if a later document lacks window.plugin, the
        /// injected globals are missing there and the view goes to Error.
        /// </summary>
        private async void WebView_OnDOMContentLoaded(object sender, WebViewControlDOMContentLoadedEventArgs args)
        {
            Logger.Instance.Log("WebView_OnDOMContentLoaded: Starting " + State);
            _DomContentLoaded = true;
            if (State == WebViewState.Ready)
            {
                var isPluginBitSet = await _WebView.InvokeScriptAsync("eval", new[] { "window.plugin ? 'true' : 'false';" });
                Logger.Instance.Log("WebView_OnDOMContentLoaded: Loaded " + isPluginBitSet);
                if (isPluginBitSet == "false")
                {
                    SetError();
                }
            }
        }
        /// <summary>
        /// Removes itself so a later Loaded event does not register the process again or start a
        /// second navigation; NavigationCompleted is attached only here, for the navigation started
        /// below.
        /// </summary>
        private void WebView_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Logger.Instance.Log("WebView_OnLoaded: Create emitters");
            _WebView.Loaded -= WebView_OnLoaded;
            _WebView.NavigationCompleted += WebView_OnNavigationCompleted;
            ProcessID = _WebView.Process.ProcessId;
            Logger.Instance.Log("WebView_OnLoaded: Add process");
            // The cast relies on ProcessID having just been assigned from the control's process.
            _BoxCommentShared.AddProcessID((uint)ProcessID);
            Logger.Instance.Log("WebView_OnLoaded: Bring into view");
            _WebView.BringIntoView();
            var uri = new Uri(_Url);
            Logger.Instance.Log("WebView_OnLoaded: Navigating");
            _WebView.Navigate(uri);
            Logger.Instance.Log("WebView_OnLoaded: Done");
        }
        /// <summary>
        /// Once a document has loaded, re-sets window.plugin and window.pluginVersion on the
        /// current document each time a navigation starts.
        /// </summary>
        private async void WebView_OnNavigationStarting(object sender, WebViewControlNavigationStartingEventArgs args)
        {
            Logger.Instance.Log("WebView_OnNavigationStarting: Starting " + _DomContentLoaded);
            if (_DomContentLoaded)
            {
                await _WebView.InvokeScriptAsync("eval", new[] { "window.plugin = true;" });
                await _WebView.InvokeScriptAsync("eval", new[] { "window.pluginVersion = \"" + Configurations.PluginVersion + "\";" });
            }
            Logger.Instance.Log("WebView_OnNavigationStarting: Done");
        }
        /// <summary>
        /// Removes itself, so only the first navigation decides initial success; later navigations
        /// never change State through this handler.
        /// </summary>
        private void WebView_OnNavigationCompleted(object sender, WebViewControlNavigationCompletedEventArgs e)
        {
            Logger.Instance.Log("WebView_OnNavigationCompleted: Starting");
            _WebView.NavigationCompleted -= WebView_OnNavigationCompleted;
            if (e.IsSuccess)
            {
                Logger.Instance.Log("WebView_OnNavigationCompleted: Send ready");
                _InitCompleted = true;
                SendReadyIfNeeded();
            }
            else
            {
                Logger.Instance.Log("WebView_OnNavigationCompleted: Error");
                _InitCompleted = false;
                SetError();
                var msg = "Initial navigation failed with error: '" + e.WebErrorStatus +
                          "', when navigation to: " + e.Uri.AbsoluteUri;
                _BoxCommentShared.HandleError(msg, Displaying);
            }
        }
        /// <summary>
        /// Trace: navigation succeeds, so _InitCompleted is true but _NavigationSetupCompleted is
        /// false and nothing happens; when the page later sends NavigationInit, both are true,
        /// State becomes Ready, Mre is set and listeners are told.
        /// </summary>
        private void SendReadyIfNeeded()
        {
            Logger.Instance.Log("SendReadyIfNeeded: sendReady" + _InitCompleted + ", " + _NavigationSetupCompleted);
            if (_InitCompleted && _NavigationSetupCompleted)
            {
                Logger.Instance.Log("SendReadyIfNeeded: Invoking");
                State = WebViewState.Ready;
                Mre.Set();
                StateChangeEvent?.Invoke(this, State);
                Logger.Instance.Log("SendReadyIfNeeded: Invoked");
            }
        }
        /// <summary>
        /// Also reached from page messages and send failures; setting Mre releases callers waiting
        /// in NavigateToComponent or SendCustomCommand.
        /// </summary>
        public void SetError()
        {
            Logger.Instance.Log("SetError: Start");
            _BoxCommentShared.HandleError("The webview state has changed to error", false);
            State = WebViewState.Error;
            Mre.Set();
            StateChangeEvent?.Invoke(this, State);
            Logger.Instance.Log("SetError: Done");
        }
        public void NavigateToComponent(string component, JObject args)
        {
            NavigateToComponent(component, args, true);
        }

        /// <summary>
        /// Blocks the calling thread for up to WebViewTimeout. Mre is set by Error as well as
        /// Ready, so after an error WaitOne succeeds immediately and the command is still sent. On
        /// timeout, State becomes Error and the serialized cmd goes into the message.
        /// </summary>
        private void NavigateToComponent(string component, JObject args, bool showUserError)
        {
            var cmd = new JObject
            {
                ["Component"] = component,
                ["args"] = args
            };
            if (Mre.WaitOne(CommentsShared.WebViewTimeout))
                SendCommand(CommentsShared.WebNavigate_Method, "navigate", cmd, showUserError);
            else
            {
                SetError();
                var msg = "Timeout: Couldnt navigate with args: " + JsonConvert.SerializeObject(cmd);
                _BoxCommentShared.HandleError(msg, Displaying && showUserError);
            }
        }
        
        /// <summary>
        /// Same wait as NavigateToComponent; arguments are serialized here only to build the
        /// timeout message.
        /// </summary>
        public void SendCustomCommand(string method, string command, JObject arguments = null)
        {
            var args = "";
            if (Mre.WaitOne(CommentsShared.WebViewTimeout))
                SendCommand(method, command, arguments);
            else
            {
                SetError();
                if (arguments != null) args = JsonConvert.SerializeObject(arguments);
                var msg = "Timeout: Couldnt send the command: " + command +
                          " To the method: " + method + " with args: " + args;
                _BoxCommentShared.HandleError(msg, Displaying);
            }
        }
        
        /// <summary>
        /// Example: method "m", command "navigate" and args {"Component":"c","args":{}} evaluate
        /// window.m.navigate({"Component":"c","args":{}}); null arguments give window.m.navigate().
        /// Being async void, it returns to the caller before the script completes, and failures are
        /// handled only in the catch below.
        /// </summary>
        private async void SendCommand(string method, string command, JObject arguments = null, bool showUserError = true)
        {
            Logger.Instance.Log("SendCommand: Sending command window." + method + "." + command);
            var args = "";
            if (arguments != null) args = JsonConvert.SerializeObject(arguments);
            try
            {
                // Login arguments carry the Auth value, so that log line leaves them out.
                if (command == "login")
                {
                    Logger.Instance.Log("SendCommand: Sending command window." + method + "." + command + "(args)");
                }
                else
                {
                    Logger.Instance.Log("SendCommand: Sending command window." + method + "." + command + "(" + args + ")");
                }
                await _WebView.InvokeScriptAsync("eval", new[] { "window." + method + "." + command + "(" + args + ")" });
            }
            catch (Exception e)
            {
                Logger.Instance.Log("SendCommand: Sending command error", e);
                SetError();
                var msg = "Invoke script failed, method: " + method +
                          ", command: " + command + ", args: " + args;
                _BoxCommentShared.HandleError(msg, showUserError && Displaying, "", e);
            }
        }
        /// <summary>
        /// Expects e.Value to be JSON with a "command" field. The six lifecycle commands are
        /// handled here and return; any other, e.g. {"command":"Save","args":{...}}, is raised
        /// through CommandReceived with its "args" value.
        /// </summary>
        private void WebView_OnScriptNotify(object sender, WebViewControlScriptNotifyEventArgs e)
        {
            Logger.Instance.Log("WebView_OnScriptNotify: Start");
            dynamic json = JsonConvert.DeserializeObject(e.Value);
            var command = json["command"];
            Logger.Instance.Log("WebView_OnScriptNotify: Got " + command.Value);
            
            switch (command.Value)
            {
                case "NavigationInit":
                    Handle_NavigationInit();
                    return;
                case "Authentication":
                    Handle_Authentication();
                    return;
                case "InitFailed":
                    Handle_InitFailed();
                    return;
                case "LoginNavigate":
                    Handle_LoginNavigate();
                    return;
                case "AuthorizationFailed":
                    Handle_AuthorizationFailed();
                    return;
                case "InitializationFailed":
                    Handle_InitializationFailed();
                    return;
            }

            var args = json["args"];
            Handle_CustomCommand(command.Value, args);
        }

        private void Handle_NavigationInit()
        {
            _NavigationSetupCompleted = true;
            SendReadyIfNeeded();
        }
        private void Handle_InitFailed()
        {
            SetError();
        }
        
        /// <summary>
        /// Answers the page's request by calling login on the auth method with {"Auth": value from
        /// the shared object}.
        /// </summary>
        private void Handle_Authentication()
        {
            var cmd = new JObject
            {
                ["Auth"] = _BoxCommentShared.Auth
            };
            SendCommand(CommentsShared.WebAuth_Method, "login", cmd);
        }
        
        private void Handle_LoginNavigate()
        {
            SetError();
        }
        
        private void Handle_InitializationFailed()
        {
            SetError();
            // ProjectID is static, so clearing it affects every instance that reads it.
            CommentsShared.ProjectID = null;
        }
        
        private void Handle_AuthorizationFailed()
        {
            SetError();
            CommentsShared.ProjectID = null;
        }
        
        private void Handle_CustomCommand(string command, object args)
        {
            var commandHandle = new CommandHandle
            {
                Command = command,
                Arguments = args
            };
            CommandReceived?.Invoke(this, commandHandle);
        }

        /// <summary>
        /// Only when Ready, sends the page to the loader component with user-facing errors off; it
        /// neither detaches handlers nor closes the control, which is left to Close.
        /// </summary>
        public void Dispose()
        {
            if (State == WebViewState.Ready)
            {
                NavigateToComponent(CommentsShared.WebLoader_Method, new JObject(), false);
            }
        }
        
        /// <summary>
        /// Detaches all five handlers before closing so the control raises no further callbacks
        /// into this object.
        /// </summary>
        public void Close()
        {
            if (_WebView != null)
            {
                _WebView.ScriptNotify -= WebView_OnScriptNotify;
                _WebView.Loaded -= WebView_OnLoaded;
                _WebView.NavigationCompleted -= WebView_OnNavigationCompleted;
                _WebView.NavigationStarting -= WebView_OnNavigationStarting;
                _WebView.DOMContentLoaded -= WebView_OnDOMContentLoaded;
                _WebView.Close();
            }
        }
    }

    /// <summary>
    /// Payload for CommandReceived; Arguments holds the "args" token from the page message,
    /// accessed as dynamic.
    /// </summary>
    public class CommandHandle
    {
        public string Command;
        public dynamic Arguments;
    }
}
