using NordeBex.ClientLib.UserLogin;
using PluginCore;
using PluginCore.RPC;
using PluginCore.ServiceCalls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Tekla.Structures.Dialog;
using Tekla.Structures.Model;
using System.Windows;
using TeklaShared;

namespace Tekla2019.Upload
{
    /// <summary>
    /// Plugin for Calbedex exporting from Tekla, note that arguments are currently ignored in this version,
    /// instead a dialog wizard is initiated when executed.
    /// </summary>
    public static class Export
    {
        /// <summary>
        /// Stays -1 until the wizard returns, so DomainOnProcessExit reads -1 as "did not finish".
        /// The early returns and any exception in Main also leave it at -1.
        /// </summary>
        private static int exitCode = -1;
        private static readonly string clientEndPoint = "https://id.vendor.example/service.aspx";
        private static AppDomain domain;
        private static Events events;
        private static Model model;
        private static PluginCore.Logging.Logger Logger => PluginCore.Logging.Logger.Instance;
        /// <summary>
        /// Matches five letters followed by four digits anywhere in the name. For example
        /// "Tekla2019" matches, but "TeklaStructures" alone does not.
        /// </summary>
        private static System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"([A-Za-z]{5}([0-9]{4}))");

        /// <summary>
        /// Main entry point, which is run when executed
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            domain = AppDomain.CurrentDomain;
            // Subscribed before anything else so that every exit path, including the early
            // returns, reaches DomainOnProcessExit.
            domain.ProcessExit += DomainOnProcessExit;

            Endpoints endpoints = null;
            LoginInfo loginInfo = null;
            TeklaClient teklaClient = null;
            try
            {
                //Obtain model when running as plugin or exit with error.
                model = new Model();

                //Check if there is a connection.
                if (!model.GetConnectionStatus())
                {
                    MessageBox.Show("No tekla model open", "Warning", MessageBoxButton.OK);
                    return;
                }

                //Login
                loginInfo = CredentialManager.Manager.Login(clientEndPoint, MainWindow.Frame.Handle);

                //If login was canceled, do nothing
                if (loginInfo == null)
                {
                    // A cancelled login returns without setting exitCode, so the process-exit
                    // handler logs it as killed.
                    return;
                }
                endpoints = new Endpoints(loginInfo.Environment);
                teklaClient = new TeklaClient(loginInfo.Auth, endpoints.BIMServiceEndpoint);

                //Check plugin version
                if (!CADClientServiceCalls.ValidatePluginVersion(teklaClient, Configurations.PluginVersion, true))
                    return;

                //Register events
                events = new Events();
                // Closing Tekla and unloading the model both end in the same process kill, so the
                // export cannot outlive its model.
                events.TeklaStructuresExit += OnTeklaStructuresExit;
                events.ModelUnloading += OnTeklaStructuresExit;
                events.Register();
                ModelObjectEnumerator.AutoFetch = true;

                // A true result gives 0 and false gives 1. Only 0 makes DomainOnProcessExit close
                // the progress dialog and call Environment.Exit.
                exitCode = BuildingExplorerExport.ExportUsingWizard(model, loginInfo, endpoints) ? 0 : 1;                
            }
            catch (Exception e)
            {
                // teklaClient is still null if the failure came before login. OnException then
                // skips sending the log.
                OnException(e, teklaClient);
            }
            finally
            {
                //Unregister events
                if (model != null && model.GetConnectionStatus() && events != null)
                {
                    events.TeklaStructuresExit -= OnTeklaStructuresExit;
                    events.ModelUnloading -= OnTeklaStructuresExit;
                    events.UnRegister();
                }
            }          
        }

        private static void OnTeklaStructuresExit()
        {
            var allProcesses = Process.GetProcesses();
            foreach (var p in allProcesses)
            {
                string procName = p.ProcessName;
                // Both tests must pass. A process whose name starts with "Tekla" but has no
                // five-letters-then-four-digits run is left alone.
                if (procName.StartsWith("Tekla") && regex.IsMatch(procName))
                {
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// Executed when the process exits
        /// </summary>
        /// <param name="sender">Object that triggered this function</param>
        /// <param name="e">Event arguments</param>
        public static void DomainOnProcessExit(object sender, EventArgs e)
        {
            //Unregister to prevent this function being executed again (shouldn't happen)
            domain.ProcessExit -= DomainOnProcessExit;

            //Process was killed before the application was finished.
            if (exitCode == -1)
            {
                Logger.Log("Process was killed before the application finished");
                return;
            }

            //Application finished with code different from 0 because of an unknown error
            if (exitCode != 0)
            {
                // A non-zero code is only logged. Environment.Exit is not called here.
                Logger.Log($"Exited with code {exitCode}, please check trace for errors");
            }
            //Application is finished.
            else
            {
                //Close progress dialog if it is open
                BuildingExplorerExport.Progress?.Close();
                Environment.Exit(exitCode);
            }
        }

        //Check runas administrator
        private static bool IsAdmin()
        {
            System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        public static void OnException(Exception e, TeklaClient teklaClient)
        {
            //Log/send error to calbedex
            Logger.Log("Encountered error with message: " + e.Message + ".\n\n" + e.StackTrace);

            // The whole log file is sent, not just this exception.
            teklaClient?.LogError(Logger.GetLogsFileContent());

            //Inform the user of the error
            MessageBox.Show("An error occurred. Please contact Calbedex.", "Error", MessageBoxButton.OK);
            // Reuses the exit handler, so matching Tekla processes are killed after the user has
            // dismissed the message.
            OnTeklaStructuresExit();
        }
    }

    public class ExportResult
    {
        /// <summary>
        /// Private, so instances come only from Success or Failed; WarningsRooms is never set by
        /// either.
        /// </summary>
        private ExportResult()
        {
        }

        public ExportStatus Status;
        public List<ExportSteps> Steps;

        public string Message;
        public string WarningsRooms;


        public static ExportResult Success(List<ExportSteps> steps)
        {
            return new ExportResult {Steps = steps, Status = ExportStatus.SUCCESS, Message = "" };
        }

        public static ExportResult Failed(ExportStatus status, string message, List<ExportSteps> steps)
        {
            return new ExportResult {Steps = steps,  Status = status, Message = message };
        }
    }
}
