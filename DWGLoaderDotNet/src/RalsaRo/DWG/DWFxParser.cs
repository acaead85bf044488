/*
 * Turns a DWFx package into drawing elements and layers. The package is unzipped into a temporary
 * directory. Object definitions and font family names are gathered for the whole package first.
 * Then each fixed page, in ordinal path order, gets its .w2x lookup and image resources read, and
 * its top-level elements go to XpsDataParser, which writes DWGElements tagged with the page's
 * layer index. The temporary directory is deleted afterwards, also when reading throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

// Reads DWFx packages: an OPC zip of XPS fixed pages (*.fpage) with their resource dictionaries, plus per page
// the DWF 2D graphics extension (<page>.w2x: elements with Refs="<fpage element names>", RenditionSync elements
// carrying text placement, others naming an object instance) and object definitions (*ObjectDefinition*.xml:
// Instance elements with id and Property name/value children). Glyphs get the family name of their font part
// (TrueType name table). Each fixed page becomes one layer.
namespace DWFxParser
{
    /// <summary>
    /// Image resources of one fixed page, keyed by the Key attribute of their dictionary entry.
    /// </summary>
    public class GraphicsDictionary
    {
        public Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();

        public class Resource
        {
            /// <summary>
            /// Full path inside the extracted package, as resolved by PartPath.
            /// </summary>
            public string Path;
            public byte[] Data;
        }
    }

    public class FontReference
    {
        /// <summary>
        /// Family name read from the font part's name table.
        /// </summary>
        public string FamilyName;
    }
}

namespace RalsaRo.DWG
{
    public static class DWFxParser
    {
        /// <summary>
        /// Per-page data: the lookup built from the page's .w2x part and the page height read from
        /// the fixed page.
        /// </summary>
        public class GraphicsExtensions2D
        {
            /// <summary>
            /// Maps each fpage element name listed in a Refs attribute to a RenditionSyncElement or
            /// an ObjectElement; a name listed again by a later element takes the later one.
            /// </summary>
            public Dictionary<string, object> fpageNameLookup = new Dictionary<string, object>();
            public bool RenderPaths;
            public double PageHeight;

            public class RenditionSyncElement
            {
                /// <summary>
                /// Raw StartPoint attribute text, null when the attribute is absent.
                /// </summary>
                public string StartPoint;
                public Geometry2D.Double2 StartPointTransformed;
                public string Text_HAlign;
                /// <summary>
                /// Each is false when its attribute is missing.
                /// </summary>
                public bool Bold, Italic, Underline;
            }

            public class ObjectElement
            {
                public string Name;
            }
        }

        public class ObjectDefinitions
        {
            /// <summary>
            /// Property name/value pairs per Instance id; a later Instance with the same id
            /// replaces the earlier one.
            /// </summary>
            public Dictionary<string, Dictionary<string, string>> InstanceProperties = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Adds nothing to the base type; it lets code in this namespace name the image dictionary
        /// without the global qualifier.
        /// </summary>
        public class GraphicsDictionary : global::DWFxParser.GraphicsDictionary
        {
        }

        /// <summary>
        /// Returns the elements of every page. Layers gets one entry per .fpage file, named after
        /// the file without its extension, with an id equal to its index in the list.
        /// </summary>
        public static List<DWGElement> GetDWFxData(string file, out List<LoadDWG.DWGLayer> layers, Dictionary<string, string[]> arguments, bool scaleImages)
        {
            List<DWGElement> result = new List<DWGElement>();
            layers = new List<LoadDWG.DWGLayer>();
            string dir = Globals.GetTempFileName(null);
            try
            {
                ZipFile.ExtractToDirectory(file, dir);
                ObjectDefinitions definitions = new ObjectDefinitions();
                foreach (string def in Directory.GetFiles(dir, "*ObjectDefinition*.xml", SearchOption.AllDirectories))
                {
                    // Matching by local name ignores XML namespaces; an Instance without an id
                    // attribute is skipped.
                    foreach (XElement instance in XDocument.Load(def).Descendants().Where(x => x.Name.LocalName == "Instance" && x.Attribute("id") != null))
                    {
                        // ToDictionary throws when one Instance has two Property elements with the
                        // same name or one without a name.
                        definitions.InstanceProperties[instance.Attribute("id").Value] = instance.Descendants().Where(x => x.Name.LocalName == "Property")
                            .ToDictionary(x => (string)x.Attribute("name"), x => (string)x.Attribute("value"));
                    }
                }

                Dictionary<string, global::DWFxParser.FontReference> fonts = new Dictionary<string, global::DWFxParser.FontReference>();
                // The pattern matches both .ttf and .odttf parts. Fonts are keyed by file name
                // alone, and a part whose name table yields no family is left out.
                foreach (string font in Directory.GetFiles(dir, "*.*ttf", SearchOption.AllDirectories))
                {
                    string family = ReadFamilyName(font);
                    if (family != null)
                        fonts[Path.GetFileName(font)] = new global::DWFxParser.FontReference { FamilyName = family };
                }

                // The ordinal sort fixes the layer order, e.g. 1.fpage, 10.fpage, 2.fpage, because
                // '.' sorts before '0'.
                foreach (string page in Directory.GetFiles(dir, "*.fpage", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    XElement fixedPage = XDocument.Load(page).Root;
                    string pageDir = Path.GetDirectoryName(page);
                    GraphicsExtensions2D extensions = new GraphicsExtensions2D();
                    // A page without a Height attribute stops the whole load with an exception.
                    extensions.PageHeight = double.Parse(fixedPage.Attribute("Height").Value, Globals.nfi);
                    string w2x = Path.ChangeExtension(page, ".w2x");
                    // A page without a .w2x part keeps an empty lookup.
                    if (File.Exists(w2x))
                        ReadGraphicsExtensions(XDocument.Load(w2x).Root, extensions);

                    GraphicsDictionary resources = new GraphicsDictionary();
                    foreach (XElement dictionary in fixedPage.Elements().Where(x => x.Name.LocalName == "FixedPage.Resources").Elements())
                    {
                        // A dictionary with a Source attribute is loaded from that part; otherwise
                        // its entries are inline.
                        XElement entries = dictionary.Attribute("Source") == null ? dictionary : XDocument.Load(PartPath(dir, pageDir, dictionary.Attribute("Source").Value)).Root;
                        // Only entries with an ImageSource are kept; an entry without any Key
                        // attribute throws at First.
                        foreach (XElement entry in entries.Elements().Where(x => x.Attribute("ImageSource") != null))
                        {
                            string key = entry.Attributes().First(x => x.Name.LocalName == "Key").Value;
                            resources.Resources[key] = new GraphicsDictionary.Resource { Path = PartPath(dir, pageDir, entry.Attribute("ImageSource").Value) };
                        }
                    }

                    int layer = layers.Count;
                    layers.Add(new LoadDWG.DWGLayer { id = layer, name = Path.GetFileNameWithoutExtension(page) });
                    // One transform object serves the whole page and is passed to every top-level
                    // element.
                    XpsDataParser.RenderTransform transform = new XpsDataParser.RenderTransform();
                    foreach (XElement element in fixedPage.Elements())
                    {
                        foreach (var xps in XpsDataParser.ParseElement(element, transform, extensions, definitions, resources, fonts, pageDir, null, dir))
                            xps.ToDWGElements(result, layer, false);
                    }
                }
            }
            finally
            {
                // Removes the extracted package whether parsing finished or threw.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            return result;
        }

        /// <summary>
        /// Every descendant with a Refs attribute becomes one shared target object. RenditionSync
        /// elements carry text placement and style; all others keep only their Name.
        /// </summary>
        static void ReadGraphicsExtensions(XElement w2x, GraphicsExtensions2D extensions)
        {
            foreach (XElement element in w2x.Descendants().Where(x => x.Attribute("Refs") != null))
            {
                object target;
                if (element.Name.LocalName == "RenditionSync")
                {
                    target = new GraphicsExtensions2D.RenditionSyncElement
                    {
                        StartPoint = (string)element.Attribute("StartPoint"),
                        Text_HAlign = (string)element.Attribute("Text_HAlign"),
                        Bold = (bool?)element.Attribute("Bold") ?? false,
                        Italic = (bool?)element.Attribute("Italic") ?? false,
                        Underline = (bool?)element.Attribute("Underline") ?? false
                    };
                }
                else
                {
                    target = new GraphicsExtensions2D.ObjectElement { Name = (string)element.Attribute("Name") };
                }
                // Refs="Path1 Glyphs2" makes both names point to the same object; repeated spaces
                // yield no empty names.
                foreach (string name in element.Attribute("Refs").Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    extensions.fpageNameLookup[name] = target;
            }
        }

        // Family name (name id 1) of a TrueType font part; an obfuscated one (.odttf) is first unmasked with the GUID of its name
        static string ReadFamilyName(string file)
        {
            byte[] font = File.ReadAllBytes(file);
            if (file.EndsWith(".odttf", StringComparison.OrdinalIgnoreCase))
            {
                // The N format gives 32 hex digits. Key bytes are taken from the last pair
                // backwards, so font byte 0 is XORed with the GUID's last byte and byte 15 with
                // its first, and bytes 16 to 31 repeat the same key.
                string guid = new Guid(Path.GetFileNameWithoutExtension(file)).ToString("N");
                for (int i = 0; i < 32; i++)
                    font[i] ^= Convert.ToByte(guid.Substring(30 - (i % 16) * 2, 2), 16);
            }
            // Big-endian 16-bit read, the byte order TrueType uses.
            Func<int, int> u16 = o => font[o] << 8 | font[o + 1];
            // u16(4) is the table count of the offset table; table records start at byte 12, 16
            // bytes each, with the table's 32-bit offset at +8.
            for (int t = 0; t < u16(4); t++)
            {
                int record = 12 + 16 * t;
                if (Encoding.ASCII.GetString(font, record, 4) != "name")
                    continue;
                int table = u16(record + 8) << 16 | u16(record + 10);
                // Name table layout: record count at +2, string storage offset at +4, then 12-byte
                // records from +6 with name id at +6, length at +8 and string offset at +10.
                for (int n = 0; n < u16(table + 2); n++)
                {
                    int r = table + 6 + 12 * n;
                    if (u16(r + 6) == 1)
                    {
                        int start = table + u16(table + 4) + u16(r + 10);
                        // Platform 1 (Macintosh) strings are read as single-byte ASCII, all others
                        // as UTF-16 big-endian. The first id-1 record wins whatever its language.
                        return (u16(r) == 1 ? Encoding.ASCII : Encoding.BigEndianUnicode).GetString(font, start, u16(r + 8));
                    }
                }
            }
            // Null when there is no name table or no id-1 record. A truncated font throws
            // IndexOutOfRangeException on a read past its end.
            return null;
        }

        // Part names: absolute from the package root ("/Resources/a.png") or relative to the page; none may lie outside the package
        internal static string PartPath(string packageDir, string pageDir, string uri)
        {
            // Unescaping first turns %20 into a space before the path is built. With packageDir
            // C:\t\x and pageDir C:\t\x\Documents\1\Pages, "../Resources/a.png" resolves to
            // C:\t\x\Documents\1\Resources\a.png and "/Resources/a.png" to C:\t\x\Resources\a.png.
            uri = Uri.UnescapeDataString(uri);
            string path = Path.GetFullPath(uri.StartsWith("/") ? Path.Combine(packageDir, uri.TrimStart('/')) : Path.Combine(pageDir, uri));
            // The appended separator keeps a sibling folder such as C:\t\x2 from passing the
            // prefix check.
            if (!path.StartsWith(Path.GetFullPath(packageDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("Part name outside the package: " + uri);
            return path;
        }
    }
}
