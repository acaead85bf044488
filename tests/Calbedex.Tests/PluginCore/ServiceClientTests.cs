/*
 * Drives the service clients against a local TestServer and checks both directions of a call: the
 * path, JSON body and headers the client sends, and how it reads the JSON answer. A Value member
 * becomes the result and an Error member becomes a typed exception. A body that is not JSON
 * becomes a ProtocolException, and an endpoint with nobody listening gives a NetworkException. The
 * version check treats a null Value as accepted and any text as rejected.
 */
using System;
using global::PluginCore.RPC;
using global::PluginCore.ServiceCalls;
using Xunit;

namespace Calbedex.Tests.PluginCore
{
    public class ServiceClientTests
    {
        [Fact]
        public void CallReachesEndpointWithArgumentsAndReturnsAnswer()
        {
            using (TestServer server = new TestServer("{\"Value\": {\"MaxDrawings\": 12, \"LevelsAllowed\": true}}"))
            {
                // As the assertions expect, the method name becomes the last path segment, the
                // arguments go out as a JSON object with camel-case names, and the auth string is
                // sent unchanged as the Authorization header.
                SiteRestrictions restrictions = new PluginService("me@example.com:token", CADServiceCommandsCADProgramEnum.Tekla, server.Url).GetSiteRestrictions(5, 7);

                Assert.Equal(12, restrictions.MaxDrawings);
                Assert.True(restrictions.LevelsAllowed);
                Assert.Equal("/service/GetSiteRestrictions", server.Path);
                Assert.Equal("{\"buildingId\":5,\"buildingModelId\":7}", server.Body);
                Assert.Equal("me@example.com:token", server.Authorization);

                server.Answer = "{\"Value\": {\"ProjectName\": \"Tower\", \"SiteRightID\": 3}}";
                // The Box client is expected to send its project id, 42 here, in a ProjectID
                // header.
                BoxCommentProjectSetting project = new BoxService("auth", 42, server.Url, BoxCADServiceCADProgramEnum.Tekla).GetBoxCommentProject(42);

                Assert.Equal("Tower", project.ProjectName);
                Assert.Equal(3, project.SiteRightID);
                Assert.Equal("42", server.ProjectID);
            }
        }

        [Fact]
        public void ServerErrorsBecomeTheExceptionsCallersCatch()
        {
            using (TestServer server = new TestServer("{\"Error\": \"UnknownAuthentication\", \"Message\": \"Session expired\"}"))
            {
                PluginService client = new PluginService("auth", CADServiceCommandsCADProgramEnum.Tekla, server.Url);
                // UnknownAuthentication maps to its own exception type, which carries the server's
                // Message text.
                Assert.Equal("Session expired", Assert.Throws<CADClient.UnknownAuthenticationException>(() => client.ValidateUser()).Message);

                // A result no client handles is a plain ServerException, also for the Box client, which maps none
                server.Answer = "{\"Error\": \"InvalidInput\", \"Message\": \"No such file\"}";
                BaseClient.ServerException error = Assert.Throws<BaseClient.ServerException>(() => new BinaryUploadClient(server.Url).Upload(new byte[] { 1 }, "a.dbe", "g"));
                Assert.Equal("InvalidInput", error.Result);

                // An answer that is no JSON is a protocol error, even with an error status
                server.Status = 500;
                server.Answer = "<html>Internal Server Error</html>";
                Assert.Throws<BaseClient.ProtocolException>(() => client.GetBuildingStatus(1));
            }

            // Nobody listening any more
            TestServer closed = new TestServer("{}");
            closed.Dispose();
            Assert.Throws<BaseClient.NetworkException>(() => new PluginService("auth", CADServiceCommandsCADProgramEnum.Tekla, closed.Url).GetUserSites());
        }

        [Fact]
        public void PluginVersionCheckFailsWhenServiceRejectsVersion()
        {
            using (TestServer server = new TestServer("{\"Value\": null}"))
            {
                PluginService client = new PluginService("auth", CADServiceCommandsCADProgramEnum.Tekla, server.Url);
                // A null Value means the version is accepted, and the body carries the version
                // string as passed.
                Assert.True(CADClientServiceCalls.ValidatePluginVersion(client, "1.2.0", false));
                Assert.Equal("{\"version\":\"1.2.0\"}", server.Body);

                server.Answer = "{\"Value\": \"Please install version 1.3\"}";
                // Any text in Value means rejection for the same version.
                Assert.False(CADClientServiceCalls.ValidatePluginVersion(client, "1.2.0", false));
            }
        }
    }
}
