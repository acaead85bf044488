/*
 * Holds the choices the export wizard gathers for one upload, and turns the part of them that is
 * saved into an XML string and back. PackSelectionInfo writes the 3D view, the sheet list with its
 * discipline mapping, the base point, extra sheet parameters, the local format and path, the name
 * format index and PackedBoxSelections under one root element. UnpackSelectionInfo reads such a
 * string back into SheetMapping, ExtraSheetParameters, NameFormatIndex, ExportViewGuid,
 * BasePointGuid, LastUploadSheets, FileFormat, LocalPath and UnpackedBoxSelections. Wizard pages
 * share one instance, so a flag a page sets, such as OverWritten_Basepoint, changes what a later
 * unpack may replace.
 */
using RalsaRo;
using PluginCore;
using PluginCore.RPC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using Tekla2019.Upload.Wizard.Views;
using TeklaShared;
using TeklaShared.Common;
using View = Tekla.Structures.Drawing.View;

namespace Tekla2019.Upload.Wizard
{
    public class PublishingOptions
    {
        public class Level
        {
            public double Elevation;
            public string GUID;
            public int ID;
            public string Name;
        }

        public class SheetSelectionObject : Models.SelectionObject
        {
            public int ViewID;
            public View ActiveViewPort;

            public enum UpdateOperation { New, Update, Delete, Invalid }

            public UpdateOperation Operation;
            public string FileStorePath;
            public string FragmentExternalID;
            public string DrawingUniqueID;
            public string SheetNumber;
            public Drawing Drawing;
            public override string Name { get; set; }
        }

        public class ParameterMapping
        {
            public string DisciplineParameter;
            public string ConstantDiscipline;
            public string SubDisciplineParameter;

            /// <summary>
            /// Joins the three fields with semicolons in discipline, constant, sub-discipline
            /// order; a null field becomes empty text, so "A", null and "B" give "A;;B".
            /// </summary>
            public override string ToString()
            {
                return DisciplineParameter + ";" + ConstantDiscipline + ";" + SubDisciplineParameter;
            }
        }

        public class LevelMapping
        {
            public string TeklaElementID;
            public string CalbedexExternalID;
            public string NewName;
            public string DefaultDrawingID;
            public LevelUserTypeEnum LevelType;
            public double? Elevation;
        }

        private object mainWindow; // kept as object so the class loads where WPF is missing (Mono)
        public Views.ExportWizard MainWindow { get { return (Views.ExportWizard)mainWindow; } set { mainWindow = value; } }

        public bool Export3D = true;
        public List<SheetSelectionObject> Sheets = new List<SheetSelectionObject>();
        public List<LevelMapping> LevelMappings = new List<LevelMapping>();
        public List<BoxCADFile> BoxFiles = new List<BoxCADFile>();
        public Dictionary<string, string> ExistingUploads = new Dictionary<string, string>();
        /// <summary>
        /// Filled only by UnpackSelectionInfo from BoxSelection elements, keyed by name;
        /// PackSelectionInfo writes PackedBoxSelections instead, so one dictionary is read input
        /// and the other is written output.
        /// </summary>
        public Dictionary<string, string> UnpackedBoxSelections = new Dictionary<string, string>();
        public Dictionary<string, string> PackedBoxSelections = new Dictionary<string, string>();
        public int BuildingID = 1;
        public int BuildingBaseID = 1;
        public int BuildingModelID = 1;

        public TeklaClient GetService()
        {
            // Builds a new client on every call from the current Auth and CadEndpoint, so both
            // must be set before the first call.
            return new TeklaClient(this.Auth, this.CadEndpoint);
        }

        public List<Drawing> CachedDrawings { get; set; }

        /// <summary>
        /// False both when CachedDrawings was never set and when it is empty; Agenda uses it to
        /// enable the drawings option.
        /// </summary>
        public bool HasAnyDrawing => CachedDrawings != null && CachedDrawings.Any();

        public bool ExcludeUnchangedDrawings { get; set; }

        public bool LevelsAllowed { get; set; }
        
        public List<string> ExtraSheetParameters = new List<string>();

        public List<string> LastUploadSheets = new List<string>();
        public ParameterMapping SheetMapping = new ParameterMapping();
        public string FileFormat = "";
        public string LocalPath = "";

        public string Auth;
        public string BoxEndpoint;
        public string OldExternalID;
        public string OldFileId;
        public BoxCADSettings BoxSettings;
        public int? BoxUploadLogID;
        public int? BoxPackageSelectedID;
        public string BoxUploadLogMessage;

        public string CadEndpoint;
        public int SiteID;
        public int AdminSiteRightsID;
        public int BuildingType;
        public string SiteProxyUrl;
            
