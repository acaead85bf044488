/*
 * Same client as BoxCADServiceClient, with the service URL passed before the program.
 */
namespace PluginCore.RPC
{
    public class BoxService : BoxCADServiceClient
    {
        public BoxService(string auth, int projectID, string serviceUrl, BoxCADServiceCADProgramEnum program) : base(auth, projectID, program, serviceUrl)
        {
        }
    }
}
