using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginCore.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PluginCore.Comments
{
    public class CommentsUtilities
    {
        /// <summary>
        /// Kills the processes associated with our process. This is used since the WebView process launches two extra processes in the background that need to join so we can shutdown.
        /// This could potentially cause an issue w/ other plugins crashing but from a support perspective and to not support offline plugins we need to take this route.
        /// </summary>
        public static void TerminateAllWebViewProcesses()
        {
            //Terminate any orphaned processes.
            string logFile = $"{Path.GetTempPath()}calbedexCommentsProcess.log";
            // Without the file there are no recorded process ids to check.
            if (!File.Exists(logFile))
            {
                return;
            }

            byte[] file = File.ReadAllBytes(logFile);
            JObject json = JObject.Parse(Encoding.UTF8.GetString(file));

            JObject newObject = new JObject();

            foreach (KeyValuePair<string, JToken> token in json)
            {
                // Each key is a process id.
                int id = Convert.ToInt32(uint.Parse(token.Key));

                Process proc = null;

                try
                {
                    proc = Process.GetProcessById(id);
                    // Matching processes are killed and left out of the rewritten file.
                    if (proc != null && proc.ProcessName.ToLower().Contains("wwahost") || proc.ProcessName.ToLower().Contains("msedgewebview2"))
                    {
                        proc.Kill();
                    }
                    else
                    {
                        Logger.Instance.Log("Not a net process");
                        // Processes that are still running but do not match are kept for the next
                        // call.
                        newObject[token.Key] = token.Value;
                    }
                }
                catch (ArgumentException)
                {

                }
                catch (InvalidOperationException)
                {

                }
                finally
                {
                    proc?.Dispose();
                }
            }

            byte[] newJson = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(newObject));

            // The file is replaced with only the kept entries.
            File.WriteAllBytes(logFile, newJson);
        }
    }
}
