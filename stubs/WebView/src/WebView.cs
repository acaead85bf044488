// Stand-in for Microsoft.Toolkit.Wpf.UI.Controls.WebView (the WPF EdgeHTML web view control): the members the
// comments call (BoxCommentWebView). Compile level: it shows no page and raises none of its events.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    public class WebView : FrameworkElement
    {
        private readonly List<string> _InitializeScripts = new List<string>();

        public WebView(WebViewControlProcess process)
        {
            Process = process;
        }

        public WebViewControlProcess Process { get; }
        public bool IsIndexedDBEnabled { get; set; }
        public bool IsJavaScriptEnabled { get; set; }
        public bool IsScriptNotifyAllowed { get; set; }

        public event EventHandler<WebViewControlScriptNotifyEventArgs> ScriptNotify;
        public event EventHandler<WebViewControlDOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<WebViewControlNavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<WebViewControlNavigationCompletedEventArgs> NavigationCompleted;

        public void AddInitializeScript(string script)
        {
            _InitializeScripts.Add(script);
        }

        public void Navigate(Uri source)
        {
        }

        /// <summary>
        /// Gives null at once in this stub; the real control calls the named script function in the
        /// page and returns its string result.
        /// </summary>
        public Task<string> InvokeScriptAsync(string scriptName, params string[] arguments)
        {
            return Task.FromResult<string>(null);
        }

        public void Close()
        {
        }
    }
}
