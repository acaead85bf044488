// Stand-in for the event argument types of the Microsoft.Toolkit web view (namespace
// Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT): the members BoxCommentWebView reads.
using System;

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    public enum WebErrorStatus
    {
        Unknown
    }

    public class WebViewControlNavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; }
        public WebErrorStatus WebErrorStatus { get; }
        public Uri Uri { get; }
    }

    public class WebViewControlScriptNotifyEventArgs : EventArgs
    {
        public string Value { get; }
    }

    public class WebViewControlDOMContentLoadedEventArgs : EventArgs
    {
    }

    public class WebViewControlNavigationStartingEventArgs : EventArgs
    {
    }
}