        /// <summary>
        /// UTF-8 bytes of ExternalID, recomputed on each read; GetBytes throws
        /// ArgumentNullException while ExternalID is null, so Get3DViewXElement needs it set first.
        /// </summary>
        public byte[] Salt => Encoding.UTF8.GetBytes(this.ExternalID);

        public string ExternalID;

        /// <summary>
        /// Attributes set through SetAttributeValue are left out when their value is null, so a
        /// missing mapping field or BasePoint just drops that attribute. The Sheet attributes use
        /// the XAttribute constructor, which throws on a null Name or DrawingUniqueID. md5Hash is
        /// written only when given, and UnpackSelectionInfo does not read it back.
        /// </summary>
        public string PackSelectionInfo(string md5Hash)
        {
            var root = new XElement("root");

            // The view element is written only when a 3D view id is set, because Get3DViewXElement
            // reads View3DID.Value.
            if (View3DID.HasValue)
            {
                var e = Get3DViewXElement();
                root.Add(e);
            }

            var sheetsGroupElement = new XElement("Sheets");
            sheetsGroupElement.SetAttributeValue("constantdiscipline", this.SheetMapping.ConstantDiscipline);
            sheetsGroupElement.SetAttributeValue("discipline", this.SheetMapping.DisciplineParameter);
            sheetsGroupElement.SetAttributeValue("subdiscipline", this.SheetMapping.SubDisciplineParameter);
            foreach (var sheet in Sheets)
            {
                var element = new XElement("Sheet");
                element.Add(new XAttribute("name", sheet.Name));
                element.Add(new XAttribute("guid", sheet.DrawingUniqueID));
                sheetsGroupElement.Add(element);
            }
            root.Add(sheetsGroupElement);

            var basepointElement = new XElement("BasePoint");
            // With no base point both attributes are null and the element is written empty, which
            // UnpackSelectionInfo reads back as a null BasePointGuid.
            basepointElement.SetAttributeValue("name", this.BasePoint?.Name);
            basepointElement.SetAttributeValue("guid", this.BasePoint?.Guid.ToString());
            root.Add(basepointElement);

            // Extras go directly under root, which is where UnpackSelectionInfo looks for them
            // through Root.Elements.
            foreach (var extra in ExtraSheetParameters)
            {
                var element = new XElement("SheetExtra");
                element.SetAttributeValue("name", extra);
                root.Add(element);
            }

            var localElement = new XElement("Local");
            localElement.SetAttributeValue("format", FileFormat);
            localElement.SetAttributeValue("path", LocalPath);
            root.Add(localElement);

            root.SetAttributeValue("nameformatidx", this.NameFormatIndex.ToString());

            // Each key becomes the name attribute, which UnpackSelectionInfo uses to drop
            // duplicates on read.
            foreach (var kvp in this.PackedBoxSelections)
            {
                var element = new XElement("BoxSelection");
                element.SetAttributeValue("name", kvp.Key);
                element.SetAttributeValue("selectedValue", kvp.Value);
                root.Add(element);
            }

            if (md5Hash != null) { root.SetAttributeValue("md5Hash", md5Hash); }

            return root.ToString();
        }

        /// <summary>
        /// Puts the value from ModelHelper.HashGuid, not the raw View3DID, into the guid attribute;
        /// UnpackSelectionInfo stores that value in ExportViewGuid. It reads View3DID.Value, so
        /// callers must check HasValue first, as PackSelectionInfo does.
        /// </summary>
        public XElement Get3DViewXElement()
        {
            var element = new XElement("ViewSelection");
            string teklaId = ModelHelper.HashGuid(View3DID.Value, Salt);
            element.SetAttributeValue("guid", teklaId);
            element.SetAttributeValue("name", View3DName);
            return element;
        }

