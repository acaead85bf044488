using System.Windows;
using PluginCore.Logging;

namespace PluginCore.Utilities
{
    // Internal: a public MessageBox here would make System.Windows.MessageBox ambiguous for callers importing both namespaces
    internal static class MessageBox
    {
        public static void ShowLogMessage(Logger.LogMessage logMessage, string title, MessageBoxButton button, MessageBoxImage image)
        {
            // A null title is shown as an empty caption.
            System.Windows.MessageBox.Show(logMessage.Message, title ?? string.Empty, button, image);
        }
    }
}
