using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RalsaRo.Geometry3D;
using PluginCore.RPC;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using Tekla2019.Upload.Wizard.Models;
using Tekla2019.Upload.Wizard.Views;
using TeklaShared.Common;

namespace Tekla2019.Upload.Wizard
{
    public class PublishingOptions
    {
        public Model Model;
        public string FileGUID;
        public BasePoint BasePoint;
        public bool SurroundingsOnly;
        public string ModelName;
        public int? View3DID;
        public string View3DName;
        public string Auth;
        public string BoxEndpoint;
        public string OldExternalID;
        public string OldFileId;
        public BoxCADSettings BoxSettings;
        public int? BoxUploadLogID = null;
        public int? BoxPackageSelectedID = null;
        public string BoxUploadLogMessage = null;


        public string CadEndpoint;

        public int SiteID;
        public int AdminSiteRightsID;
        public int BuildingType;

        public string ExternalID;
        public string BasePointGuid;
        public string ExportViewGuid;
        public Double3 SharedOrigin;

        public bool Publish;
        public TeklaClient GetService()
        {
            return new TeklaClient(Auth, CadEndpoint);
        }
        public bool ExportMainDBE = false;
        public bool Export3D = true;
        public List<ModelObject> ExportElements = null;

        public bool ExportSheets = false;
        public List<SheetSelectionObject> Sheets = new List<SheetSelectionObject>();
        public List<LevelMapping> LevelMappings = new List<LevelMapping>();

        public List<BoxCADFile> BoxFiles = new List<BoxCADFile>();

        public int BuildingID = 1;
        public int BuildingBaseID = 1;
        public int BuildingModelID = 1;

        public Dictionary<string, string> ExistingUploads = new Dictionary<string, string>();

        public List<Drawing> CashedDrawings { get; set; }
        public bool HasAnyDrawing => CashedDrawings != null && CashedDrawings.Any();

        public bool ExcludeUnchangedDrawings { get; set; }
        public bool LevelsAllowed { get; set; }

        public string SiteProxyUrl = null;

        public Dictionary<string, string> UnpackedBoxSelections = new Dictionary<string, string>();
        public Dictionary<string, string> PackedBoxSelections = new Dictionary<string, string>();


        public byte[] Salt => System.Text.Encoding.UTF8.GetBytes(ExternalID);

        public ExportWizard MainWindow { get; set; }

        #region Save selection/name settings
        public List<string> ExtraSheetParameters = new List<string>();
        public List<string> LastUploadSheets = new List<string>();
        public ParameterMapping SheetMapping = new ParameterMapping();
        public int NameFormatIndex = 0;
        public string FileFormat = "";
        public string LocalPath = "";

        public string PackSelectionInfo(string md5Hash)
        {
            XElement root = new XElement("root");

            if (View3DID.HasValue)
            {
                var xEl = Get3DViewXElement();
                root.Add(xEl);
            }

            //Sheets
            XElement el = new XElement("Sheets");
            el.SetAttributeValue("constantdiscipline", SheetMapping.ConstantDiscipline);
            el.SetAttributeValue("discipline", SheetMapping.DisciplineParameter);
            el.SetAttributeValue("subdiscipline", SheetMapping.SubDisciplineParameter);
            foreach(SheetSelectionObject s in Sheets)
            {
                XElement xSheet = new XElement("Sheet");
                xSheet.Add(new XAttribute("name", s.Name));
                xSheet.Add(new XAttribute("guid", s.DrawingUniqueID));

                el.Add(xSheet);
            }
            root.Add(el);

            var basePoint = new XElement("BasePoint");
            // For some reason this may be null
            basePoint.SetAttributeValue("name", BasePoint?.Name);
            basePoint.SetAttributeValue("guid", BasePoint?.Guid.ToString());
            root.Add(basePoint);
            //Other parameters
            foreach(var sParam in ExtraSheetParameters)
            {
                XElement el2 = new XElement("SheetExtra");
                el2.SetAttributeValue("name", sParam);
                root.Add(el2);
            }

            //Local
            var local = new XElement("Local");
            local.SetAttributeValue("format", FileFormat);
            local.SetAttributeValue("path", LocalPath);
            root.Add(local);

            root.SetAttributeValue("nameformatidx", NameFormatIndex.ToString());

            foreach (var pair in PackedBoxSelections)
            {
                var band = new XElement("BoxSelection");
                band.SetAttributeValue("name", pair.Key);
                band.SetAttributeValue("selectedValue", pair.Value);

                root.Add(band);
            }

            if (md5Hash != null) root.SetAttributeValue("md5Hash", md5Hash);
            return root.ToString();

        }

