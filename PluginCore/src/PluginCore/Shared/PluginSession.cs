using NordeBex.ClientLib.UserLogin;
using PluginCore.RPC;

namespace PluginCore.Shared
{
    /// <summary>
    /// State of the running plugin session, read by the logger.
    /// </summary>
    public static class PluginSession
    {
        /// <summary>
        /// Plain static fields, so there is one session per process and every caller shares it.
        /// </summary>
        public static string ApplicationName;
        public static string ApplicationVersion;
        public static string PluginVersion;
        public static CADServiceCommandsCADProgramEnum Plugin;
        public static LoginInfo LoginInfo; // null when not logged in
    }
}
