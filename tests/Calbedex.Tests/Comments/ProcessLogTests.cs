/*
 * Tests how CommentsShared keeps the temp-folder process log, a JSON object that maps each
 * web-view process id to the id of the process that owns it, and how its clean-up methods treat
 * each entry. The helpers start real named processes, so each entry in a test points at a live web
 * view, a live process of another name or a process that has already exited. Every test runs
 * inside WithLog, which removes any existing log first and puts it back afterwards. The Collection
 * attribute keeps xUnit from running these tests in parallel with others that use the same file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using TeklaShared.Comments;
using Xunit;

namespace Calbedex.Tests.Comments
{
    // The web-view process log %TEMP%/calbedexCommentsProcess.log ({webViewPID: pluginPID}) written and cleaned by CommentsShared.
    [Collection("calbedexCommentsProcess.log")]
    public class ProcessLogTests
    {
        /// <summary>
        /// Path.GetTempPath ends in a directory separator, so plain concatenation gives a file
        /// inside the temp folder.
        /// </summary>
        private static readonly string LogPath = Path.GetTempPath() + "calbedexCommentsProcess.log";
        /// <summary>
        /// The owner id that AddProcessID is expected to write for every entry; in the second test
        /// it is also the owner of the entry that counts as an orphan.
        /// </summary>
        private static readonly int Own = Process.GetCurrentProcess().Id;

        // A sleeping process under the given name (the log rules look at process names).
        private static Process Start(string name)
        {
            // Each name gets its own copy of /bin/sleep in a shared temp folder, so the started
            // process carries that file name; the copy is made only once and reused by later runs.
            var exe = Path.Combine(Directory.CreateDirectory(Path.GetTempPath() + "calbedex-comments-tests").FullName, name);
            if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
            // The process sleeps for 60 seconds, longer than a test needs; the finally blocks kill
            // whatever is still running.
            var process = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            var started = Stopwatch.StartNew(); // until exec the child still carries the test's name
            // Polls every 10 ms for up to 5 s. If the name never changes, the process is still
            // returned and the later name-based assertions fail.
            while (Process.GetProcessById(process.Id).ProcessName != name && started.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(10);
            return process;
        }

        private static int DeadId()
        {
            // /bin/true exits at once, so once WaitForExit returns, the id no longer belongs to a
            // running child of this test.
            var p = Process.Start(new ProcessStartInfo("/bin/true") { UseShellExecute = false });
            p.WaitForExit();
            return p.Id;
        }

        private static JObject Log() => JObject.Parse(File.ReadAllText(LogPath));

        private static void WithLog(Action test)
        {
            // The value is null when no log existed; in that case the finally block deletes
            // whatever the test wrote.
            var saved = File.Exists(LogPath) ? File.ReadAllBytes(LogPath) : null;
            try
            {
                // Each test starts with no log, so the assertions see only the entries that this
                // test made.
                File.Delete(LogPath);
                test();
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(LogPath, saved); else File.Delete(LogPath);
            }
        }

        [Fact]
        public void AddRemoveAndTerminateWebViewProcesses()
        {
            WithLog(() =>
            {
                // Made without its constructor, which would reset the endpoints other tests use.
                var shared = (CommentsShared)FormatterServices.GetUninitializedObject(typeof(CommentsShared));
                var webView = Start("wwahost");
                var other = Start("sleep");
                var dead = DeadId();
                try
                {
                    // The web view's id is passed twice and the dead id once. The assertion below
                    // expects one property per id, in order of first addition, with the dead id
                    // kept because adding does not check whether the process is alive.
                    foreach (var id in new[] { webView.Id, other.Id, dead, webView.Id })
                        shared.AddProcessID((uint)id);
                    Assert.Equal(new[] { webView.Id, other.Id, dead }.Select(i => i.ToString()), Log().Properties().Select(p => p.Name));
                    // Every entry records the test process as its owner.
                    Assert.All(Log().Properties(), p => Assert.Equal(Own, (int)p.Value));

                    // Closing one web view only takes it off the log.
                    CommentsShared.TerminateSingleWebViewProcess((uint)other.Id);
                    Assert.Null(Log()[other.Id.ToString()]);
                    Assert.False(other.HasExited);
                    // A null id must return without throwing, because the test goes on after it.
                    CommentsShared.TerminateSingleWebViewProcess(null);
                    // The entry for other is added back so that the clean-up below can show that a
                    // live process of another name stays in the log.
                    shared.AddProcessID((uint)other.Id);

                    // Clean-up kills the logged web views, keeps other live processes, forgets the dead ones.
                    CommentsShared.TerminateAllWebViewProcesses();
                    Assert.True(webView.WaitForExit(5000));
                    Assert.False(other.HasExited);
                    // After clean-up only other is left. The killed web view and the dead id have
                    // both been removed from the log.
                    Assert.Equal(new[] { other.Id.ToString() }, Log().Properties().Select(p => p.Name));
                }
                finally
                {
                    foreach (var p in new[] { webView, other }.Where(p => !p.HasExited)) p.Kill();
                }
            });
        }

        [Fact]
        public void WildWebViewsAreKilledUnlessTheirTeklaStillRuns()
        {
            // The log is written directly as id-to-owner pairs. The Tekla web view is owned by a
            // running process named TeklaStructures, the orphan is owned by the test process, and
            // the last pair uses two separate exited processes.
            WithLog(() =>
            {
                var tekla = Start("TeklaStructures");
                var teklaWebView = Start("wwahost");
                var orphan = Start("wwahost");
                var other = Start("sleep");
                try
                {
                    File.WriteAllText(LogPath, new JObject
                    {
                        [teklaWebView.Id.ToString()] = tekla.Id,
                        [orphan.Id.ToString()] = Own,
                        [other.Id.ToString()] = Own,
                        [DeadId().ToString()] = DeadId()
                    }.ToString());

                    // The orphan's owner, the test process, is alive, yet the test expects the
                    // orphan to be killed. Only the web view whose owner is the running
                    // TeklaStructures process is expected to survive.
                    CommentsShared.TerminateAllWildWebViewProcesses();

                    Assert.True(orphan.WaitForExit(5000));
                    Assert.False(teklaWebView.HasExited);
                    Assert.False(other.HasExited); // no web view: kept
                    // The dead pair and the killed orphan are both gone from the log.
                    Assert.Equal(new[] { teklaWebView.Id.ToString(), other.Id.ToString() }, Log().Properties().Select(p => p.Name));
                }
                finally
                {
                    foreach (var p in new[] { tekla, teklaWebView, orphan, other }.Where(p => !p.HasExited)) p.Kill();
                }
            });
        }
    }
}
