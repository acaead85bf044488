/*
 * Tests CommentsShared against a TestServer that answers with the given JSON. The tests read back
 * the path, body and Authorization and ProjectID headers of the request it received. The first
 * test checks that assigning the Box project settings fills the static project fields and changes
 * the ProjectID header of later requests. The second checks the fields of the error report that
 * HandleError posts, both with and without an exception. ClearSettings runs around these steps so
 * that static settings do not carry over between tests.
 */
using System;
using Calbedex.Tests.PluginCore;
using Newtonsoft.Json.Linq;
using PluginCore.RPC;
using TeklaShared.Comments;
using Xunit;

namespace Calbedex.Tests.Comments
{
    // CommentsShared keeps the project settings and endpoints in statics.
    [Collection("CommentsShared")]
    public class ServerTests
    {
        [Fact]
        public void ProjectSettingsComeFromTheBoxService()
        {
            // The response's Value holds the project that the settings are read from.
            using (var server = new TestServer("{\"Value\":{\"ProjectID\":7,\"SiteRightID\":3,\"SiteID\":2,\"ProjectName\":\"Tower\"}}"))
            {
                // The statics may still hold a project from another test, which would change the
                // ProjectID header checked below.
                CommentsShared.ClearSettings();
                // Fixtures.Endpoints points every service at the test server. Auth is sent as the
                // Authorization header, as the next assertions show.
                var shared = new CommentsShared(Fixtures.Endpoints(server.Url), new CommentsExternals()) { Auth = "ann@site:token" };

                // Assigning Settings copies the values into the statics. The JSON field
                // SiteRightID comes out as CommentsShared.SiteRightsID.
                shared.Settings = shared.GetBoxService().GetBoxCommentProject(7);

                Assert.Equal("/service/GetBoxCommentProject", server.Path);
                Assert.Equal(7, (int)JObject.Parse(server.Body)["projectID"]);
                // Before any project is chosen, the ProjectID header is "0".
                Assert.Equal(("ann@site:token", "0"), (server.Authorization, server.ProjectID));
                Assert.Equal(7, CommentsShared.ProjectID);
                Assert.Equal(3, CommentsShared.SiteRightsID);
                Assert.Equal(2, CommentsShared.SiteID);
                Assert.Equal("Tower", CommentsShared.ProjectName);

                // From now on the Box service is asked for the chosen project.
                shared.GetBoxService().GetBoxCommentProject(7);
                Assert.Equal("7", server.ProjectID);
                CommentsShared.ClearSettings();
            }
        }

        [Fact]
        public void ErrorsAreReportedToTheBoxService()
        {
            // The reply's Value is null because the report needs nothing back.
            using (var server = new TestServer("{\"Value\":null}"))
            {
                var shared = new CommentsShared(Fixtures.Endpoints(server.Url), new CommentsExternals()) { Auth = "ann@site:token" };
                // These settings supply the ProjectID and SiteRightsID fields of the report entry.
                shared.Settings = new BoxCommentProjectSetting { ProjectID = 7, SiteRightID = 3 };
                try
                {
                    shared.HandleError("Invoke script failed", false, "", new InvalidOperationException("boom"));

                    Assert.Equal("/service/BoxCADErrorReport", server.Path);
                    var entry = JObject.Parse(server.Body)["entry"];
                    Assert.Equal(7, (int)entry["ProjectID"]);
                    Assert.Equal(3, (int)entry["SiteRightsID"]);
                    Assert.Equal("Invoke script failed", (string)entry["CustomMessage"]);
                    Assert.Equal("", (string)entry["UserMessage"]);
                    Assert.Equal("Tekla", (string)entry["Plugin"]);
                    Assert.Equal("1.2.0", (string)entry["PluginVersion"]);
                    Assert.Equal("boom", (string)entry["ExceptionMessage"]);
                    Assert.Equal("System.InvalidOperationException", (string)entry["ExceptionType"]);
                    // The exception was never thrown, so its own StackTrace is null. The test
                    // method's name can only come from the call stack captured inside HandleError.
                    Assert.Contains("ErrorsAreReportedToTheBoxService", (string)entry["StackTrace"]);
                    // IsCritical is true when the argument is left out; the next call passes
                    // false.
                    Assert.True((bool)entry["IsCritical"]);

                    // Without an exception the message stands in for it.
                    shared.HandleError("The webview state has changed to error", false, isCritical: false);
                    entry = JObject.Parse(server.Body)["entry"];
                    Assert.Equal("The webview state has changed to error", (string)entry["ExceptionMessage"]);
                    // Without an exception there is no type to report.
                    Assert.Null((string)entry["ExceptionType"]);
                    Assert.False((bool)entry["IsCritical"]);
                }
                finally
                {
                    CommentsShared.ClearSettings();
                }
            }
        }
    }
}
