// Stand-in for NordeBex.ClientLib.UserLogin.LoginInfo (the result of a NordeBex sign-in).
namespace NordeBex.ClientLib.UserLogin
{
    public class LoginInfo
    {
        public string Auth;
        public string Environment;
    }
}