        /// <summary>
        /// Clears ExtraSheetParameters and SheetMapping before anything else, so a null string, a
        /// string without a root element or one that fails to parse still leaves them empty. The
        /// other fields are set in order inside one try block. A parse error, or a missing
        /// attribute on a BoxSelection, ends the load at that point: values already read are kept,
        /// the rest are skipped, and nothing is reported.
        /// </summary>
        public void UnpackSelectionInfo(string s)
        {
            ExtraSheetParameters.Clear();
            SheetMapping = new ParameterMapping();

            if (s == null) return;

            // Find the start index of the xml without referencing namespace
            var idx = s.IndexOf("<root", StringComparison.Ordinal);
            // Any text before the first "<root" is dropped before parsing; a string without it
            // leaves every other field untouched.
            if (idx >= 0)
            {
                try
                {
                    s = s.Substring(idx);
                    XDocument doc = XDocument.Parse(s);

                    SheetMapping = new ParameterMapping();

                    // Sheets is searched at any depth and the first match wins; when it is absent,
                    // all three mapping fields stay null.
                    var sheets = doc.Descendants("Sheets").FirstOrDefault();
                    // Load the three possibilities for categorization
                    SheetMapping.ConstantDiscipline = sheets?.Attribute("constantdiscipline")?.Value;
                    SheetMapping.DisciplineParameter = sheets?.Attribute("discipline")?.Value;
                    SheetMapping.SubDisciplineParameter = sheets?.Attribute("subdiscipline")?.Value;

                    // Only direct children of root count; an extra without a name adds a null
                    // entry.
                    foreach (var e in doc.Root.Elements("SheetExtra"))
                    {
                        ExtraSheetParameters.Add(e.Attribute("name")?.Value);
                    }

                    var nameFormatIdAttribute = doc.Root?.Attribute("nameformatidx");
                    if (nameFormatIdAttribute != null && int.TryParse(nameFormatIdAttribute.Value, out var nameFormatId))
                    {
                        NameFormatIndex = nameFormatId;
                    }

                    // Only the guid is kept, in ExportViewGuid; View3DID and View3DName are not
                    // set from it.
                    var ViewSelection = doc.Descendants("ViewSelection").FirstOrDefault();
                    if (ViewSelection != null)
                    {
                        var guid = ViewSelection?.Attribute("guid")?.Value;
                        var name = ViewSelection?.Attribute("name")?.Value;

                        this.ExportViewGuid = guid;
                    }

                    // Load basepoint
                    var basepointElement = doc.Descendants("BasePoint").FirstOrDefault();
                    // Skipped once OverWritten_Basepoint is true, so a base point already picked
                    // on the Agenda page is not replaced by the stored one.
                    if (basepointElement != null && !OverWritten_Basepoint)
                    {
                        BasePointGuid = basepointElement.Attribute("guid")?.Value;
                    }

                    // Load any sheets
                    LastUploadSheets = new List<string>();
                    // The list is rebuilt on every successful parse; a Sheet element without a
                    // guid adds null.
                    foreach (var e in doc.Descendants("Sheet"))
                    {
                        LastUploadSheets.Add(e.Attribute("guid")?.Value);
                    }

                    // Load any local settings
                    var localElement = doc.Descendants("Local").FirstOrDefault();
                    if (localElement != null)
                    {
                        var format = localElement.Attribute("format");
                        var path = localElement.Attribute("path");

                        // A missing attribute resets the value to empty text rather than keeping
                        // the old one; with no Local element at all, both keep their values.
                        FileFormat = format != null ? format.Value : "";
                        LocalPath = path != null ? path.Value : "";
                    }

                    // load server side file format selection
                    UnpackedBoxSelections.Clear();
                    // Duplicate names keep the first value. An element missing name or
                    // selectedValue throws, the catch below swallows the error, and any later
                    // selections are not loaded.
                    foreach (XElement e in doc.Root.Elements("BoxSelection"))
                    {
                        if (!UnpackedBoxSelections.ContainsKey(e.Attribute("name").Value))
                        {
                            UnpackedBoxSelections.Add(e.Attribute("name").Value, e.Attribute("selectedValue").Value);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        public bool Publish;

        #region PackedByPackSelectionInfo

        /// <summary>
        /// Set by the Agenda page's Back and Commit; while it is true, UnpackSelectionInfo leaves
        /// BasePointGuid alone.
        /// </summary>
        public bool OverWritten_Basepoint;


        /// <summary>
        /// Filled from a stored selection or by Agenda's Back. Agenda's Commit compares the chosen
        /// point against it and asks before going on when they differ.
        /// </summary>
        public string BasePointGuid;

        public string ExportViewGuid;

        /// <summary>
        /// Written to and read from the nameformatidx attribute; it stays unchanged when the stored
        /// text is not an integer.
        /// </summary>
        public int NameFormatIndex;

        public string ModelName;

        #endregion

        public bool ExportMainDBE;
        public int? View3DID;
        public string View3DName;

        public List<Tekla.Structures.Model.ModelObject> ExportElements;
        public Tekla.Structures.Model.Model Model;
        public string FileGUID;
        public bool ExportSheets;

        public bool SurroundingsOnly;
        /// <summary>
        /// Set by Agenda's Commit to the chosen point, or to null; PackSelectionInfo stores its
        /// name and guid.
        /// </summary>
        public BasePoint BasePoint;
        public RalsaRo.Geometry3D.Double3 SharedOrigin;
    }
}
