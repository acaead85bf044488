/*
 * Holds the comment feature's shared state in static fields, so every instance sees the same
 * credentials, project settings, endpoints, web view process and the two cached comment web views.
 * The web view getters wait for a view to signal. They rebuild a missing or failed view on the
 * default loader URL and then hand it out, while CloseWebViews tears all of them down. Web view
 * process IDs are kept in a JSON file in the temp folder, keyed by web view PID with the plugin's
 * own PID as value, which the terminate methods read back to end or drop listed web views. Errors
 * are logged, optionally shown to the user, and reported to the box service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginCore;
using PluginCore.Logging;
using PluginCore.RPC;
using TeklaShared.Comments.UI;
using ContentPresenter = System.Windows.Controls.ContentPresenter;

namespace TeklaShared.Comments
{
    public class CommentsShared
    {
        /// <summary>
        /// Static, so a value set through any instance is seen by all instances; the same holds for
        /// _Auth below.
        /// </summary>
        private static CommentsExternals _ExternalFunctions;

        public CommentsExternals Functions
        {
            get => _ExternalFunctions;
            set => _ExternalFunctions = value;
        }

        private static string _Auth;
        /// <summary>
        /// Passed as the credential to every service client built by GetCADClient and
        /// GetBoxService.
        /// </summary>
        public string Auth
        {
            get => _Auth;
            set => _Auth = value;
        }

        /// <summary>
        /// Write-only: copies the four project values into the static fields below, which
        /// HandleError, GetBoxService and the add form read; ClearSettings nulls them again.
        /// </summary>
        public BoxCommentProjectSetting Settings
        {
            set
            {
                ProjectID = value.ProjectID;
                SiteRightsID = value.SiteRightID;
                SiteID = value.SiteID;
                ProjectName = value.ProjectName;
            }
        }

        public static int? ProjectID;
        public static string ProjectName;
        public static int? SiteRightsID;
        public static int? SiteID;

        /// <summary>
        /// Set by the constructor, so each new instance overwrites the endpoints for all instances.
        /// </summary>
        private static string _AngularClient;
        private static string _AngularPath;
        private static string _BIMServiceEndpoint;
        private static string _UserServiceEndpoint;
        private static string _BoxServiceEndpoint;

        // Process
        private static WebViewControlProcess _CachedProcess = null;
        /// <summary>
        /// Created lazily on first read and then reused for every web view built by the getters
        /// below; CloseWebViews terminates it and resets the cache so the next read makes a new
        /// one.
        /// </summary>
        public WebViewControlProcess Process
        {
            get
            {
                if (_CachedProcess == null)
                {
                    Logger.Instance.Log("CommentShared-process: Creating");
                    _CachedProcess = new WebViewControlProcess();
                }

                Logger.Instance.Log("CommentShared-process: Returning");
                return _CachedProcess;
            }
        }

        // Web
        private static BoxCommentWebView _BoxCommentWebGeneric;
        private static BoxCommentWebView _BoxCommentWebAll;

        /// <summary>
        /// Its Id is the value stored against every web view PID in the process log file, and it is
        /// compared whenever entries are matched.
        /// </summary>
        internal static readonly Process PluginProcess = System.Diagnostics.Process.GetCurrentProcess();
        /// <summary>
        /// Milliseconds the web view getters wait on a view's Mre before treating the view as
        /// stuck.
        /// </summary>
        internal static int WebViewTimeout = 10000;
        /// <summary>
        /// Component and command names; WebLoader_Method forms the default URL and WebAdd_Method is
        /// used by the add form.
        /// </summary>
        internal static string WebAll_Method = "boxComments";
        internal static string WebShow_Method = "boxCommentShow";
        internal static string WebAdd_Method = "boxCommentAdd";
        internal static string WebProject_Method = "boxCommentProjectChooser";
        internal static string WebLoader_Method = "boxCommentLoader";
        internal static string WebNavigate_Method = "boxCommentNavigate";
        internal static string WebAuth_Method = "embeddedAuthentication";

        public CommentsShared(Endpoints endPoints, CommentsExternals functions)
        {
            // Endpoints
            _BIMServiceEndpoint = endPoints.BIMServiceEndpoint;
            _AngularClient = endPoints.FieldAngularClient;
            _UserServiceEndpoint = endPoints.UserServiceEndpoint;
            _BoxServiceEndpoint = endPoints.BoxServiceEndpoint;

            // Fixed module path joined into every default URL.
            _AngularPath = "external-revit";

            // Functions
            Functions = functions;
        }

        /// <summary>
        /// Returns the Angular client with the path to the Angular module
        /// </summary>
        internal string GetDefaultUrl()
        {
            // Plain concatenation with no separator after the client, so _AngularClient has to end
            // in a slash; the result always ends in external-revit/boxCommentLoader/.
            return _AngularClient + _AngularPath + "/" + WebLoader_Method + "/";
        }

        /// <summary>
        /// Clear the current project settings.
        /// </summary>
        public static void ClearSettings()
        {
            ProjectID = null;
            SiteRightsID = null;
            SiteID = null;
            ProjectName = null;
        }

        /// <summary>
        /// Handles error.
        /// </summary>
        /// <param name="customMessage">Message that shows for programmers</param>
        /// <param name="showUserError">Show the user a error message</param>
        /// <param name="aditionalUserMsg">Message for the user</param>
        /// <param name="e">The error</param>
        internal void HandleError(string customMessage, bool showUserError, string aditionalUserMsg = "", Exception e = null, bool isCritical = true)
        {
            // Logged first, so the message is kept even if the message box or the report below
            // throws.
            Logger.Instance.Log("ERROR: " + customMessage + ", " + aditionalUserMsg);

            string userMessage = "";
            if (showUserError)
            {
                // An empty extra message falls back to a generic text, and the reload hint is
                // appended in both cases.
                userMessage = (string.IsNullOrEmpty(aditionalUserMsg) ? "An error occured." : aditionalUserMsg) + "\nPlease reload the Calbedex Add-in and try again.";
                // Blocks until the user dismisses the box, so the report below is sent only
                // afterwards.
                System.Windows.Forms.MessageBox.Show(userMessage);
            }

            BoxCADErrorLogEntry errorMessage = new BoxCADErrorLogEntry();
            errorMessage.ProjectID = ProjectID;
            errorMessage.SiteRightsID = SiteRightsID;
            errorMessage.CustomMessage = customMessage;
            errorMessage.UserMessage = userMessage;
            errorMessage.Plugin = "Tekla";
            errorMessage.PluginVersion = Configurations.PluginVersion;
            if (e != null)
            {
                errorMessage.ExceptionMessage = e.Message;
                errorMessage.ExceptionType = e.GetType().ToString();
                errorMessage.StackTrace = e.StackTrace;
            }
            else
            {
                // Without an exception, the programmer message stands in as the exception text.
                errorMessage.ExceptionMessage = customMessage;
            }
            // Covers both no exception and an exception that was never thrown, whose StackTrace is
            // null; the trace is then taken here, at the HandleError call, with file and line info
            // where available.
            if (errorMessage.StackTrace == null)
            {
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(true);
                errorMessage.StackTrace = stackTrace.ToString();
            }
            errorMessage.IsCritical = isCritical;

            // A new service is built per call; with no project set it gets project 0.
            GetBoxService().BoxCADErrorReport(errorMessage);
        }

        // Service access
        public PluginService GetCADClient()
        {
            // A new client per call, carrying the current Auth and the BIM endpoint.
            return new PluginService(Auth, CADServiceCommandsCADProgramEnum.Tekla, _BIMServiceEndpoint);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BoxService"/> class.
        /// </summary>
        public BoxService GetBoxService()
        {
            // An unset project becomes 0, so callers still get a service before a project is
            // chosen.
            if (!ProjectID.HasValue)
                return new BoxService(Auth, 0, _BoxServiceEndpoint, BoxCADServiceCADProgramEnum.Tekla);

            return new BoxService(Auth, ProjectID.Value, _BoxServiceEndpoint, BoxCADServiceCADProgramEnum.Tekla);
        }

        /// <summary>
        /// Gets the generic webview of the comment.
        /// </summary>
        internal BoxCommentWebView BoxCommentWebGeneric
        {
            get
            {
                Logger.Instance.Log("CommentShared-Generic: Get");
                // Null when there is no view yet or it has no Mre, true when the view signalled
                // within WebViewTimeout, and false when the wait timed out.
                var waitReceived = _BoxCommentWebGeneric?.Mre?.WaitOne(WebViewTimeout);
                if (waitReceived == null || waitReceived == true)
                {
                    Logger.Instance.Log("CommentShared-Generic: Waiting");
                    // A missing or failed view is closed and replaced by a fresh one on the
                    // default loader URL that shares the cached Process; a healthy view is
                    // returned as is.
                    if (_BoxCommentWebGeneric == null || _BoxCommentWebGeneric?.State == BoxCommentWebView.WebViewState.Error)
                    {
                        Logger.Instance.Log("CommentShared-Generic: Closing");
                        _BoxCommentWebGeneric?.Close();
                        Logger.Instance.Log("CommentShared-Generic: Creating");
                        _BoxCommentWebGeneric = new BoxCommentWebView(GetDefaultUrl(), Process, this);
                    }
                    Logger.Instance.Log("CommentShared-Generic: Returning");
                    return _BoxCommentWebGeneric;
                }
                else
                {
                    // On timeout the view is marked as failed and the property is read again,
                    // which waits on the view once more before deciding whether to rebuild it.
                    Logger.Instance.Log("CommentShared-Generic: Set error");
                    _BoxCommentWebGeneric.SetError();
                    return BoxCommentWebGeneric;
                }
            }
        }

        /// <summary>
        /// Gets the all comment webview.
        /// </summary>
        internal BoxCommentWebView BoxCommentWebAll
        {
            get
            {
                Logger.Instance.Log("CommentShared-WebAll: Get");
                // Same wait, rebuild and retry rules as BoxCommentWebGeneric, applied to its own
                // cached view.
                var waitReceived = _BoxCommentWebAll?.Mre?.WaitOne(WebViewTimeout);
                if (waitReceived == null || waitReceived == true)
                {
                    Logger.Instance.Log("CommentShared-WebAll: waiting");
                    if (_BoxCommentWebAll == null || _BoxCommentWebAll?.State == BoxCommentWebView.WebViewState.Error)
                    {
                        Logger.Instance.Log("CommentShared-WebAll: Closing");
                        _BoxCommentWebAll?.Close();
                        Logger.Instance.Log("CommentShared-WebAll: Creating");
                        _BoxCommentWebAll = new BoxCommentWebView(GetDefaultUrl(), Process, this);
                    }

                    Logger.Instance.Log("CommentShared-WebAll: Returning");
                    return _BoxCommentWebAll;
                }
                else
                {
                    Logger.Instance.Log("CommentShared-WebAll: Set error");
                    _BoxCommentWebAll.SetError();
                    return BoxCommentWebAll;
                }
            }
        }

        /// <summary>
        /// Drops each view's log entry first, each step guarded so one failure does not stop the
        /// rest. It then closes both views, terminates the shared process and nulls the caches so
        /// the getters build new ones.
        /// </summary>
        internal static void CloseWebViews()
        {
            try { TerminateSingleWebViewProcess(_BoxCommentWebGeneric?.ProcessID); } catch (Exception) { }
            try { TerminateSingleWebViewProcess(_BoxCommentWebAll?.ProcessID); } catch (Exception) { }
            _BoxCommentWebGeneric?.Close();
            _BoxCommentWebAll?.Close();
            try { _CachedProcess?.Terminate(); } catch (Exception) { }
            _CachedProcess = null;

            _BoxCommentWebAll = null;
            _BoxCommentWebGeneric = null;
        }

        /// <summary>
        /// The log maps web view PID to plugin PID. A pair already present is left alone, while a
        /// PID listed under another plugin PID is overwritten, since JSON keys are unique. Example:
        /// with {"1200": 500} and this process 500, adding 1200 rewrites the same content; from
        /// process 600 the file becomes {"1200": 600}.
        /// </summary>
        internal void AddProcessID(uint webViewPID)
        {
            string appLocation = Path.GetTempPath() + "calbedexCommentsProcess.log";
            JObject jprocessList = new JObject();
            // A missing file starts an empty list; contents that are not a JSON object make Parse
            // throw out of the method.
            if (File.Exists(appLocation))
            {
                var existingProcessBytes = File.ReadAllBytes(appLocation);

                jprocessList = JObject.Parse(System.Text.Encoding.UTF8.GetString(existingProcessBytes));
            }

            bool notYetListed = true;
            foreach (KeyValuePair<string, JToken> existingProcess in jprocessList)
            {
                // Stays true only while no entry matches both the PID and this plugin's process.
                notYetListed = notYetListed && !(uint.Parse(existingProcess.Key) == webViewPID && int.Parse(existingProcess.Value.ToString()) == PluginProcess.Id);
            }

            if (notYetListed)
                jprocessList[webViewPID.ToString()] = PluginProcess.Id;

            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jprocessList));
            // The whole file is rewritten on each call.
            File.WriteAllBytes(appLocation, bytes);
        }

        /// <summary>
        /// Removes from the log only the entry that pairs this PID with this plugin process; no
        /// process is stopped here, and a null PID leaves the file untouched.
        /// </summary>
        internal static void TerminateSingleWebViewProcess(uint? webViewPID)
        {
            if (!webViewPID.HasValue) return;

            string appLocation = Path.GetTempPath() + "calbedexCommentsProcess.log";
            JObject jprocessList = new JObject();
            if (File.Exists(appLocation))
            {
                var existingProcessBytes = File.ReadAllBytes(appLocation);

                jprocessList = JObject.Parse(System.Text.Encoding.UTF8.GetString(existingProcessBytes));
            }

            JObject newProcessList = new JObject();
            foreach (KeyValuePair<string, JToken> existingProcess in jprocessList)
            {
                // Entries logged by other plugin processes are kept even when their key matches.
                if (uint.Parse(existingProcess.Key) != webViewPID ||
                    int.Parse(existingProcess.Value.ToString()) != PluginProcess.Id)
                {
                    newProcessList[existingProcess.Key] = existingProcess.Value;
                }
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(newProcessList));
            File.WriteAllBytes(appLocation, bytes);
        }

        /// <summary>
        /// Walks every logged entry regardless of which plugin logged it. A running process whose
        /// name contains wwahost or msedgewebview2 is killed and dropped, and any other running
        /// process stays listed. An entry whose process no longer exists is dropped through the
        /// empty catches.
        /// </summary>
        internal static void TerminateAllWebViewProcesses()
        {
            string appLocation = Path.GetTempPath() + "calbedexCommentsProcess.log";
            if (!File.Exists(appLocation))
                return;
            var existingProcessBytes = File.ReadAllBytes(appLocation);

            var processList = JObject.Parse(System.Text.Encoding.UTF8.GetString(existingProcessBytes));

            JObject remainingProcessList = new JObject();
            foreach (KeyValuePair<string, JToken> existingProcess in processList)
            {
                var existingProcessID = Convert.ToInt32(uint.Parse(existingProcess.Key));
                Process process = null;

                try
                {
                    process = System.Diagnostics.Process.GetProcessById(existingProcessID);
                    if ((process != null && process.ProcessName.ToLower().Contains("wwahost")) || process.ProcessName.ToLower().Contains("msedgewebview2"))
                    {
                        process.Kill();
                        continue;
                    }
                    else
                    {
                        Logger.Instance.Log("Not a net process");
                        remainingProcessList[existingProcess.Key] = existingProcess.Value;
                    }
                }
                catch (ArgumentException) { /* Process already terminated */ }
                catch (InvalidOperationException) { /* Process exited meanwhile */ }
                finally { process?.Dispose(); }
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(remainingProcessList));
            File.WriteAllBytes(appLocation, bytes);
        }

        /// <summary>
        /// Keeps the logged web views whose Tekla still runs and the processes that are no web view, and terminates the other web views.
        /// </summary>
        internal static void TerminateAllWildWebViewProcesses()
        {
            Logger.Instance.Log("Process termination: Exists");
            string appLocation = Path.GetTempPath() + "calbedexCommentsProcess.log";
            if (!File.Exists(appLocation))
                return;

            Logger.Instance.Log("Process termination: Read");
            var existingProcessBytes = File.ReadAllBytes(appLocation);

            var processList = JObject.Parse(System.Text.Encoding.UTF8.GetString(existingProcessBytes));

            JObject remainingProcessList = new JObject();
            foreach (KeyValuePair<string, JToken> existingProcess in processList)
            {
                // The key is the web view PID and the value is the plugin PID that logged it.
                var existingWebProcessID = Convert.ToInt32(uint.Parse(existingProcess.Key));
                var existingCADProcessID = int.Parse(existingProcess.Value.ToString());
                Process netProcess = null;
                Process cadProcess = null;

                try
                {
                    Logger.Instance.Log("Process termination: Check process 1");
                    // An entry whose plugin process is still alive and named like the CAD program
                    // is kept untouched; the finally still disposes the handle after continue.
                    cadProcess = System.Diagnostics.Process.GetProcessById(existingCADProcessID);
                    if (cadProcess != null && cadProcess.ProcessName.ToLower().Contains("tekla"))
                    {
                        remainingProcessList[existingProcess.Key] = existingProcess.Value;
                        continue;
                    }
                }
                catch (ArgumentException) { /* Process already terminated */ }
                catch (InvalidOperationException) { /* Process exited meanwhile */ }
                finally { cadProcess?.Dispose(); }
                
                try
                {
                    Logger.Instance.Log("Process termination: Check process 2");
                    netProcess = System.Diagnostics.Process.GetProcessById(existingWebProcessID);
                    // A live process whose name lacks wwahost is kept in the list and not killed.
                    if (netProcess != null && !netProcess.ProcessName.ToLower().Contains("wwahost"))
                    {
                        remainingProcessList[existingProcess.Key] = existingProcess.Value;
                        netProcess.Dispose();
                        continue;
                    }
                }
                catch (ArgumentException) { /* Process already terminated */ }
                catch (InvalidOperationException) { /* Process exited meanwhile */ }

                // Reached for a wwahost process, or with netProcess null when the lookup threw, in
                // which case Kill fails inside the catch; either way, every entry that reaches
                // here is dropped from the list.
                try
                {
                    Logger.Instance.Log("Process termination: Kill process");
                    netProcess.Kill();
                }
                catch (Exception) { }
                finally { netProcess?.Dispose(); }
            }

            Logger.Instance.Log("Process termination: Write");
            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(remainingProcessList));
            // Only the kept entries are written back.
            File.WriteAllBytes(appLocation, bytes);
            Logger.Instance.Log("Process termination: Done");
        }
    }
}
