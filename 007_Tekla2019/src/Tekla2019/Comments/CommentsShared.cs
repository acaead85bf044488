using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginCore.Logging;
using PluginCore.RPC;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace TeklaShared.Comments
{
    public class CommentsShared
    {
        internal static int WebViewTimeout = 10000;

        internal static string WebAll_Method = "boxComments";
        internal static string WebShow_Method = "boxCommentShow";
        internal static string WebAdd_Method = "boxCommentAdd";
        internal static string WebProject_Method = "boxCommentProjectChooser";
        internal static string WebLoader_Method = "boxCommentLoader";
        internal static string WebNavigate_Method = "boxCommentNavigate";
        internal static string WebAuth_Method = "embeddedAuthentication";

        internal static readonly Process PluginProcess = System.Diagnostics.Process.GetCurrentProcess();

        private static CommentsExternals _ExternalFunctions;

        private static string _Auth;
        private static string _AngularClient;
        private static string _AngularPath;

        private static string _BoxServiceEndpoint;
        private static string _BIMServiceEndpoint;
        private static string _UserServiceEndpoint;

        private static BoxCommentWebView _BoxCommentWebGeneric;
        private static BoxCommentWebView _BoxCommentWebAll;

        public CommentsExternals Functions
        {
            get { return _ExternalFunctions; }
            set
            {
                _ExternalFunctions = value;
            }
        }
        public string Auth
        {
            get { return _Auth; }
            set { _Auth = value; }
        }

        private static TeklaShared.Comments.UI.FormBoxComments _Form;

        public static int? ProjectID;
        public static string ProjectName;
        public static int? SiteRightsID;
        public static int? SiteID;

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
        public Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT.WebViewControlProcess Process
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

        private static WebViewControlProcess _CachedProcess = null;

        public CommentsShared(Endpoints endPoints, CommentsExternals functions)
        {
            _BIMServiceEndpoint = endPoints.BIMServiceEndpoint;
            _AngularClient = endPoints.FieldAngularClient;
            _UserServiceEndpoint = endPoints.UserServiceEndpoint;
            _BoxServiceEndpoint = endPoints.BoxServiceEndpoint;
            _AngularPath = "external-revit";
            Functions = functions;
        }

        /// <summary>
        /// Returns the Angular client with the path to the Angular module
        /// </summary>
        internal string GetDefaultUrl()
        {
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
            Logger.Instance.Log("ERROR: " + customMessage + ", " + aditionalUserMsg);
            string userMsg = "";
            if (showUserError)
            {
                userMsg = (!string.IsNullOrEmpty(aditionalUserMsg) ? aditionalUserMsg : "An error occured.") + "\nPlease reload the Calbedex Add-in and try again.";
                System.Windows.Forms.MessageBox.Show(userMsg);
            }

            BoxCADErrorLogEntry obj = new BoxCADErrorLogEntry();
            obj.ProjectID = ProjectID;
            obj.SiteRightsID = SiteRightsID;
            obj.CustomMessage = customMessage;
            obj.UserMessage = userMsg;
            obj.Plugin = "Tekla";
            obj.PluginVersion = Configurations.PluginVersion;
            if (e != null)
            {
                obj.ExceptionMessage = e.Message;
                obj.ExceptionType = e.GetType().ToString();
                obj.StackTrace = e.StackTrace;
            }
            else
            {
                obj.ExceptionMessage = customMessage;
            }
            if (obj.StackTrace == null)
            {
                StackTrace stackTrace = new StackTrace(true);
                obj.StackTrace = stackTrace.ToString();
            }

            obj.IsCritical = isCritical;
            BoxService service = GetBoxService();
            service.BoxCADErrorReport(obj);
        }

        public PluginService GetCADClient()
        {
            return new PluginService(Auth, CADServiceCommandsCADProgramEnum.TEKLA, _BIMServiceEndpoint);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BoxService"/> class.
        /// </summary>
        public BoxService GetBoxService()
        {
            if (!ProjectID.HasValue)
                return new BoxService(Auth, 0, _BoxServiceEndpoint, BoxCADServiceCADProgramEnum.TEKLA);

            return new BoxService(Auth, ProjectID.Value, _BoxServiceEndpoint, BoxCADServiceCADProgramEnum.TEKLA);
        }

        /// <summary>
        /// Gets the generic webview of the comment.
        /// </summary>
        internal BoxCommentWebView BoxCommentWebGeneric
        {
            get
            {
                Logger.Instance.Log("CommentShared-Generic: Get");
                if(_BoxCommentWebGeneric?.Mre?.WaitOne(WebViewTimeout) != false)
                {
                    Logger.Instance.Log("CommentShared-Generic: Waiting");
                    if (_BoxCommentWebGeneric==null || _BoxCommentWebGeneric?.State == BoxCommentWebView.WebViewState.Error)
                    {
                        Logger.Instance.Log("CommentShared-Generic: Closing");
                        _BoxCommentWebGeneric?.Close();

                        Logger.Instance.Log("CommentShared-Generic: Creating");
                        _BoxCommentWebGeneric = new BoxCommentWebView(GetDefaultUrl(), Process, this);
                    }

                    Logger.Instance.Log("CommentShared-Generic: Returning");
                    return _BoxCommentWebGeneric;
                }
                Logger.Instance.Log("CommentShared-Generic: Set error");
                _BoxCommentWebGeneric.SetError();
                return BoxCommentWebGeneric;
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
                if (_BoxCommentWebAll?.Mre?.WaitOne(WebViewTimeout) != false)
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
                Logger.Instance.Log("CommentShared-WebAll: Set error");
                _BoxCommentWebAll.SetError();
                return BoxCommentWebAll;
            }
        }

        internal static void CloseWebViews()
        {
            try{
                TerminateSingleWebViewProcess(_BoxCommentWebGeneric?.ProcessID);
            }catch{}
            try{
                TerminateSingleWebViewProcess(_BoxCommentWebAll?.ProcessID);
            }catch{}
            _BoxCommentWebGeneric?.Close();
            _BoxCommentWebAll?.Close();
            try{
                _CachedProcess?.Terminate();
            }catch{}
            _CachedProcess =  null;

            _BoxCommentWebAll = null;
            _BoxCommentWebGeneric = null;
        }

        internal void AddProcessID(uint webViewPID)
        {
            var processLog = Path.GetTempPath() + "calbedexCommentsProcess.log";

            var pidsJson = new JObject();
            if(File.Exists(processLog))
            {
                var readData = File.ReadAllBytes(processLog);
                pidsJson = JObject.Parse(System.Text.Encoding.UTF8.GetString(readData));
            }

            var addProcess = true;
            foreach(var pid in pidsJson)
            {
                addProcess = addProcess && !(uint.Parse(pid.Key) == webViewPID && int.Parse(pid.Value.ToString()) == PluginProcess.Id);
            }
            if(addProcess)
            {
                pidsJson[webViewPID.ToString()] = PluginProcess.Id;
            }
            var updatedTxt = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pidsJson));
            File.WriteAllBytes(processLog, updatedTxt);
        }

        internal static void TerminateSingleWebViewProcess(uint? webViewPID)
        {
            if(!webViewPID.HasValue)
                return;
            var processLog = Path.GetTempPath() + "calbedexCommentsProcess.log";

            var pidsJson = new JObject();
            if(File.Exists(processLog))
            {
                var readData = File.ReadAllBytes(processLog);
                pidsJson = JObject.Parse(System.Text.Encoding.UTF8.GetString(readData));
            }
            var updatedPidsJson = new JObject();

            foreach(var pid in pidsJson)
            {
                var key = uint.Parse(pid.Key);
                var value = int.Parse(pid.Value.ToString());

                if(!(key == webViewPID && value == PluginProcess.Id))
                {
                    updatedPidsJson[pid.Key] = pid.Value;
                }
            }

            var updatedTxt = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(updatedPidsJson));
            File.WriteAllBytes(processLog, updatedTxt);
        }

        internal static void TerminateAllWebViewProcesses()
        {
            var processLog = Path.GetTempPath() + "calbedexCommentsProcess.log";
            if(!File.Exists(processLog))
                return;
            var readData = File.ReadAllBytes(processLog);
            var pidsJson = JObject.Parse(System.Text.Encoding.UTF8.GetString(readData));

            var updatedPidsJson = new JObject();

            foreach(var pid in pidsJson)
            {
                var key = Convert.ToInt32(uint.Parse(pid.Key));
                Process process = null;
                try
                {
                    process = System.Diagnostics.Process.GetProcessById(key);

                    if((process != null && process.ProcessName.ToLower().Contains("wwahost")) || process.ProcessName.ToLower().Contains("msedgewebview2"))
                    {
                        process.Kill();
                    }
                    else
                    {
                        Logger.Instance.Log("Not a net process");
                        updatedPidsJson[pid.Key] = pid.Value;
                    }
                }
                catch(ArgumentException e)
                {
                }
            }

            var updatedTxt = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(updatedPidsJson));
            File.WriteAllBytes(processLog, updatedTxt);
        }
        /// <summary>
        /// Saves all open wild wildwahost.exe processes, and terminats all closed ones.
        /// </summary>
        internal static void TerminateAllWildWebViewProcesses()
        {
            var processLog = Path.GetTempPath() + "calbedexCommentsProcess.log";
            Logger.Instance.Log("Process termination: Exists");
            if(!File.Exists(processLog))
                return;
            Logger.Instance.Log("Process termination: Read");
            var readData = File.ReadAllBytes(processLog);
            var pidsJson = JObject.Parse(System.Text.Encoding.UTF8.GetString(readData));

            var updatedPidsJson = new JObject();

            foreach(var pid in pidsJson)
            {
                var key = Convert.ToInt32(uint.Parse(pid.Key));
                var value = int.Parse(pid.Value.ToString());

                Process processRevit = null;
                try
                {
                    Logger.Instance.Log("Process termination: Check process 1");
                    processRevit = System.Diagnostics.Process.GetProcessById(value);
                    if(processRevit != null && processRevit.ProcessName.ToLower().Contains("tekla"))
                    {
                        updatedPidsJson[pid.Key] = pid.Value;
                        continue;
                    }
                }
                catch(ArgumentException e)
                {
                }

                Process process = null;
                try
                {
                    Logger.Instance.Log("Process termination: Check process 2");
                    process = System.Diagnostics.Process.GetProcessById(key);
                    if(process != null && process.ProcessName.ToLower().Contains("WWAHost"))
                    {
                        updatedPidsJson[pid.Key] = pid.Value;
                        continue;
                    }
                }
                catch(ArgumentException e)
                {
                }
                
                try
                {
                    Logger.Instance.Log("Process termination: Kill process");
                    process.Kill();
                }
                catch(Exception e){

                }
            }

            Logger.Instance.Log("Process termination: Write");
            var updatedTxt = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(updatedPidsJson));
            File.WriteAllBytes(processLog, updatedTxt);
            Logger.Instance.Log("Process termination: Done");
        }
    }
}
