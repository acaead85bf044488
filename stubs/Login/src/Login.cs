// Stand-in for NordeBex.ClientLib.Login: the auth string of this stand-in is "<e-mail>:<token>".
namespace NordeBex.ClientLib
{
    public static class Login
    {
        public static string GetEMailPart(string auth)
        {
            int colon = auth.IndexOf(':');
            return colon < 0 ? auth : auth.Substring(0, colon);
        }
    }
}
