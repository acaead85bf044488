/*
 * Checks the comments plumbing. A CommentServiceCommands built through its non-public constructor
 * must send show, add and refresh calls to the CommentsHost delegates, and file, model and
 * model-query calls to an ICommentsCommand. CommentClientService must turn a client call into a
 * JavaScript string handed to ExecuteScript. A second test starts a renamed copy of /bin/sleep and
 * lists it in the process log beside the test process and an unused id. It then expects
 * TerminateAllWebViewProcesses to end only the web view and to rewrite the log. The collection
 * attribute keeps tests named after that log from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using global::PluginCore.Comments;
using global::PluginCore.Interfaces;
using global::PluginCore.RPC;
using Xunit;

namespace Calbedex.Tests.PluginCore
{
    [Collection("calbedexCommentsProcess.log")]
    public class CommentsTests
    {
        /// <summary>
        /// Records each file or model selection in Calls in call order and answers CanCreate and
        /// GetModel from public fields, so the test can switch creatability between calls and check
        /// that the same model object comes back.
        /// </summary>
        private class Commands : ICommentsCommand
        {
            public bool Creatable;
            public BoxCommentLocationModel Model = new BoxCommentLocationModel();
            public List<object> Calls = new List<object>();

            public bool CanCreate() => Creatable;
            public void SelectFile(string drawingId) => Calls.Add(drawingId);
            public void SelectModel(BoxCommentLocationModel model) => Calls.Add(model);
            public BoxCommentLocationModel GetModel() => Model;
        }

        [Fact]
        public void ServiceCommandsRouteToHostAndCommandsAndClientServiceBuildsJavascriptCall()
        {
            List<string> hostCalls = new List<string>();
            CommentsHost host = new CommentsHost
            {
                ShowComment = id => hostCalls.Add("show " + id),
                AddComment = () => hostCalls.Add("add"),
                RefreshOnClose = () => hostCalls.Add("refresh")
            };
            Commands commands = new Commands();
            // Reflection is used because the constructor is non-public; the argument order,
            // commands then host, must match it or CreateInstance throws MissingMethodException.
            CommentServiceCommands service = (CommentServiceCommands)Activator.CreateInstance(typeof(CommentServiceCommands),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { commands, host }, null);

            service.BoxCommentShow(7);
            service.BoxCommentAdd(); // the CAD program cannot create a comment now
            commands.Creatable = true;
            // Only this second add reaches the host, which is why the expected list holds a single
            // "add".
            service.BoxCommentAdd();
            service.NotifyParentRefreshOnClose();
            Assert.Equal(new[] { "show 7", "add", "refresh" }, hostCalls);

            BoxCommentLocationModel model = new BoxCommentLocationModel();
            service.SelectFile("DRW-1");
            service.SelectModel(model);
            Assert.Equal(new object[] { "DRW-1", model }, commands.Calls);
            // Same rather than Equal: the service must return the command's own model object, not
            // an equal one.
            Assert.Same(commands.Model, service.GetModel());

            string script = null;
            CommentClientService client = new CommentClientService { ExecuteScript = s => script = s };
            client.InfoMessage("Saved \"A\"");
            // The quotes in the message are escaped in the expected script, so the text arrives as
            // a valid JavaScript string literal inside a call on the window-registered client
            // object.
            Assert.Equal("window['PluginCore.Comments.Client'].infoMessage(\"Saved \\\"A\\\"\");", script);
        }

        [Fact]
        public void TerminatesOrphanedWebViewProcessesFromProcessLog()
        {
            // The file name matches the collection name, so tests in that collection cannot race
            // on the same log.
            string logFile = $"{Path.GetTempPath()}calbedexCommentsProcess.log";
            string webView = Path.Combine(Path.GetTempPath(), "msedgewebview2");
            // The copy's process name contains msedgewebview2, which is what the terminator looks
            // for; overwrite is on so a leftover copy does not make Copy throw.
            File.Copy("/bin/sleep", webView, true);
            Process orphan = Process.Start(webView, "60");
            Process self = Process.GetCurrentProcess();
            Stopwatch started = Stopwatch.StartNew(); // until exec the child still carries the test's name
            // Polls every 10 ms until the name switches, giving up after 5000 ms so the test still
            // proceeds if it never does.
            while (!Process.GetProcessById(orphan.Id).ProcessName.Contains("msedgewebview2") && started.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(10);
            try
            {
                // Three entries: the web view that must be killed, the test process that must
                // survive because its name differs, and id 999999 that is expected not to exist
                // and so must be dropped from the log.
                File.WriteAllText(logFile, new JObject { [orphan.Id.ToString()] = 1, [self.Id.ToString()] = 1, ["999999"] = 1 }.ToString());

                CommentsUtilities.TerminateAllWebViewProcesses();

                Assert.True(orphan.WaitForExit(5000));
                // Only the process that is no web view stays listed; the gone one is dropped
                Assert.Equal(new JObject { [self.Id.ToString()] = 1 }.ToString(), JObject.Parse(File.ReadAllText(logFile)).ToString());
            }
            finally
            {
                // Kills the child only if termination did not, so a failed assertion still leaves
                // no sleeping process behind.
                if (!orphan.HasExited)
                    orphan.Kill();
                File.Delete(logFile);
                File.Delete(webView);
            }
        }
    }
}
