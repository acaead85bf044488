using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

// Reads DWFx packages: an OPC zip of XPS fixed pages (*.fpage) with their resource dictionaries, plus per page
// the DWF 2D graphics extension (<page>.w2x: elements with Refs="<fpage element names>", RenditionSync elements
// carrying text placement, others naming an object instance) and object definitions (*ObjectDefinition*.xml:
// Instance elements with id and Property name/value children). Each fixed page becomes one layer.
namespace DWFxParser
{
    public class GraphicsDictionary
    {
        public Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();

        public class Resource
        {
            public string Path;
            public byte[] Data;
        }
    }

    public class FontReference
    {
        public string FamilyName;
    }
}

namespace RalsaRo.DWG
{
    public static class DWFxParser
    {
        public class GraphicsExtensions2D
        {
            public Dictionary<string, object> fpageNameLookup = new Dictionary<string, object>();
            public bool RenderPaths;
            public double PageHeight;

            public class RenditionSyncElement
            {
                public string StartPoint;
                public Geometry2D.Double2 StartPointTransformed;
                public string Text_HAlign;
                public bool Bold, Italic, Underline;
            }

            public class ObjectElement
            {
                public string Name;
            }
        }

        public class ObjectDefinitions
        {
            public Dictionary<string, Dictionary<string, string>> InstanceProperties = new Dictionary<string, Dictionary<string, string>>();
        }

        public class GraphicsDictionary : global::DWFxParser.GraphicsDictionary
        {
        }

        public static List<DWGElement> GetDWFxData(string file, out List<LoadDWG.DWGLayer> layers, Dictionary<string, string[]> arguments, bool scaleImages)
        {
            List<DWGElement> result = new List<DWGElement>();
            layers = new List<LoadDWG.DWGLayer>();
            string dir = Globals.GetTempFileName(null);
            ZipFile.ExtractToDirectory(file, dir);
            try
            {
                ObjectDefinitions definitions = new ObjectDefinitions();
                foreach (string def in Directory.GetFiles(dir, "*ObjectDefinition*.xml", SearchOption.AllDirectories))
                {
                    foreach (XElement instance in XDocument.Load(def).Descendants().Where(x => x.Name.LocalName == "Instance" && x.Attribute("id") != null))
                    {
                        definitions.InstanceProperties[instance.Attribute("id").Value] = instance.Descendants().Where(x => x.Name.LocalName == "Property")
                            .ToDictionary(x => (string)x.Attribute("name"), x => (string)x.Attribute("value"));
                    }
                }

                foreach (string page in Directory.GetFiles(dir, "*.fpage", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    XElement fixedPage = XDocument.Load(page).Root;
                    string pageDir = Path.GetDirectoryName(page);
                    GraphicsExtensions2D extensions = new GraphicsExtensions2D();
                    extensions.PageHeight = double.Parse(fixedPage.Attribute("Height").Value, Globals.nfi);
                    string w2x = Path.ChangeExtension(page, ".w2x");
                    if (File.Exists(w2x))
                        ReadGraphicsExtensions(XDocument.Load(w2x).Root, extensions);

                    GraphicsDictionary resources = new GraphicsDictionary();
                    foreach (XElement dictionary in fixedPage.Elements().Where(x => x.Name.LocalName == "FixedPage.Resources").Elements())
                    {
                        XElement entries = dictionary.Attribute("Source") == null ? dictionary : XDocument.Load(PartPath(dir, pageDir, dictionary.Attribute("Source").Value)).Root;
                        foreach (XElement entry in entries.Elements().Where(x => x.Attribute("ImageSource") != null))
                        {
                            string key = entry.Attributes().First(x => x.Name.LocalName == "Key").Value;
                            resources.Resources[key] = new GraphicsDictionary.Resource { Path = PartPath(dir, pageDir, entry.Attribute("ImageSource").Value) };
                        }
                    }

                    int layer = layers.Count;
                    layers.Add(new LoadDWG.DWGLayer { id = layer, name = Path.GetFileNameWithoutExtension(page) });
                    XpsDataParser.RenderTransform transform = new XpsDataParser.RenderTransform();
                    foreach (XElement element in fixedPage.Elements())
                    {
                        foreach (var xps in XpsDataParser.ParseElement(element, transform, extensions, definitions, resources, new Dictionary<string, global::DWFxParser.FontReference>(), pageDir))
                            xps.ToDWGElements(result, layer, false);
                    }
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
            return result;
        }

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
                foreach (string name in element.Attribute("Refs").Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    extensions.fpageNameLookup[name] = target;
            }
        }

        // Part names: absolute from the package root ("/Resources/a.png") or relative to the page
        static string PartPath(string packageDir, string pageDir, string uri)
        {
            uri = Uri.UnescapeDataString(uri);
            return uri.StartsWith("/") ? Path.Combine(packageDir, uri.TrimStart('/')) : Path.Combine(pageDir, uri);
        }
    }
}
