// Stand-in for Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT.WebViewControlProcess (the out-of-process
// WWAHost that hosts the web views): the members CommentsShared and BoxCommentWebView call. Starts no process.
namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    public class WebViewControlProcess
    {
        public uint ProcessId { get; }

        public void Terminate()
        {
        }
    }
}
