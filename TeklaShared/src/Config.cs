/*
 * Supplies the plugin's version string to code in this assembly.
 */
using System.Windows.Forms;

namespace TeklaShared
{
    class Configurations
    {
        internal static string PluginVersion => "1.2.0";
    }
}
