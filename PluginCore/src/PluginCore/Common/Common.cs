using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PluginCore.Common
{
    public static class Common
    {
        /// <summary>
        /// Returns the image embedded in the calling assembly whose resource name ends with the given name, null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] // keeps the calling assembly the caller's
        public static ImageSource GetEmbeddedImage(string resourceName)
        {
            // The NoInlining attribute above matters here: this call must resolve to the assembly
            // that called this method.
            Assembly assembly = Assembly.GetCallingAssembly();
            // Resource names are namespace-qualified; the leading dot stops "a.png" from matching
            // "Res.data.png". The first match wins.
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + resourceName));
            if (name == null)
                return null;

            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                // OnLoad decodes the whole image now, so the frame stays usable after the stream
                // is disposed.
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