        public XElement Get3DViewXElement()
        {
            XElement el = new XElement("ViewSelection");
            var hashedID = ModelHelper.HashGuid(View3DID.Value, Salt);

            el.SetAttributeValue("guid", hashedID);
            el.SetAttributeValue("name", View3DName);

            return el;
        }

        /// <summary>
        /// Unpacks user settings of file
        /// </summary>
        /// <param name="s"></param>
        public void UnpackSelectionInfo(string s)
        {
            ExtraSheetParameters.Clear();
            SheetMapping = new ParameterMapping();
            if (s == null) return;

            //Remove log lines
            int idx = s.IndexOf("<root", StringComparison.Ordinal);
            if (idx < 0) return;

            s = s.Substring(idx);

            try
            {
                XDocument doc = XDocument.Parse(s);
                SheetMapping = new ParameterMapping();

                XElement xEls = doc.Descendants("Sheets").FirstOrDefault();

                SheetMapping.ConstantDiscipline =
                    xEls?.Attribute("constantdiscipline")?.Value;

                SheetMapping.DisciplineParameter =
                    xEls?.Attribute("discipline")?.Value;

                SheetMapping.SubDisciplineParameter =
                    xEls?.Attribute("subdiscipline")?.Value;

                foreach (var x in doc.Root.Elements("SheetExtra"))
                    ExtraSheetParameters.Add(x.Attribute("name")?.Value);

                var docRoot = doc.Root;
                var nameFormatIdx = docRoot?.Attribute("nameformatidx");
                if (nameFormatIdx != null)
                {
                    if (int.TryParse(nameFormatIdx.Value, out var idxVal)) NameFormatIndex = idxVal;
                }

                //Load previous selections
                var xViewEl = doc.Descendants("ViewSelection").FirstOrDefault();
                if (xViewEl != null)
                {
                    var guid = xViewEl?.Attribute("guid")?.Value;
                    var name = xViewEl?.Attribute("name")?.Value;

                    ExportViewGuid = guid;
                }

                var basePointEl = doc.Descendants("BasePoint").FirstOrDefault();
                if (basePointEl != null && !OverWritten_Basepoint)
                {
                    BasePointGuid = basePointEl.Attribute("guid")?.Value;
                }

                //sheets
                LastUploadSheets = new List<string>();
                foreach (var sEl in doc.Descendants("Sheet"))
                {
                    LastUploadSheets.Add(sEl.Attribute("guid")?.Value);
                }


                var localEl = doc.Descendants("Local").FirstOrDefault();
                if (localEl != null)
                {
                    var format = localEl.Attribute("format");
                    var path = localEl.Attribute("path");
                    FileFormat = format == null ? "" : format.Value;
                    LocalPath = path == null ? "" : path.Value;
                }

                UnpackedBoxSelections.Clear();
                foreach (var selection in doc.Root.Elements("BoxSelection"))
                {
                    if (!UnpackedBoxSelections.ContainsKey(selection.Attribute("name").Value))
                        UnpackedBoxSelections.Add(
                            selection.Attribute("name").Value, 
                            selection.Attribute("selectedValue").Value);
                }

            }
            catch (Exception e)
            {
                //No more parameters, ignore
            }
        }

        public bool OverWritten_Basepoint = false;
        #endregion

        #region Dataholders
        /// <summary>
        /// Inner class for accessing all model levels
        /// </summary>
        public class Level
        {
            public double Elevation;
            public string GUID;
            public int ID;
            public string Name;
        }

        /// <summary>
        /// Selection for export of sheets
        /// </summary>
        public class SheetSelectionObject : SelectionObject
        {
            public int ViewID;
            public View ActiveViewPort;

            public enum UpdateOperation
            {
                New, Update, Delete, Invalid
            }
            public UpdateOperation Operation = UpdateOperation.New;
            
            public string FileStorePath = null;

            public string FragmentExternalID;
            public string DrawingUniqueID;
            public string SheetNumber;

            public override string Name { get; set; }
            public Drawing Drawing;
        }

        /// <summary>
        /// Mapping for discipline sorting
        /// 
        /// On UI, instead of mapping this class to the UI, we export the data from UI
        /// to this class
        /// 
        /// This way it can be used for other parts like data persistence
        /// </summary>
        public class ParameterMapping
        {
            public string DisciplineParameter;
            public string ConstantDiscipline;
            public string SubDisciplineParameter;

            public override string ToString()
            {
                return DisciplineParameter + ";" + ConstantDiscipline + ";" + SubDisciplineParameter;
            }
        }

        /// <summary>
        /// Mapping for reveal mapping on model level
        /// </summary>
        public class LevelMapping
        {
            public string TeklaElementID;
            public string CalbedexExternalID;

            public string NewName;

            public string DefaultDrawingID;

            public LevelUserTypeEnum LevelType;
            public double? Elevation;
        }
        #endregion
    }
}
