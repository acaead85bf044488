using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Security.Principal;
using NordeBex.ClientLib.UserLogin;
using PluginCore;
using PluginCore.Logging;
using PluginCore.RPC;
using PluginCore.ServiceCalls;
using PluginCore.Utils;
using Tekla.Structures.Dialog;
using Tekla.Structures.Model;
using TeklaShared;

namespace Tekla2019.Upload
{
    public static class Export
    {
        private static AppDomain domain;
        private static readonly string clientEndPoint = "https://id.login.example/service.aspx";

        private static Events events;
        private static Model model;

        private static Logger Logger
        {
            get { return Logger.Instance; }
        }

        private static int exitCode = -1;

        [STAThread]
        public static void Main(string[] args)
        {
            domain = AppDomain.CurrentDomain;
            // attach to ProcessExit event.
            domain.ProcessExit += DomainOnProcessExit;
            Endpoints endpoints = null; 

            LoginInfo loginInfo = null;
            TeklaClient teklaClient = null;

            try
            {
                model = new Model();

                if (!model.GetConnectionStatus())
                {
                    MessageBox.Show("No tekla model open", "Warning", MessageBoxButton.OK);
                    return;
                }

                loginInfo = CredentialManager.Manager.Login(
                    clientEndPoint,
                    MainWindow.Frame.Handle);

                if (loginInfo == null)
                    return;

                endpoints = new Endpoints(loginInfo.Environment);
                teklaClient = new TeklaClient(loginInfo.Auth, endpoints.BIMServiceEndpoint);

                if (!CADClientServiceCalls.ValidatePluginVersion(teklaClient, Configurations.PluginVersion, true))
                    return;

                events = new Events();
                events.TeklaStructuresExit += OnTeklaStructuresExit;
                events.ModelUnloading += OnTeklaStructuresExit;
                events.Register();

                ModelObjectEnumerator.AutoFetch = true;

                exitCode = BuildingExplorerExport.ExportUsingWizard(model, loginInfo, endpoints) ? 0 : 1;
            }
            catch (Exception e)
            {
                OnException(e, teklaClient);
            }
            finally
            {
                if (model != null && model.GetConnectionStatus() && events != null)
                {
                    events.TeklaStructuresExit -= OnTeklaStructuresExit;
                    events.ModelUnloading -= OnTeklaStructuresExit;
                    events.UnRegister();
                }
            }
        }

        static Regex regex = new Regex("([A-Za-z]{5}([0-9]{4}))");
        static void OnTeklaStructuresExit()
        {
            var processes = Process.GetProcesses();

            foreach (var process in processes)
            {
                var processName = process.ProcessName;

                if (processName.StartsWith("Tekla") && regex.IsMatch(processName))
                {
                    process.Kill();
                }
            }
        }

        public static void DomainOnProcessExit(object sender, EventArgs e)
        {
            domain.ProcessExit -= DomainOnProcessExit;

            if (exitCode == -1)
            {
                Logger.Log("Process was killed before the application finished");
                return;
            }

            if (exitCode != 0)
            {
                Logger.Log($"Exited with code {exitCode}, please check trace for errors");
                return;
            }

            BuildingExplorerExport.Progress?.Close();

            Environment.Exit(exitCode);
        }

        static bool IsAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static void OnException(Exception e, TeklaClient teklaClient)
        {
            Logger.Log(
                "Encountered error with message: " + e.Message + ".\n\n" + e.StackTrace);

            teklaClient?.LogError(Logger.GetLogsFileContent());
            MessageBox.Show("An error occurred. Please contact Calbedex.", "Error", MessageBoxButton.OK);

            OnTeklaStructuresExit();
        }
    }

    public class ExportResult
    {
        public ExportStatus Status;
        public List<ExportSteps> Steps;
        public string Message;
        public string WarningsRooms;


        private ExportResult()
        {
        }

        public static ExportResult Success(List<ExportSteps> steps)
        {
            return new ExportResult { Steps = steps, Status = ExportStatus.SUCCESS, Message = "" };
        }

        public static ExportResult Failed(ExportStatus status, string message, List<ExportSteps> steps)
        {
            return new ExportResult { Steps = steps, Status = status, Message = message };
        }
    }
}
