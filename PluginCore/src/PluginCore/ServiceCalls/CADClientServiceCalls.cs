using System.Runtime.CompilerServices;
using System.Windows;
using PluginCore.RPC;

namespace PluginCore.ServiceCalls
{
    public static class CADClientServiceCalls
    {
        /// <summary>
        /// Asks the BIM service whether this plugin version may be used; false when not (told to the user when showMessage).
        /// </summary>
        public static bool ValidatePluginVersion(CADClient client, string version, bool showMessage)
        {
            // A null message means the version is accepted. Any text is the reason it is refused.
            string message = client.ValidatePluginVersion(version);
            if (message == null)
                return true;

            if (showMessage)
                ShowMessage(message);

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] // WPF is loaded only when a message is shown
        private static void ShowMessage(string message)
        {
            // Warning box with only an OK button. Which button was pressed is not read.
            MessageBox.Show(message, "Calbedex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
