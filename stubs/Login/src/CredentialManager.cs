// Stand-in for NordeBex.ClientLib.UserLogin.CredentialManager (the NordeBex sign-in dialog).
// It shows no dialog: the login is the "Login" section ({"Auth": ..., "Environment": ...}) of
// Calbedex.settings.json beside the program; no file or no section means the login was cancelled (null).
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace NordeBex.ClientLib.UserLogin
{
    public class CredentialManager
    {
        public static CredentialManager Manager { get; } = new CredentialManager();

        public LoginInfo Login(string endpointUrl, IntPtr ownerHwnd)
        {
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calbedex.settings.json");
            if (!File.Exists(settingsFile))
                return null;

            return JObject.Parse(File.ReadAllText(settingsFile))["Login"]?.ToObject<LoginInfo>();
        }
    }
}
