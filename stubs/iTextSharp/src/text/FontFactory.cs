// Stand-in for iTextSharp.text.FontFactory (iTextSharp 5, not served here): a registry of TrueType/OpenType
// font files by full name, PostScript name and family name (case-insensitive), as DrawingPDFExporter uses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using SixLabors.Fonts;
using SixLabors.Fonts.WellKnownIds;

namespace iTextSharp.text
{
    public static class FontFactory
    {
        private static readonly Dictionary<string, string> pathByName = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<string>> namesByFamily = new Dictionary<string, List<string>>();

        public static string DefaultEncoding { get { return "Cp1252"; } }

        public static ICollection<string> RegisteredFonts { get { return pathByName.Keys; } }

        public static bool IsRegistered(string fontname)
        {
            string name = fontname.ToLowerInvariant();
            return pathByName.ContainsKey(name) || namesByFamily.ContainsKey(name);
        }

        public static void Register(string path)
        {
            FontDescription description = FontDescription.LoadDescription(path);
            string fullName = description.FontNameInvariantCulture.ToLowerInvariant();
            string family = description.FontFamilyInvariantCulture.ToLowerInvariant();
            string postScriptName = description.GetNameById(CultureInfo.InvariantCulture, KnownNameIds.PostscriptName);

            pathByName[fullName] = path;
            if (!string.IsNullOrEmpty(postScriptName))
            {
                pathByName[postScriptName.ToLowerInvariant()] = path;
            }

            List<string> names;
            if (!namesByFamily.TryGetValue(family, out names))
            {
                names = namesByFamily[family] = new List<string>();
            }
            if (!names.Contains(fullName))
            {
                names.Add(fullName);
            }
        }

        public static int RegisterDirectory(string dir)
        {
            return RegisterDirectory(dir, SearchOption.TopDirectoryOnly);
        }

        /// <summary>Registers the fonts of the system font directories.</summary>
        public static int RegisterDirectories()
        {
            var dirs = new List<string>
            {
                Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "C:/Windows", "Fonts"),
                "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".fonts"),
            };
            int count = 0;
            foreach (string dir in dirs)
            {
                if (Directory.Exists(dir))
                {
                    count += RegisterDirectory(dir, SearchOption.AllDirectories);
                }
            }
            return count;
        }

        private static int RegisterDirectory(string dir, SearchOption option)
        {
            int count = 0;
            foreach (string file in Directory.GetFiles(dir, "*", option))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                // iTextSharp also registers .ttc collections and .afm/.pfm Type 1 fonts; only .ttf
                // and .otf files count here.
                if (extension != ".ttf" && extension != ".otf")
                {
                    continue;
                }
                try
                {
                    Register(file);
                    count++;
                }
                catch (Exception)
                {
                    // An unreadable font file is skipped.
                }
            }
            return count;
        }

        public static Font GetFont(string fontname, float size, int style)
        {
            return GetFont(fontname, DefaultEncoding, false, size, style, null);
        }

        /// <summary>
        /// The registered font of that name; for a family name the member whose name matches the bold/italic style.
        /// A font that is not registered comes back with Familyname "unknown" and no BaseFont.
        /// </summary>
        public static Font GetFont(string fontname, string encoding, bool embedded, float size, int style, BaseColor color)
        {
            string name = fontname == null ? "" : fontname.ToLowerInvariant();
            List<string> names;
            if (namesByFamily.TryGetValue(name, out names))
            {
                // The plainest (shortest) member name of that style.
                string member = names.Where(n => ((n.Contains("bold") ? Font.BOLD : 0)
                    | (n.Contains("italic") || n.Contains("oblique") ? Font.ITALIC : 0)) == (style & Font.BOLDITALIC))
                    .OrderBy(n => n.Length).FirstOrDefault();
                // iTextSharp takes the first member of that style in registration order and clears
                // the matched bold/italic bits from the style; this stub takes the shortest name
                // and keeps the style, so those bits stay set.
                name = member ?? name;
            }

            string path;
            if (!pathByName.TryGetValue(name, out path) && (names == null || !pathByName.TryGetValue(names[0], out path)))
            {
                // iTextSharp first tries an unregistered name as one of the standard 14 built-in
                // Type 1 fonts; this stub returns the unknown font for it.
                return new Font(null, size, style, color);
            }
            return new Font(BaseFont.CreateFont(path, encoding, embedded, true, null, null), size, style, color);
        }
    }
}
