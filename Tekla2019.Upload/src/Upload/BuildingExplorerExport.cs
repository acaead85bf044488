/*
 * Builds upload packages from a Tekla Structures model and its drawings, then sends them to a
 * remote service. TheExport drives the work. It checks site limits, writes the main model package
 * (3D file, properties, bounding volume, metadata) into one DbeFileCreator, and exports each
 * selected drawing through the external DWG exporter into a package of its own. Each drawing is
 * hashed and rendered to PDF, and every package is zipped with a manifest that each
 * DbeContentReference subclass adds its own element to. At most one content item per package is a
 * payload: it stays out of the zip and is uploaded into a server slot before the final Upload
 * call. Endpoints, the progress bar and the per-drawing file numbers live in static fields shared
 * across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Linq;
using RalsaRo.DWG;
using RalsaRo.DWG.Elements;
using static RalsaRo.DWG.LoadDWG;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using RalsaRo.Util;
using RalsaRo.Xml;
using Calbedex.Utilities.DrawingPDFExporter;
using NordeBex.ClientLib;
using RalsaRo.RPC;
using PluginCore.Interoperability;
using PluginCore.Logging;
using PluginCore.RPC;
using PluginCore.Utilities;
using TeklaShared;
using TeklaShared.Common;
using TeklaShared.Interoperability;
using TeklaShared.Types;
using TeklaShared.Upload;
using Tekla.Structures;
using Tekla.Structures.Datatype;
using Tekla.Structures.Drawing;
using Tekla.Structures.Drawing.UI;
using Tekla.Structures.Filtering;
using Tekla.Structures.Filtering.Categories;
using ViewType=PluginCore.RPC.ViewType;
using Tekla.Structures.Framework;
using Calbedex.Utilities;
using Tekla.Structures.Dialog;
using RalsaRo.Geometry;
using Tekla2019.Upload.Wizard;
using Color = System.Drawing.Color;
using Line = RalsaRo.DWG.Elements.Line;
using Microsoft.CSharp;
using Tekla.Structures.DrawingInternal;
using Transform=Tekla.Structures.Model.Transform;
using Point=Tekla.Structures.Geometry3d.Point;
using Vector=Tekla.Structures.Geometry3d.Vector;
using ContainerView=Tekla.Structures.Drawing.ContainerView;
using Double3=RalsaRo.Geometry3D.Double3;


namespace Tekla2019.Upload
{
    public partial class BuildingExplorerExport
    {

        /// <summary>
        /// Copies the chosen file entry's folder, master, area, status, upload log and package ids
        /// into a BoxUploadMetaData. Each property becomes a key/value pair of its
        /// PropertyDefinitionMasterID and DummyString. pdfFilePath is null when TheExport calls
        /// this for the main model package, and the sheet's PDF file name when ExportViews calls it
        /// for a drawing package.
        /// </summary>
        public static DbeDependencyFile ExportAppMetaData(string contentPath, BoxCADFile boxFile,
            string pdfFilePath, int? boxUploadLogID, int? boxPackageSelectedID)
        {
            var metadata = new BoxUploadMetaData
            {
                Filename = boxFile.Name,
                FolderID = boxFile.FolderID,
                MasterID = boxFile.MasterID,
                AreaFileID = boxFile.AreaFileID,
                Properties = boxFile.Properties.Select(p => new KeyValueIntString
                {
                    Key = p.PropertyDefinitionMasterID,
                    Value = p.DummyString
                }).ToList(),
                StatusCodeID = boxFile.SelectedStatusID,
                DbePdfFilePath = pdfFilePath,
                UploadLogID = boxUploadLogID,
                SelectedPackageID = boxPackageSelectedID
            };

            // One relative name serves as serializer element name, file name in contentPath and
            // manifest path. A second call into the same folder therefore replaces the earlier
            // file, and the returned reference keeps only this relative name so it matches the
            // path inside the zip.
            var appMetaDataFile = "appmeta.xml";
            var appMetaDataFilePath = Path.Combine(contentPath, appMetaDataFile);
            var serialized = new Serializer().Serialize(metadata, appMetaDataFile);
            var doc = new XDocument();
            doc.Add(serialized);
            doc.Save(appMetaDataFilePath);

            return new DbeDependencyFile(appMetaDataFile);
        }

        /// <summary>
        /// Matches a repeat token written as count*step, each side with an optional sign and
        /// optional decimal part, such as 3*2.5 or -2*.5; splitCoordinates uses it to tell repeat
        /// tokens from plain numbers.
        /// </summary>
        private static string operationPattern = @"[+-]?([0-9]*[.])?[0-9]+[*][+-]?([0-9]*[.])?[0-9]+";

        /// <summary>
        /// 700 * 1024 * 1024 = 734003200 bytes. TheExport compares it with the summed size of all
        /// zipped packages after packing, not with each package on its own.
        /// </summary>
        private const int MAX_DBE_UPLOAD_SIZE = 700 * 1024 * 1024;

        /// <summary>
        /// Set by ExportUsingWizard and handed to the result window; teklaWinIntPtr holds the main
        /// window handle that dialogs are centred on.
        /// </summary>
        private static Endpoints localEndPoints;
        private static IntPtr teklaWinIntPtr;
        public static string CADServiceEndpoint;
        public static string UserServiceEndpoint;
        public static string BoxServiceEndpoint;

        /// <summary>
        /// viewCounter hands a new number to each drawing the first time GetViewFileName sees it,
        /// and viewNameMap remembers it so the DWG, PDF and grid files of one drawing share a base
        /// name. DrawingCompare keys the map by drawing ID, so two Drawing objects for the same
        /// drawing share one number. Both are static, so numbering keeps growing across exports in
        /// the same process. Progress is created in the wizard's first options callback; TheExport
        /// sets its Width and shows it straight away, so it must be assigned before TheExport runs.
        /// </summary>
        private static int viewCounter = 1;
        internal static Dictionary<Drawing, int> viewNameMap = new Dictionary<Drawing, int>(new DrawingCompare());public static Tekla.Structures.Dialog.TeklaProgressBar Progress;

        /// <summary>
        /// Upload client whose timeout is given in minutes; TheExport passes 20, which becomes 20 *
        /// 60 * 1000 = 1200000 ms in TimeoutMilis.
        /// </summary>
        class ExtendedBinaryUploadClientTimeout : ExtendedBinaryUploadClient
        {
            public ExtendedBinaryUploadClientTimeout(string serviceUrl, int timeoutminutes)
                : base(serviceUrl)
            {
                TimeoutMilis = timeoutminutes*60*1000;
            }
        }

        /// <summary>
        /// Service client with the same minutes-to-milliseconds timeout as the upload client above;
        /// TheExport uses it for validation, slot creation and the final commit.
        /// </summary>
        class TeklaClientTimeout : TeklaClient
        {
            public TeklaClientTimeout(string auth, string serviceurl, int timeoutminutes)
                : base(auth, serviceurl)
            {
                TimeoutMilis = timeoutminutes*60*1000;
            }
        }

        /// <summary>
        /// Owns one package's working folder. Content files are written into ContentPath and listed
        /// in content. Save turns them into manifest.xml plus a zip at a fresh temp path stored in
        /// ZipFile. DisplayName, ExportID and the placement fields must be set before Save, because
        /// CreateManifest reads them. Dispose deletes the folder and the zip and swallows errors,
        /// so it can run after a failed export.
        /// </summary>
        internal class DbeFileCreator : IDisposable
        {
            public string DisplayName;
            public string ExportID;
            public Double3 Project2SharedOrigin;
            public double Project2SharedRotation;
            public Double3 Project2Dbe;
            public List<LevelInfo> Levels;
            public string ZipFile;
            public string GeoSelection;
            public string FileID;
            public string PdfFile;
            public string PayloadFile;
            public DrawingInfo DrawingInfo;

            public string ContentPath { get; private set; }
            /// <summary>
            /// Payload items are listed in the manifest but left out of the zip, because the upload
            /// sends them separately through PayloadFile. TheExport and ExportViews both throw
            /// before adding a second payload to one package.
            /// </summary>
            public List<DbeContentReference> content = new List<DbeContentReference>();
            /// <summary>
            /// Extra nodes appended under the manifest's tekla element. TheExport adds the 3D view
            /// node for the main package, and the base point nodes for every package.
            /// </summary>
            public List<XElement> TeklaNodes = new List<XElement>();

            public DbeFileCreator(String contentPath)
            {
                Init(contentPath);
            }

            /// <summary>
            /// Refuses an existing file or folder at the path, so a package never picks up content
            /// left over from another export; only then is the folder created and remembered.
            /// </summary>
            private void Init(String contentPath)
            {
                if (File.Exists(contentPath))
                {
                    throw new Exception("File already exists at specified path");
                }
                if (Directory.Exists(contentPath))
                {
                    throw new Exception("Directory already exists at specified path");
                }
                Directory.CreateDirectory(contentPath);
                ContentPath = contentPath;
            }

            /// <summary>
            /// GetTempFileName reserves a unique name by creating an empty file. Deleting that file
            /// frees the name so Init can create a folder there without hitting either existence
            /// check.
            /// </summary>
            public DbeFileCreator()
            {
                String f = Path.GetTempFileName();
                File.Delete(f);
                Init(f);
            }


            /// <summary>
            /// Writes manifest.xml. The root dbe element holds identity and placement. A tekla
            /// element holds the plugin and Tekla versions plus TeklaNodes. Then come one level
            /// element per LevelInfo and one element per content item, each built by that item's
            /// own CreateManifest with the same Project2Dbe.
            /// </summary>
            private void CreateManifest(string teklaversion)
            {
                XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
                XElement dbe = new XElement("dbe");
                doc.Add(dbe);
                // A unit separator character in the display name is written as a space, the same
                // treatment level names get below.
                dbe.SetAttributeValue("displayname", DisplayName.Replace((char) Constants.UNIT_SEPARATOR, ' '));
                dbe.SetAttributeValue("id", ExportID);
                // The package origin is the shared origin minus Project2Dbe rotated about Y by the
                // shared rotation. Example: shared origin (10,0,5), rotation 0 and Project2Dbe
                // (2,0,1) give (8,0,4), written with at most four decimals.
                dbe.SetAttributeValue("origin", (Project2SharedOrigin - Double4x4.CreateRotationY(Project2SharedRotation).TransformCoordinate(Project2Dbe)).ToString("0.####"));
                dbe.SetAttributeValue("rotation", Project2SharedRotation.ToString("0.000000", CultureInfo.InvariantCulture));
                dbe.SetAttributeValue("hashguids", "2");

                XElement teklaInfo = new XElement("tekla");
                teklaInfo.SetAttributeValue("plugin", Configurations.PluginVersion);
                teklaInfo.SetAttributeValue("tekla", teklaversion);
                foreach (XElement node in TeklaNodes)
                {
                    teklaInfo.Add(node);
                }
                teklaInfo.SetAttributeValue("project2dbetranslation", Project2Dbe.ToString("0.####"));
                dbe.Add(teklaInfo);

                if (Levels != null)
                {
                    foreach (LevelInfo level in Levels)
                    {
                        XElement element = new XElement("level");
                        dbe.Add(element);
                        element.SetAttributeValue("name", level.Name.Replace((char) Constants.UNIT_SEPARATOR, ' '));
                        element.SetAttributeValue("has3d", level.Has3D.ToString());
                        element.SetAttributeValue("externalid", level.ExternalID);
                        // Level elevations are written relative to the shared origin's Y. Example:
                        // a level at 12.5 with shared origin Y 2.5 is written as 10.
                        element.SetAttributeValue("elevation", (level.Elevation - Project2SharedOrigin.Y).ToString(CultureInfo.InvariantCulture));
                    }
                }


                foreach (DbeContentReference content in content)
                {
                    dbe.Add(content.CreateManifest(Project2Dbe));
                }

                doc.Save(Path.Combine(ContentPath, "manifest.xml"));
            }

            /// <summary>
            /// The manifest is written first, because it is packed together with the content files.
            /// Only non-payload items are zipped. Payload files stay in ContentPath, where the
            /// upload loop reads them, so the folder must survive until upload is done.
            /// </summary>
            internal void Save(string teklaversion)
            {
                Logger.Instance.Log("Saving dbe");
                CreateManifest(teklaversion);
                // GetTempFileName creates an empty file. Deleting it leaves a unique path with
                // nothing on it for OutputZipFile to create the zip at.
                ZipFile = Path.GetTempFileName();
                File.Delete(ZipFile);

                OutputZipFile dbefile = new OutputZipFile(ZipFile);

                foreach (DbeContentReference dbeContentReference in content.Where(x => !x.IsPayload))
                {
                    dbefile.PutFile(Path.Combine(ContentPath, dbeContentReference.FilePath),
                        dbeContentReference.FilePath);
                }

                dbefile.PutFile(Path.Combine(ContentPath, "manifest.xml"), "manifest.xml");
                dbefile.Close();
            }

            /// <summary>
            /// Removes the whole folder, payload files included, and the zip if it still exists;
            /// the upload loop may already have deleted it. Any exception is swallowed, so cleanup
            /// never replaces the result the caller is returning.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    Directory.Delete(ContentPath, true);
                    if (ZipFile != null && File.Exists(ZipFile))
                    {
                        File.Delete(ZipFile);
                    }
                }
                catch (Exception){}
            }
        }

        /// <summary>
        /// Base for every item listed in a package manifest. FilePath is relative to the package
        /// folder, and xTypeName names the manifest element. For a payload the manifest carries a
        /// placeholder filepath and puts the real file name in overridefilename, because the file
        /// is not inside the zip.
        /// </summary>
        public abstract class DbeContentReference
        {
            public string FilePath;
            public bool IsPayload;

            public DbeContentReference(string FilePath) : base()
            {
                this.FilePath = FilePath;
            }

            public abstract string xTypeName { get; }
            public virtual XElement CreateManifest(Double3 project2Dbe)
            {
                XElement x = new XElement(xTypeName);
                x.SetAttributeValue("filepath", IsPayload ? "<fragmentfile>" : FilePath);
                if (IsPayload)
                {
                    x.SetAttributeValue("overridefilename", Path.GetFileName(FilePath));
                }
                return x;
            }
        }
        /// <summary>
        /// Plain file in the package. It is used for appmeta.xml and, marked as payload, for the
        /// PDF of a drawing package.
        /// </summary>
        public class DbeDependencyFile : DbeContentReference
        {
            public override string xTypeName
            {
                get { return "dependencyfile"; }
            }

            public DbeDependencyFile(string FileName) : base(FileName)
            {
            }
        }
        /// <summary>
        /// Manifest entry for an exported DWG, together with the mapping from model coordinates to
        /// its 2D UV frame. Origin, XVec and YVec use the package axis order, where a model point
        /// (x,y,z) becomes (y,z,x). Links collects points on the drawing that refer to other
        /// drawings.
        /// </summary>
        public class DbeDwgFile : DbeContentReference
        {
            public override string xTypeName
            {
                get { return "dwgfile"; }
            }
            public bool Include;
            public bool Colors;
            public string ViewName;
            public string CalbedexName;
            public string ViewType;
            /// <summary>
            /// Written to the manifest only when it differs from the default 1.
            /// </summary>
            public int ViewScale = 1;
            private BoundingBoxUV BoundingBoxDWG;
            public Vector XVec;
            public Vector YVec;
            public Vector Origin;
            /// <summary>
            /// Null when no elevation is known; otherwise written as projectelevation, shifted by
            /// the Y of project2Dbe.
            /// </summary>
            public double? ProjectElevation;
            public string UniqueID;
            public string Discipline;
            public string SubDiscipline;
            public string AppMetaDataPath;

            public List<ViewLink> Links = new List<ViewLink>();

            /// <summary>
            /// One clickable point on the drawing: U and V lie in the drawing's UV frame,
            /// TargetUniqueID is the GUID of the referenced drawing, and Type is written only when
            /// not null.
            /// </summary>
            public class ViewLink
            {
                public double U, V;
                public string TargetUniqueID;
                public string Type;
            }

            public DbeDwgFile(string FileName, string UniqueID, BoundingBoxUV bb, Vector origin, Vector x, Vector y, double? projectElevation)
                : base(FileName)
            {
                this.BoundingBoxDWG = bb;
                this.Origin = origin;
                this.XVec = x;
                this.YVec = y;
                ProjectElevation = projectElevation;
                this.UniqueID = UniqueID;
            }

            public BoundingBoxUV BoundingBox
            {
                get
                {
                    return BoundingBoxDWG;
                }
            }

            /// <summary>
            /// Converts the point with ToMeter, reorders it to (y,z,x), subtracts Origin, and
            /// divides each axis dot product by that axis's squared length, so scaled axes give
            /// coordinates in drawing units. Example: XVec (2,0,0), YVec (0,2,0), zero Origin and a
            /// reordered point (4,6,0) give (8/4, 12/4) = (2,3). A zero-length axis makes the
            /// division give NaN or infinity.
            /// </summary>
            public Double2 Tekla2UV(double x, double y, double z)
            {
                Vector c = new Vector(x, y, z).ToMeter();
                c = new Vector(c.Y, c.Z, c.X);
                c = c.SubtractBy(Origin);
                return new Double2(XVec.Dot(c) / XVec.Dot(XVec), YVec.Dot(c) / YVec.Dot(YVec));
            }
            public Double2 Tekla2UV(Point p)
            {
                return Tekla2UV(p.X, p.Y, p.Z);
            }

            /// <summary>
            /// Adds view identity, discipline, axes and origin to the base element. The origin is
            /// shifted by project2Dbe to match the package frame written in the dbe origin
            /// attribute. xvec and yvec are directions, so they are written unshifted. All numbers
            /// use invariant culture with at most four decimals.
            /// </summary>
            public override XElement CreateManifest(Double3 project2Dbe)
            {
                var node = base.CreateManifest(project2Dbe);
                node.SetAttributeValue("viewname", this.ViewName.MakeXmlSafe());
                node.SetAttributeValue("daluxname", this.CalbedexName.MakeXmlSafe());
                node.SetAttributeValue("viewtype", this.ViewType.MakeXmlSafe());
                if( ViewScale != 1 )
                {
                    node.SetAttributeValue("viewscale",ViewScale);
                }
                node.SetAttributeValue("uniqueid", this.UniqueID.MakeXmlSafe());
                node.SetAttributeValue("discipline", this.Discipline.MakeXmlSafe());
                node.SetAttributeValue("subdiscipline", this.SubDiscipline.MakeXmlSafe());
                node.SetAttributeValue("colors", Colors.ToString());
                Point p = (Point)this.Origin + project2Dbe.ToPoint();
                node.SetAttributeValue("xvec", string.Format("{0} {1} {2}", this.XVec.X.ToString("0.####", CultureInfo.InvariantCulture), this.XVec.Y.ToString("0.####", CultureInfo.InvariantCulture), this.XVec.Z.ToString("0.####", CultureInfo.InvariantCulture)));
                node.SetAttributeValue("yvec", string.Format("{0} {1} {2}", this.YVec.X.ToString("0.####", CultureInfo.InvariantCulture), this.YVec.Y.ToString("0.####", CultureInfo.InvariantCulture), this.YVec.Z.ToString("0.####", CultureInfo.InvariantCulture)));
                node.SetAttributeValue("origin", string.Format("{0} {1} {2}", p.X.ToString("0.####", CultureInfo.InvariantCulture), p.Y.ToString("0.####", CultureInfo.InvariantCulture), p.Z.ToString("0.####", CultureInfo.InvariantCulture)));
                if (ProjectElevation.HasValue)
                {
                    // The Y of project2Dbe is the vertical component after the (y,z,x) reorder, so
                    // it is the only part added to an elevation.
                    node.SetAttributeValue("projectelevation", (ProjectElevation.GetValueOrDefault() + project2Dbe.Y).ToString(CultureInfo.InvariantCulture));
                }
                node.SetAttributeValue("include", Include.ToString());

                if (!string.IsNullOrWhiteSpace(AppMetaDataPath))
                {
                    node.SetAttributeValue("boxMetaDataPath", AppMetaDataPath);
                }

                // Each link becomes a Link child element; U and V go through SetAttributeValue,
                // which formats doubles independently of the current culture.
                foreach (ViewLink vl in Links)
                {
                    XElement linkNode = new XElement("Link");
                    linkNode.SetAttributeValue("u", vl.U);
                    linkNode.SetAttributeValue("v", vl.V);
                    linkNode.SetAttributeValue("uniqueid", vl.TargetUniqueID);
                    if (vl.Type != null)
                    {
                        linkNode.SetAttributeValue("type", vl.Type.MakeXmlSafe());
                    }
                    node.Add(linkNode);
                }
                return node;
            }
        }

        /// <summary>
        /// One view placed on a sheet. Min and Max are its sheet bounds, Origin, UVec and VVec map
        /// model space into the view, and Guid is a salted hash of the view ID filled in by
        /// GetViewPorts.
        /// </summary>
        public class ViewportInfo
        {
            public Tekla.Structures.Drawing.View Target;
            public bool Selected;
            public double Scale;
            public string Guid;
            public UV Min;
            public UV Max;

            public Vector Origin;
            public Vector UVec;
            public Vector VVec;

            /// <summary>
            /// Area of the Min/Max rectangle; e.g. Min (0,0) and Max (0.4,0.3) give 0.12.
            /// </summary>
            public double GetArea()
            {
                return (Max.U - Min.U)*(Max.V - Min.V);
            }

            /// <summary>
            /// Writes bounds, name, guid and axes. The origin is shifted by project2Dbe in the same
            /// way as DbeDwgFile, and selected is written only when true.
            /// </summary>
            public XElement GetXml(byte[] salt, Double3 project2Dbe)
            {
                XElement vp = new XElement("Viewport");
                vp.SetAttributeValue("min", Min.GetPoint());
                vp.SetAttributeValue("max", Max.GetPoint());
                vp.SetAttributeValue("name", Target.Name.MakeXmlSafe());
                vp.SetAttributeValue("guid", Guid);
                vp.SetAttributeValue("origin", ((Point)Origin + project2Dbe.ToPoint()).GetPoint());
                vp.SetAttributeValue("uvec", UVec.GetPoint());
                vp.SetAttributeValue("vvec", VVec.GetPoint());
                if (Selected)
                {
                    vp.SetAttributeValue("selected", Selected);
                }
                return vp;
            }
        }

        /// <summary>
        /// A whole drawing sheet exported as DWG. It keeps all DbeDwgFile attributes, always has
        /// ViewType Sheet and Include true, and adds papermode, a number and one Viewport child per
        /// ViewportInfo. Target is the view whose coordinate system set the sheet mapping, or null
        /// when ExportSheet found no single such view. DrawingReferenceExtractor checks Target to
        /// choose how link points are placed.
        /// </summary>
        public class DbeSheetFile : DbeDwgFile
        {
            public override string xTypeName
            {
                get { return "dwgfile"; }
            }

            byte[] GuidSalt;
            public List<ViewportInfo> Viewports = new List<ViewportInfo>();
            public string Number;
            public BoundingBoxUV TitleBlocksBoundingBoxMeters;
            public DrawingTypeEnum Type;
            public Tekla.Structures.Drawing.View Target;

            public DbeSheetFile(string FileName, string UniqueID, BoundingBoxUV bb, Vector origin, Vector x, Vector y, double? projectElevation, byte[] guidsalt, string number)
                : base(FileName, UniqueID, bb, origin, x, y, projectElevation)
            {
                this.GuidSalt = guidsalt;
                this.Number = number;
                this.ViewType = "Sheet";
                this.Include = true;
            }

            /// <summary>
            /// Same projection as the base Tekla2UV, but against one viewport's Origin, UVec and
            /// VVec instead of the sheet's own frame.
            /// </summary>
            public Double2 Tekla2UV(Point revitcoords, ViewportInfo vp)
            {
                Vector x = revitcoords.ToMeter();
                x = new Vector(x.Y, x.Z, x.X);
                Vector p = new Vector((Point)vp.Origin);
                x = x.Subtract(p);

                Vector uvec = new Vector((Point)vp.UVec);
                double u = uvec.Dot(x) / uvec.Dot(uvec);
                Vector vvec = new Vector((Point)vp.VVec);
                double v = vvec.Dot(x) / vvec.Dot(vvec);
                return new Double2(u, v);
            }

            public override XElement CreateManifest(Double3 project2Dbe)
            {
                XElement element = base.CreateManifest(project2Dbe);
                element.SetAttributeValue("papermode", "True");
                element.SetAttributeValue("number", this.Number.MakeXmlSafe());
                foreach (ViewportInfo vp in Viewports)
                {
                    element.Add(vp.GetXml(GuidSalt, project2Dbe));
                }
                return element;
            }
        }
        
        /// <summary>
        /// Manifest entry for the 3D model file. It carries maxid, polycount and transparentarea
        /// (three decimals, invariant culture), plus an optional bounding volume given as XML text.
        /// </summary>
        internal class DbeDc3File : DbeContentReference
        {
            public DbeDc3File(string FileName, int maxId, int polycount, double transparentarea, string boundingvolume = null)
                : base(FileName)
            {
                this.maxId = maxId;
                this.polycount = polycount;
                this.transparentArea = transparentarea;
                this.boundingVolume = boundingvolume;
            }

            public override string xTypeName
            {
                get { return "dc3file"; }
            }

            private int maxId;
            private int polycount;
            private double transparentArea;
            private string boundingVolume = null;
            public string AppMetaDataPath;
            public override XElement CreateManifest(Double3 project2Dbe)
            {
                XElement element = base.CreateManifest(project2Dbe);
                element.SetAttributeValue("maxid", maxId);
                element.SetAttributeValue("polycount", polycount);
                element.SetAttributeValue("transparentarea", transparentArea.ToString("0.###", CultureInfo.InvariantCulture));
                if (boundingVolume != null)
                {
                    // boundingVolume must be one well-formed XML element, or XElement.Parse
                    // throws. TheExport passes the vertexbv string built by GetModelBV.
                    element.Add(XElement.Parse(boundingVolume));
                }
                if (!string.IsNullOrWhiteSpace(AppMetaDataPath))
                {
                    element.SetAttributeValue("boxMetaDataPath", AppMetaDataPath);
                }
                return element;
            }
        }

        /// <summary>
        /// Manifest entry for properties.xml, written by ExportProperties into the main model
        /// package.
        /// </summary>
        public class DbePropertiesReference : DbeContentReference
        {
            public override string xTypeName
            {
                get { return "propertiesreference"; }
            }


            public DbePropertiesReference(string Name) : base(Name)
            {
            }
        }

        /// <summary>
        /// Runs the DWG export application found under the Tekla binary folder and waits for it to
        /// finish. The output goes to a folder rather than a named file, so ExportSheet then picks
        /// up the produced dwg and renames it.
        /// </summary>
        public class DWGExporter : IExporter
        {
            private readonly string applicationName;
            private readonly string teklaBinDir;
            private readonly string dwgApplicationPath;

            public DWGExporter()
            {
                this.applicationName = "Dwg.exe";
                // The XSBIN advanced option gives the binary folder that the exporter path is
                // built from.
                Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption("XSBIN", ref this.teklaBinDir);
                this.dwgApplicationPath = Path.Combine(teklaBinDir,
                    "Applications\\Tekla\\Drawings\\DwgExport\\" + this.applicationName);
            }

            /// <summary>
            /// The command line names only the output directory and the setting file's base name.
            /// TheExport makes each drawing active with SetActiveDrawing before this runs. A
            /// missing executable throws DirectoryNotFoundException. An exception while starting or
            /// waiting is logged and turned into false.
            /// </summary>
            public bool Export(DrawingHandler handler, Drawing drawing, string filepath, SettingFile settingFile)
            {
                var settingFileName = "";
                if (!File.Exists(dwgApplicationPath))
                {
                    throw new DirectoryNotFoundException("dwg exporter could not be located in " + dwgApplicationPath);
                }

                settingFileName = Path.GetFileNameWithoutExtension(settingFile.FilePath);

                // For output path P and setting file S.ext the arguments read: export
                // outputDirectory="P" settingFile=S.
                var arguments = "export outputDirectory=\"" + filepath + "\"";
                arguments += " settingFile=" + settingFileName;

                try
                {
                    using (var process = new Process())
                    {
                        process.StartInfo.FileName = this.dwgApplicationPath;
                        process.StartInfo.Arguments = arguments;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.Start();
                        process.WaitForExit();
                    }
                    return true;
                }
                catch (Exception e)
                {
                    var eInfo = e.GetExceptionInfo();
                    Logger.Instance.Log(eInfo, e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Two Drawing objects are equal when their identifier IDs match. This lets viewNameMap key
        /// by drawing rather than by object instance.
        /// </summary>
        internal class DrawingCompare : IEqualityComparer<Drawing>
        {
            public bool Equals(Drawing x, Drawing y)
            {
                return x.GetIdentifier().ID == y.GetIdentifier().ID;
            }

            public int GetHashCode(Drawing obj)
            {
                return obj.GetIdentifier().GetHashCode();
            }
        }
       
       /// <summary>
       /// Manifest entry of type gridfile for the grid XML written by WriteGrid.
       /// </summary>
       internal class DbeGridReference : DbeContentReference
        {
            public override string xTypeName
            {
                get { return "gridfile"; }
            }
            public DbeGridReference(string Name) : base(Name)
            {
            }
        }

        /// <summary>
        /// Turns section marks, detail marks and view tags on a sheet into ViewLink entries of one
        /// DbeSheetFile. A tag's source drawing name is looked up among all drawing names. The
        /// first name found is replaced by that drawing's GUID, which becomes the link target.
        /// Points go into the sheet's mapped UV frame when the sheet has a Target view, and into
        /// plain sheet coordinates otherwise.
        /// </summary>
        internal class DrawingReferenceExtractor
        {
            private static readonly string drawingXmlType = "viewref";

            /// <summary>
            /// These values are compared with the integer read by reflection in ExtractSource;
            /// Extract asks only for the two source drawing name entries.
            /// </summary>
            [Flags]
            enum AttributeType
            {
                GR_DETAIL_NAME = 81,
                GR_SECTION_NAME = 82,
                GR_VIEW_NAME = 83,
                GR_DRAWING_NAME = 84,
                GR_SOURCE_DRAWING_NAME = 85,
                GR_SOURCE_DRAWING_NAME_WHEN_MOVED = 86,
                GR_PART_POSITION = 23,
            }

            private BuildingExplorerExport.DbeSheetFile _dwg;
            private readonly IDictionary<string, Drawing> _drawingLookup;

            internal DrawingReferenceExtractor(BuildingExplorerExport.DbeSheetFile dwg, IDictionary<string, Drawing> drawingLookup)
            {
                _dwg = dwg;
                _drawingLookup = drawingLookup;
            }

            internal void Extract(DrawingObject drawingObject, Tekla.Structures.Drawing.View parentView)
            {
                String uniqueId = null;
                // The parent view's display coordinate system, as a TransformationPlane, takes
                // mark points to global model coordinates in the mapped case. Object types other
                // than the three below produce no link.
                var systemConv = new Tekla.Structures.Model.TransformationPlane(parentView.DisplayCoordinateSystem);
                switch (drawingObject)
                {
                    // A section mark gives two links, one per end. The left end moves by minus the
                    // left width offset in U, the right end by plus the right width offset, and
                    // both move by minus the line length offset in V. Example: left point (1,2)
                    // with width offset 0.1 and length offset 0.05, all after ToMeter, becomes
                    // (0.9,1.95).
                    case SectionMark sectionMark:
                    {
                        var attributeType = drawingXmlType;
                        var viewrefContainers = GetTagContainers(sectionMark.Attributes.TagsAttributes);
                        uniqueId = ExtractContainerElements(viewrefContainers, AttributeType.GR_SOURCE_DRAWING_NAME, AttributeType.GR_SOURCE_DRAWING_NAME_WHEN_MOVED);
                        if (uniqueId != null)
                        {
                            Double2 l, r;
                            if (_dwg.Target != null)
                            {
                                Point pl = systemConv.TransformationMatrixToGlobal.Transform(sectionMark.LeftPoint);
                                Point pr = systemConv.TransformationMatrixToGlobal.Transform(sectionMark.RightPoint);
                                l = _dwg.Tekla2UV(pl);
                                r = _dwg.Tekla2UV(pr);
                            }
                            else
                            {
                                // Unmapped case: the point is converted from parentView into the
                                // view that contains it, converted with ToMeter, and its X and Y
                                // are used directly as U and V.
                                Point pl = Tekla.Structures.Drawing.Tools.DrawingCoordinateConverter.Convert(parentView, parentView.GetView(), sectionMark.LeftPoint).ToMeter();
                                Point pr = Tekla.Structures.Drawing.Tools.DrawingCoordinateConverter.Convert(parentView, parentView.GetView(), sectionMark.RightPoint).ToMeter();
                                l = new Double2(pl.X, pl.Y);
                                r = new Double2(pr.X, pr.Y);
                            }
                            l.X -= sectionMark.Attributes.LineWidthOffsetLeft.ToMeter();
                            l.Y -= sectionMark.Attributes.LineLengthOffset.ToMeter();
                            _dwg.Links.Add(new BuildingExplorerExport.DbeDwgFile.ViewLink
                            {
                                TargetUniqueID = uniqueId,
                                Type = attributeType,
                                U = l.X,
                                V = l.Y,
                            });
                            r.X += sectionMark.Attributes.LineWidthOffsetRight.ToMeter();
                            r.Y -= sectionMark.Attributes.LineLengthOffset.ToMeter();
                            _dwg.Links.Add(new BuildingExplorerExport.DbeDwgFile.ViewLink
                            {
                                TargetUniqueID = uniqueId,
                                Type = attributeType,
                                U = r.X,
                                V = r.Y,
                            });
                        }
                        break;
                    }
                    // A detail mark gives a single link at its label point, placed by the same
                    // mapped or unmapped rule as the section mark ends.
                    case DetailMark detailMark:
                    {
                        var attributeType = drawingXmlType;
                        var viewrefContainers = GetTagContainers(detailMark.Attributes.TagsAttributes);
                        uniqueId = ExtractContainerElements(viewrefContainers, AttributeType.GR_SOURCE_DRAWING_NAME, AttributeType.GR_SOURCE_DRAWING_NAME_WHEN_MOVED);
                        if (uniqueId != null)
                        {
                            Point p;
                            Double2 tekla2Uv;
                            if (_dwg.Target != null)
                            {
                                p = systemConv.TransformationMatrixToGlobal.Transform(detailMark.LabelPoint);
                                tekla2Uv = _dwg.Tekla2UV(p);
                            }
                            else
                            {
                                p = Tekla.Structures.Drawing.Tools.DrawingCoordinateConverter.Convert(parentView, parentView.GetView(), detailMark.LabelPoint).ToMeter();
                                tekla2Uv = new Double2(p.X, p.Y);
                            }

                            _dwg.Links.Add(new BuildingExplorerExport.DbeDwgFile.ViewLink
                            {
                                TargetUniqueID = uniqueId,
                                Type = attributeType,
                                U = tekla2Uv.X,
                                V = tekla2Uv.Y,
                            });
                        }
                        break;
                    }
                    // A view's own tag gives a single link at the average centre of its tag
                    // frames, placed by the same mapped or unmapped rule.
                    case Tekla.Structures.Drawing.View view:
                    {
                        var attributeType = drawingXmlType;
                        var viewrefContainers = GetTagContainers(view.Attributes.TagsAttributes);
                        uniqueId = ExtractContainerElements(viewrefContainers, AttributeType.GR_SOURCE_DRAWING_NAME, AttributeType.GR_SOURCE_DRAWING_NAME_WHEN_MOVED);
                        if (uniqueId != null)
                        {
                            Point tagPosition = ComputeTagPosition(viewrefContainers);
                            Double2 tekla2Uv;
                            if (_dwg.Target != null)
                            {
                                tekla2Uv = _dwg.Tekla2UV(tagPosition);
                            }
                            else
                            {
                                Point sheetpoint = Tekla.Structures.Drawing.Tools.DrawingCoordinateConverter.Convert(parentView, parentView.GetView(), tagPosition).ToMeter();
                                tekla2Uv = new Double2(sheetpoint.X, sheetpoint.Y);
                            }

                            _dwg.Links.Add(new BuildingExplorerExport.DbeDwgFile.ViewLink
                            {
                                TargetUniqueID = uniqueId,
                                Type = attributeType,
                                U = tekla2Uv.X,
                                V = tekla2Uv.Y,
                            });
                        }
                        break;
                    }
                }
            }

            /// <summary>
            /// Averages the centres of the axis-aligned boxes of the given tag frames; e.g. centres
            /// (0,0) and (4,2) give (2,1).
            /// </summary>
            private Point ComputeTagPosition(IList<ContainerElement> elements)
            {
                var points = new List<Point>();
                Point sum = new Point();
                foreach (var containerElement in elements)
                {
                    var center = containerElement.Frame.GetAxisAlignedBoundingBox().GetCenterPoint();
                    points.Add(center);
                    sum = sum + center;
                }
                return sum.DivideBy(points.Count);
            }


            /// <summary>
            /// Takes one source name per tag container, in container order, and returns the GUID
            /// text of the first name present in the lookup. It returns null when no name matches,
            /// so only drawings known to AddLinks' lookup can become link targets.
            /// </summary>
            private string ExtractContainerElements( IList<ContainerElement> containers, params AttributeType[] attributeTypes)
            {
                var sources = new List<string>();
                foreach (var containerElement in containers)
                {
                    var source = ExtractSource(containerElement, attributeTypes);
                    if (source != null)
                    {
                        sources.Add(source);
                    }
                }
                String uniqueSource = null;
                foreach (string source in sources)
                {
                    Drawing drawing;
                    if (_drawingLookup.ContainsKey(source) && _drawingLookup.TryGetValue(source, out drawing))
                    {
                        uniqueSource = drawing.GetIdentifier().GUID.ToString();
                        break;
                    }
                }
                return uniqueSource;
            }

            /// <summary>
            /// Filters the container to its PropertyElement entries, then tries each requested
            /// attribute type in the given order. For every element it reads PropertyType of the
            /// element's PropertyElementType by reflection, converts it to int and compares it with
            /// the attribute value. The first match returns the element's Value. Any exception is
            /// logged and treated as no source.
            /// </summary>
            private string ExtractSource(ContainerElement container, AttributeType[] attributeTypes)
            {
                try
                {
                    var propertyElements =
                        container.GetEnumerator().ToList<object>()
                            .Where(o => o is PropertyElement)
                            .Cast<PropertyElement>();
                    for (int i = 0; i < attributeTypes.Length; i++)
                    {
                        AttributeType attributeType = attributeTypes[i];
                        foreach (PropertyElement element in propertyElements)
                        {
                            var PropertyType = element.PropertyType;
                            // Binding flags include non-public, so the property is found even when
                            // it is not public; if it is still not found the element is skipped.
                            var prop = typeof(PropertyElement.PropertyElementType).GetProperty("PropertyType",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.NonPublic);
                            if (prop == null)
                            {
                                continue;
                            }
                            int result = (int) prop.GetValue(PropertyType);
                            if (result == (int)attributeType)
                            {
                                return element.Value;
                            }
                        }
                    }
                    return null;
                }
                catch ( Exception e )
                {
                    Logger.Instance.Log("Error",e);
                    return null;
                }
            }

            /// <summary>
            /// For section mark, detail mark and view mark tag attributes, returns the five tag
            /// contents TagA1 to TagA5 in that order; any other attribute type yields null.
            /// </summary>
            private static IList<ContainerElement> GetTagContainers(GenericAttributesBase attributesBase)
            {
                switch (attributesBase)
                {
                    case SectionMarkBase.SectionMarkTagsAttributes sectionMark:
                        return new List<ContainerElement>()
                        {
                            sectionMark.TagA1.TagContent,
                            sectionMark.TagA2.TagContent,
                            sectionMark.TagA3.TagContent,
                            sectionMark.TagA4.TagContent,
                            sectionMark.TagA5.TagContent,
                        };
                    case DetailMarkTagsAttributes detailMark:
                        return new List<ContainerElement>()
                        {
                            detailMark.TagA1.TagContent,
                            detailMark.TagA2.TagContent,
                            detailMark.TagA3.TagContent,
                            detailMark.TagA4.TagContent,
                            detailMark.TagA5.TagContent,
                        };
                    case Tekla.Structures.Drawing.View.ViewMarkTagsAttributes viewTags:
                        return new List<ContainerElement>()
                        {
                            viewTags.TagA1.TagContent,
                            viewTags.TagA2.TagContent,
                            viewTags.TagA3.TagContent,
                            viewTags.TagA4.TagContent,
                            viewTags.TagA5.TagContent,
                        };
                }
                return null;
            }
        }

        private partial class DbePropertyExport
        {
            private Tekla.Structures.Model.Model model;
            /// <summary>
            /// Set at the end of CreateExport so that a second call on the same instance throws.
            /// </summary>
            private bool used;
            private ArrayList IntegerProperties;
            private ArrayList DoubleProperties;
            private ArrayList StringProperties;
            public List<Tekla.Structures.Model.Part> Elements = new List<Tekla.Structures.Model.Part>();

            /// <summary>
            /// These are static and shared by every instance. Category ids from GetId therefore
            /// stay stable across exports in one process, and CreateEnums writes every entry these
            /// dictionaries hold at that time.
            /// </summary>
            private static int counter = 0;
            public static Dictionary<string, int> Categories = new Dictionary<string, int>();
            public static Dictionary<DataType, int> StorageTypes = new Dictionary<DataType, int>();
            public static Dictionary<DisplayUnit, int> DisplayUnitTypes = new Dictionary<DisplayUnit, int>();

            public DbePropertyExport(Tekla.Structures.Model.Model model)
            {
                this.model = model;
            }

            /// <summary>
            /// Builds the properties document in a fixed order. Storage types are registered first.
            /// Elements are written next, which registers categories as they appear. The enum
            /// tables come last, so every category id used by an element is present in its enum.
            /// </summary>
            public XDocument CreateExport(Element2ModelID elementId2ModelId, byte[] salt, List<Tekla.Structures.Model.ModelObject> exportElements)
            {
                if (used)
                {
                    throw new Exception("May not be called twice");
                }
                PopulateStorageType();
                XElement elements = CreateElements(elementId2ModelId, exportElements, salt);
                XElement enums = CreateEnums();
                XDocument doc = new XDocument();
                XElement dbe = new XElement("dbe");
                doc.Add(dbe);
                dbe.Add(enums);
                dbe.Add(elements);
                used = true;
                return doc;
            }

            /// <summary>
            /// Parses contentattributes_global.lst under the SYMEDHOME folder. Each non-comment
            /// line is split on whitespace: the second token puts the first token into the FLOAT,
            /// INTEGER or CHARACTER list, and the tokens after the name are kept in the result
            /// under that name. Reading stops after the line that starts with LBS_HIERARCHY, which
            /// is still parsed itself. A missing file is logged; any failure returns null and
            /// leaves the three lists unchanged.
            /// </summary>
            private Dictionary<string, string[]> ReadGlobalParameters()
            {
                ArrayList integerProperties = new ArrayList();
                ArrayList doubleProperties = new ArrayList();
                ArrayList stringProperties = new ArrayList();
                Dictionary<string, string[]> parameters = null;
                try
                {
                    string symedHome = "";
                    Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption("SYMEDHOME", ref symedHome);
                    string parameterFile = Path.Combine(symedHome, "TplEd\\settings\\contentattributes_global.lst");
                    if (!File.Exists(parameterFile))
                    {
                        throw new FileNotFoundException("Couldn't locate Tekla Parameter file at: " + parameterFile);
                    }
                    parameters = new Dictionary<string, string[]>();
                    using (StreamReader reader = new StreamReader(File.Open(parameterFile, FileMode.Open, FileAccess.Read)))
                    {
                        bool lastSection = false;
                        Regex whitespace = new Regex("\\s+");
                        while (reader.Peek() > 0 && !lastSection)
                        {
                            string line = reader.ReadLine()?.Trim();
                            // Lines starting with / are comment lines in this file and are
                            // skipped.
                            if (line == null || line.StartsWith("/"))
                            {
                                continue;
                            }
                            if (line.StartsWith("LBS_HIERARCHY"))
                            {
                                lastSection = true;
                            }
                            string[] parts = whitespace.Split(line);
                            switch (parts[1])
                            {
                                case "FLOAT":
                                    doubleProperties.Add(parts[0]);
                                    break;
                                case "INTEGER":
                                    integerProperties.Add(parts[0]);
                                    break;
                                case "CHARACTER":
                                    stringProperties.Add(parts[0]);
                                    break;
                            }
                            // A name that appears again overwrites its earlier entry.
                            parameters[parts[0]] = parts.SubArray(1, 8);
                        }
                    }
                    // The lists are stored only after the whole file was read, so a partly read
                    // file never replaces them.
                    DoubleProperties = doubleProperties;
                    IntegerProperties = integerProperties;
                    StringProperties = stringProperties;
                    return parameters;
                }
                catch (FileNotFoundException e)
                {
                    Logger.Instance.Log("File not found", e);
                }
                catch (Exception)
                {
                }
                return null;
            }

            /// <summary>
            /// Registers an id for String, Integer and Double by asking Properties for each type's
            /// storage id; existing entries are kept, so this runs its lookups once per process.
            /// </summary>
            private void PopulateStorageType()
            {
                if (!StorageTypes.ContainsKey(DataType.String))
                {
                    StorageTypes[DataType.String] = Properties.GetStorageType(typeof(string));
                }
                if (!StorageTypes.ContainsKey(DataType.Integer))
                {
                    StorageTypes[DataType.Integer] = Properties.GetStorageType(typeof(int));
                }
                if (!StorageTypes.ContainsKey(DataType.Double))
                {
                    StorageTypes[DataType.Double] = Properties.GetStorageType(typeof(double));
                }
            }

            /// <summary>
            /// Writes the category, storagetype and displayunittype tables in that order, followed
            /// by the groups from Properties.
            /// </summary>
            private XElement CreateEnums()
            {
                XElement enums = new XElement("enums");
                enums.Add(CreateEnum<string>(Categories, "category"));
                enums.Add(CreateEnum<DataType>(StorageTypes, "storagetype"));
                enums.Add(CreateEnum<DisplayUnit>(DisplayUnitTypes, "displayunittype"));
                enums.Add(Properties.CreateGroups());
                return enums;
            }

            /// <summary>
            /// Each dictionary pair becomes an e element whose n is the key's text and whose id is
            /// the value; e.g. Beam mapped to 0 gives n="Beam" id="0".
            /// </summary>
            private XElement CreateEnum<T>(Dictionary<T, int> dict, string enumName)
            {
                XElement enumElement = new XElement("enum");
                enumElement.Add(new XAttribute("name", enumName));
                foreach (KeyValuePair<T, int> entry in dict)
                {
                    XElement e = new XElement("e");
                    e.Add(new XAttribute("n", entry.Key.ToString()));
                    e.Add(new XAttribute("id", entry.Value.ToString()));
                    enumElement.Add(e);
                }
                return enumElement;
            }

            /// <summary>
            /// Reads the distance_decimals setting into Properties.Modelprecision before any
            /// property is formatted. A MissingMethodException there is printed and rethrown. Each
            /// model object then becomes an e element with its category id, NAME report property,
            /// model id from elementId2ModelId, GUID and property children. If reading properties
            /// fails, the element keeps the children added before the failure.
            /// </summary>
            private XElement CreateElements(Element2ModelID elementId2ModelId, IReadOnlyList<Tekla.Structures.Model.ModelObject> exportElements, byte[] salt)
            {
                XElement elements = new XElement("elements");
                try
                {
                    Tekla.Structures.Datatype.Settings.TryGetValue("distance_decimals", out Properties.Modelprecision);
                }
                catch (MissingMethodException e)
                {
                    ModelHelper.DebugPrint(e.Message);
                    throw;
                }
                foreach (Tekla.Structures.Model.ModelObject modelObject in exportElements)
                {
                    string name = "";
                    modelObject.GetReportProperty("NAME", ref name);
                    XElement element = new XElement("e");
                    element.Add(new XAttribute("cat", GetId(modelObject)));
                    element.Add(new XAttribute("n", name));
                    element.Add(new XAttribute("mid", elementId2ModelId.ConvertToModelID(modelObject.Identifier.ID, false)));
                    element.Add(new XAttribute("guid", modelObject.Identifier.GUID.ToString()));
                    try
                    {
                        foreach (Properties.PropertyItem property in Properties.GetProperties(modelObject))
                        {
                            element.Add(property.ToXElement());
                        }
                    }
                    catch (Exception)
                    {
                    }
                    elements.Add(element);
                }
                return elements;
            }

            /// <summary>
            /// Prefix and start number joined by a space; e.g. prefix B and start 1 give "B 1".
            /// </summary>
            private string FormatNumberSeries(Tekla.Structures.Model.NumberingSeries series)
            {
                return series.Prefix + " " + series.StartNumber.ToString();
            }

            /// <summary>
            /// Creates a Parameter per table key from the first three values in the lookup; a key
            /// that is not in the lookup throws KeyNotFoundException.
            /// </summary>
            private List<Parameter> ReadParameters(Hashtable parameterTable, Dictionary<string, string[]> lookup)
            {
                List<Parameter> parameters = new List<Parameter>();
                foreach (DictionaryEntry entry in parameterTable)
                {
                    string name = (string)entry.Key;
                    string[] values = lookup[name];
                    parameters.Add(new Parameter(name, values[0], values[1], values[2]));
                }
                return parameters;
            }

            /// <summary>
            /// Returns millimetres whatever text is given.
            /// </summary>
            private DisplayUnit GetDUT(string pval)
            {
                return DisplayUnit.DUT_MILLIMETERS;
            }

            /// <summary>
            /// Classifies a boxed value and returns its size. A double gives Double and 8 bytes, an
            /// int gives Integer and 4, and a string gives String and its character count, e.g.
            /// "abc" gives 3. Any other type, or an exception in a branch, gives None and 1025.
            /// pvalue must not be null, because GetType is called on it.
            /// </summary>
            private int GetValueSize(ref object pvalue, out DataType dataType)
            {
                Type type = pvalue.GetType();
                if (type == typeof(double))
                {
                    try
                    {
                        double value;
                        double.TryParse(pvalue.ToString(), out value);
                        dataType = DataType.Double;
                        return BitConverter.GetBytes(value).Length;
                    }
                    catch (Exception e)
                    {
                        ModelHelper.DebugPrint(e.Message);
                    }
                }
                else if (type == typeof(int))
                {
                    try
                    {
                        int value;
                        int.TryParse(pvalue.ToString(), out value);
                        dataType = DataType.Integer;
                        return BitConverter.GetBytes(value).Length;
                    }
                    catch (Exception e)
                    {
                        ModelHelper.DebugPrint(e.Message);
                    }
                }
                else if (type == typeof(string))
                {
                    try
                    {
                        dataType = DataType.String;
                        return pvalue.ToString().ToCharArray().Length;
                    }
                    catch (Exception e)
                    {
                        ModelHelper.DebugPrint(e.Message);
                    }
                }
                dataType = DataType.None;
                return 1025;
            }

            private int GetId(DataType dataType)
            {
                return GetId<DataType>(StorageTypes, dataType);
            }

            /// <summary>
            /// Categories are keyed by the runtime class name of the model object, so every Beam
            /// shares one id.
            /// </summary>
            private int GetId(Tekla.Structures.Model.ModelObject part)
            {
                return GetId(Categories, part);
            }

            private int GetId(DisplayUnit dut)
            {
                return GetId<DisplayUnit>(DisplayUnitTypes, dut);
            }

            private int GetId(string className)
            {
                return GetId<string>(Categories, className);
            }

            /// <summary>
            /// Switches on the argument's text, so it expects a Type: typeof(int) prints
            /// System.Int32 and maps to Integer. A plain value such as 5 prints as "5" and gives
            /// None.
            /// </summary>
            private DataType GetDataType<T>(T type)
            {
                switch (type.ToString())
                {
                    case "System.String":
                        return DataType.String;
                    case "System.Int32":
                        return DataType.Integer;
                    case "System.Double":
                        return DataType.Double;
                    case "System.Boolean":
                        return DataType.Boolean;
                    default:
                        return DataType.None;
                }
            }

            /// <summary>
            /// The first time a class name is seen, it gets the static counter's current value, and
            /// the counter is then incremented. Example: the first Beam gets 0, the first
            /// ContourPlate 1, and later Beams 0 again. Any exception gives -1.
            /// </summary>
            private int GetId(Dictionary<string, int> dict, Tekla.Structures.Model.ModelObject key)
            {
                try
                {
                    string typeName = key.GetType().Name;
                    if (!dict.ContainsKey(typeName))
                    {
                        dict[typeName] = counter++;
                    }
                    return dict[typeName];
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        //Writes to specified path
        public static DbeContentReference WriteGrid(Drawing drawing, PublishingOptions option, String path, DbeSheetFile dwgFile, Tekla.Structures.Drawing.View view)
        {
            // Names the file after the drawing's number with _grid.xml appended. It writes every
            // visible grid line of the view as a Line element, with start and end in the sheet's
            // UV frame at three decimals, and saves the file in path.
            string fileName = GetViewFileName(drawing, path, "_grid.xml");
            DbeGridReference reference = new DbeGridReference(fileName);
            var doc = new XDocument();
            //Create document node
            XElement gridXml = new XElement("grid");
            doc.Add(gridXml);

            // Grids whose Hideable state is hidden are skipped, so only grids shown on the drawing
            // are written.
            foreach (Grid grid in view.GetAllObjects(typeof(Grid))
                .ToList<Grid>()
                .Where(g => !((Tekla.Structures.Drawing.ModelObject)g).Hideable.IsHidden))
            {
                Type[] types =
                {
                    typeof(GridLine)
                };

                foreach (var gridLine in grid.GetObjects(types).ToList<GridLine>())
                {
                    // Label points are mapped with the sheet-level Tekla2UV, so grid lines share
                    // the sheet's Origin, XVec and YVec.
                    var start = dwgFile.Tekla2UV(gridLine.StartLabel.OffsetGridPoint);
                    var end = dwgFile.Tekla2UV(gridLine.EndLabel.OffsetGridPoint);

                    string startPoint = start.X.ToString("0.###", CultureInfo.InvariantCulture) + " " +
                                        start.Y.ToString("0.###", CultureInfo.InvariantCulture);
                    string endPoint = end.X.ToString("0.###", CultureInfo.InvariantCulture) + " " +
                                        end.Y.ToString("0.###", CultureInfo.InvariantCulture);

                    XElement lineElement = new XElement("Line");
                    gridXml.Add(lineElement);

                    // The start label's text is used unless it is null or empty, in which case the
                    // end label's text is used.
                    string name = gridLine.StartLabel.GridLabelText;
                    name = String.IsNullOrEmpty(name) ? gridLine.EndLabel.GridLabelText : name;

                    lineElement.SetAttributeValue("name", XmlUtilities.MakeXmlSafe(name, "\n"));
                    lineElement.SetAttributeValue("start", startPoint);
                    lineElement.SetAttributeValue("end", endPoint);
                }
            }

            doc.Save(Path.Combine(path, fileName));
            return reference;
        }

        
        /// <summary>
        /// Expands a grid coordinate string. A plain token adds its number. A count*step token adds
        /// count values, each one step further than the last value. Example: "0 3*2.5 10" gives 0,
        /// 2.5, 5, 7.5, 10. A repeat token reads the last entry, so it must follow at least one
        /// value. A fractional count such as 2.5 adds two values.
        /// </summary>
        private static double[] splitCoordinates(string gridCoordinateAtAxis)
        {
            List<double> dims = new List<double>();
            foreach (var item in gridCoordinateAtAxis.Split())
            {
                if (Regex.IsMatch(item, operationPattern))
                {
                    double prev = dims[dims.Count - 1];
                    var ops = item.Split(new[] { '*' });
                    var number = double.Parse(ops[0], CultureInfo.InvariantCulture);
                    var val = double.Parse(ops[1], CultureInfo.InvariantCulture);
                    for (int i = 1; i <= number; i++)
                    {
                        dims.Add(prev + val * i);
                    }
                }
                else
                {
                    dims.Add(double.Parse(item, CultureInfo.InvariantCulture));
                }
            }
            return dims.ToArray();
        }

        /// <summary>
        /// Splits on whitespace, giving one label per token.
        /// </summary>
        private static string[] splitLabels(string gridLabels)
        {
            return gridLabels.Split();
        }

 
        /// <summary>
        /// The base name is the drawing's number from viewNameMap, taken from viewCounter on first
        /// use. If that name plus the extension already exists in path, -0, -1 and so on are
        /// appended until a free name is found, e.g. 3.dwg, then 3-0.dwg, then 3-1.dwg. An error
        /// while probing is printed, and the last name tried is returned.
        /// </summary>
        internal static string GetViewFileName(Drawing drawing, string path, string extension)
        {
            int viewNameNumber;
            if (!(viewNameMap.TryGetValue(drawing, out viewNameNumber)))
            {
                viewNameNumber = viewCounter++;
                viewNameMap.Add(drawing, viewNameNumber);
            }
            string viewName = viewNameNumber.ToString();
            int i = 0;
            string viewFileName = viewName;
            try
            {
                while (System.IO.File.Exists(System.IO.Path.Combine(path, viewFileName + extension)))
                {
                    viewFileName = viewName + "-" + (i++).ToString();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return viewFileName + extension;
        }

        /// <summary>
        /// True for front, back and plan views whose view coordinate system Y axis has a Z
        /// component of exactly 0, i.e. lies horizontally; a null view gives false.
        /// </summary>
        internal static bool IsPlan(Tekla.Structures.Drawing.View view)
        {
            if (view == null)
                return false;
            else
                return (view.ViewType == Tekla.Structures.Drawing.View.ViewTypes.FrontView ||
                    view.ViewType == Tekla.Structures.Drawing.View.ViewTypes.BackView ||
                    view.ViewType == Tekla.Structures.Drawing.View.ViewTypes.PlanView) &&
                    view.ViewCoordinateSystem.AxisY.Z == 0;
        }

        /// <summary>
        /// Counts how many components of each display axis exceed 0.001 in magnitude. The view is
        /// mappable when neither axis has all three, so each axis is perpendicular to at least one
        /// model axis. Example: X (0.7,0.7,0) counts 2 and Y (0,0,1) counts 1, so the view is
        /// mappable; X (0.6,0.6,0.5) counts 3, so it is not.
        /// </summary>
        internal static bool IsMappable(Tekla.Structures.Drawing.View view)
        {
            int count = 0;
            count += (Math.Abs(view.DisplayCoordinateSystem.AxisX.X) > 0.001) ? 1 : 0;
            count += (Math.Abs(view.DisplayCoordinateSystem.AxisX.Y) > 0.001) ? 1 : 0;
            count += (Math.Abs(view.DisplayCoordinateSystem.AxisX.Z) > 0.001) ? 1 : 0;

            int countY = 0;
            countY += (Math.Abs(view.DisplayCoordinateSystem.AxisY.X) > 0.001) ? 1 : 0;
            countY += (Math.Abs(view.DisplayCoordinateSystem.AxisY.Y) > 0.001) ? 1 : 0;
            countY += (Math.Abs(view.DisplayCoordinateSystem.AxisY.Z) > 0.001) ? 1 : 0;
            return count < 3 && countY < 3;
        }

        private static DbeSheetFile WriteSheetFile(SettingFile settingFile, DrawingHandler handler, byte[] guidsalt, ContainerView view, int? forceViewportID, string daluxname, String path, out double? level, bool levelsAllowed)
        {
            // The DWG is named after the drawing's number. Links are added only when the export
            // produced a file. A null return reaches ExportViews, which turns it into an
            // exception.
            String filename = GetViewFileName(view.GetDrawing(), path, ".dwg");
            DbeSheetFile sheetFile = ExportSheet(settingFile, handler, path, filename, view, guidsalt, forceViewportID, daluxname, out level, levelsAllowed);
            if (sheetFile != null)
            {
                AddLinks(sheetFile, handler, view, guidsalt);
            }
            return sheetFile;
        }

        private static DbeSheetFile ExportSheet(SettingFile dwgSettingFile, DrawingHandler handler, string path, String filename, ContainerView container, byte[] guidsalt, int? forceViewportId, string daluxname, out double? level, bool levelsAllowed)
        {
            Drawing drawing = container.GetDrawing();
            String guid = drawing.GetIdentifier().GUID.ToString();
            BoundingBoxUV bb = new BoundingBoxUV(container.GetAxisAlignedBoundingBox());
            // Defaults used when no view sets the mapping: zero origin, X axis (1,0,0) and Y axis
            // (0,0,-1), before the (y,z,x) reorder below.
            Vector sheetorigin = new Vector(0, 0, 0);
            Vector xvec = new Vector(1, 0, 0);
            Vector yvec = new Vector(0, 0, -1);
            level = null;
            double? scale = null;
            Tekla.Structures.Drawing.View viewToComputeOrigin = null;
            bool keeptekla = false;
            bool sheetOriginComputed = false;
            // If the XS_EXPORT_DRAWING_TRY_TO_KEEP_LOCATION advanced option cannot be read,
            // keeptekla stays false and the defaults are kept.
            if (!Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption("XS_EXPORT_DRAWING_TRY_TO_KEEP_LOCATION",
                ref keeptekla))
            {
                keeptekla = false;
            }
            // For GA drawings with the option set, slab edge views are ignored. scale is taken
            // from the last other view visited, mappable or not. The first mappable view supplies
            // the origin (the container origin taken to global through that view's plane) and its
            // display axes multiplied by its scale, and it becomes Target. A later mappable view
            // resets the origin to zero and clears Target, while the axes keep the first view's
            // values.
            if (drawing is GADrawing)
            {
                foreach (Tekla.Structures.Drawing.View cview in container.GetAllViews().ToList<Tekla.Structures.Drawing.View>())
                {
                    if (keeptekla && cview.ViewType != Tekla.Structures.Drawing.View.ViewTypes.SlabEdgeView &&
                        cview.ViewType != Tekla.Structures.Drawing.View.ViewTypes.SlabEdgeLayoutView)
                    {
                        Tekla.Structures.Model.TransformationPlane plane =
                            new Tekla.Structures.Model.TransformationPlane(cview.DisplayCoordinateSystem);
                        bool mappable = IsMappable(cview);
                        scale = cview.Attributes.Scale;
                        if (!mappable)
                            continue;
                        if (!sheetOriginComputed)
                        {
                            sheetOriginComputed = true;
                            Point globalp = plane.TransformationMatrixToGlobal.Transform(container.Origin);
                            sheetorigin = new Vector(globalp.X, globalp.Y, globalp.Z);
                            xvec = cview.DisplayCoordinateSystem.AxisX.MultiplyBy(cview.Attributes.Scale);
                            yvec = cview.DisplayCoordinateSystem.AxisY.MultiplyBy(cview.Attributes.Scale);
                            viewToComputeOrigin = cview;
                        }
                        else
                        {
                            sheetorigin = new Vector(0, 0, 0);
                            viewToComputeOrigin = null;
                        }
                    }
                }
            }
            // The origin is converted with ToMeter, and origin and axes are reordered to (y,z,x),
            // matching Tekla2UV. The level is the origin's model Z, read before the reorder, and
            // only when the chosen Target is a plan view. The axes are not unit-converted because
            // they are directions multiplied by the scale.
            sheetorigin = sheetorigin.ToMeter();
            bb.ToMeter();
            level = viewToComputeOrigin != null && IsPlan(viewToComputeOrigin) ? sheetorigin.Z : (double?)null;
            sheetorigin = new Vector(sheetorigin.Y, sheetorigin.Z, sheetorigin.X);
            xvec = new Vector(xvec.Y, xvec.Z, xvec.X);
            yvec = new Vector(yvec.Y, yvec.Z, yvec.X);
            
            string outputPath;
            try
            {
                // Each drawing gets a fresh package folder from TheExport, so the first dwg file
                // found there is this export's output; it is renamed to the chosen file name. Any
                // failure is logged and the method returns null.
                var exporter = new DWGExporter();
                exporter.Export(handler, drawing, path, dwgSettingFile);


                String file = Directory.EnumerateFiles(path, "*dwg").FirstOrDefault();
                if (file == null)
                    throw new System.IO.FileNotFoundException("File not found");

                String dest = System.IO.Path.Combine(path, filename);
                System.IO.File.Move(file, dest);

                outputPath = dest;
            }
            catch (Exception e)
            {
                Logger.Instance.Log("Error", e);
                return null;
            }

            // The drawing GUID is the sheet's unique id, and the drawing name serves as both
            // number and view name. The scale is truncated to an int, or is 1 when no view set it.
            return new DbeSheetFile(System.IO.Path.GetFileName(outputPath), guid, bb, sheetorigin, xvec, yvec, level, guidsalt, drawing.Name.MakeXmlSafe())
                {
                    Colors = true,
                    ViewName = drawing.Name.MakeXmlSafe(),
                    CalbedexName = daluxname,
                    ViewScale = scale.HasValue ? (int) scale.Value : 1,
                    Target = viewToComputeOrigin
                };
        }

        /// <summary>
        /// Builds one ViewportInfo per view that has a containing view. Bounds come from the view's
        /// axis-aligned box after ToMeter. The containing view's origin is taken to global through
        /// the view's display plane, reordered to (y,z,x) and converted with ToMeter. The axes are
        /// multiplied by the view scale and reordered. Guid is a salted hash of the view ID.
        /// </summary>
        private static List<ViewportInfo> GetViewPorts(ContainerView container, byte[] salt)
        {
            List<ViewportInfo> lines = new List<ViewportInfo>();
            Drawing drawing = container.GetDrawing();
            foreach (Tekla.Structures.Drawing.View v in container.GetAllViews().ToList<Tekla.Structures.Drawing.View>())
            {
                Point sheetpoint = GetSheetOrigin(v);
                if (sheetpoint == null)
                    continue;
                Tekla.Structures.Geometry3d.AABB p = v.GetAxisAlignedBoundingBox();
                Point pmin = p.MinPoint.ToMeter();
                UV pvmin = new UV(pmin.X, pmin.Y);
                Point pmax = p.MaxPoint.ToMeter();
                UV pvmax = new UV(pmax.X, pmax.Y);
                double scale = v.Attributes.Scale;

                BoundingBoxUV viewBBox = MathUtils.ToMeter(new BoundingBoxUV(p));
                viewBBox.Min = viewBBox.Min * scale;
                viewBBox.Max = viewBBox.Max * scale;

                Point xvec = v.DisplayCoordinateSystem.AxisX;
                Point yvec = v.DisplayCoordinateSystem.AxisY;
                Tekla.Structures.Model.TransformationPlane plane =
                    new Tekla.Structures.Model.TransformationPlane(v.DisplayCoordinateSystem);
                Point p_1 = plane.TransformationMatrixToGlobal.Transform(sheetpoint);
                xvec = xvec.MultiplyBy(scale);
                yvec = yvec.MultiplyBy(scale);
                lines.Add(new ViewportInfo()
                {
                    Origin = new Vector(p_1.Y, p_1.Z, p_1.X).ToMeter(),
                    UVec = new Vector(xvec.Y, xvec.Z, xvec.X),
                    VVec = new Vector(yvec.Y, yvec.Z, yvec.X),
                    Min = pvmin, Max = pvmax,
                    Target = v,
                    Guid = ModelHelper.HashGuid(v.GetIdentifier().ID, salt),
                    Scale = scale
                });
            }
            return lines;
        }

        /// <summary>
        /// Returns the origin of the view that contains this one. It is null when there is none or
        /// when reading it throws, and GetViewPorts skips such views.
        /// </summary>
        private static Point GetSheetOrigin(Tekla.Structures.Drawing.ViewBase view)
        {
            try
            {
                return ((DrawingObject)view).GetView()?.Origin;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a name-to-drawing lookup over all drawings, keeping one drawing per name through
        /// DistinctBy. Every section mark, detail mark and nested view in each view of the sheet is
        /// then passed to the extractor, which appends links to file.
        /// </summary>
        private static void AddLinks(DbeSheetFile file, DrawingHandler handler, ContainerView container, byte[] guidsalt)
        {
            Dictionary<String, Drawing> drawingLookup = new Dictionary<string, Drawing>();
            foreach (Drawing d in handler.GetDrawings().ToList<Drawing>().DistinctBy(d => d.Name))
            {
                drawingLookup[d.Name] = d;
            }

            Type[] types =
            {
                typeof(SectionMark),
                typeof(DetailMark),
                typeof(Tekla.Structures.Drawing.View)
            };

            DrawingReferenceExtractor referenceExtractor = new DrawingReferenceExtractor(file, drawingLookup);
            foreach (Tekla.Structures.Drawing.View v in container.GetAllViews().ToList<Tekla.Structures.Drawing.View>())
            {
                foreach (DrawingObject o in v.GetAllObjects(types).ToList<DrawingObject>())
                {
                    referenceExtractor.Extract(o, v);
                }
            }
        }

        /// <summary>
        /// Writes properties.xml into the package folder with a single-use DbePropertyExport and
        /// returns its relative reference. TheExport passes the same Element2ModelID it gave the
        /// DC3Writer, so the mid values match the 3D file.
        /// </summary>
        public static DbePropertiesReference ExportProperties( Tekla.Structures.Model.Model model, byte[] guidsalt, string outputpath, Element2ModelID elementId2ModelId, List<Tekla.Structures.Model.ModelObject> exportElements )
        {
            string f = Path.Combine(outputpath, "properties.xml");
            DbePropertyExport de = new DbePropertyExport(model);
            XDocument propertiesDocument = de.CreateExport(elementId2ModelId, guidsalt, exportElements);
            propertiesDocument.Save(f);

            return new DbePropertiesReference("properties.xml");
        }

        public static bool ExportUsingWizard(Tekla.Structures.Model.Model model, NordeBex.ClientLib.UserLogin.LoginInfo loginInfo, Endpoints endPoints)
        {
            // The wizard starts with the login's auth. The static endpoints are set before
            // DualExport, because TheExport and the error report read CADServiceEndpoint.
            Tekla2019.Upload.Wizard.Views.ExportWizard wizard = new Tekla2019.Upload.Wizard.Views.ExportWizard();
            wizard.Options.Auth = loginInfo.Auth;

            localEndPoints = endPoints;

            //Reccord tekla winows instance for proper parenting
            teklaWinIntPtr = MainWindow.Frame.Handle;
            var teklaWin = ModalWindowHelper.Instance.GetWindowRectangle(teklaWinIntPtr);

            CADServiceEndpoint = endPoints.BIMServiceEndpoint;
            BoxServiceEndpoint = endPoints.BoxServiceEndpoint;
            wizard.SetModelContext(model);
            // The first callback receives the shared origin, configures the wizard, shows it and
            // creates the progress bar beside it once the dialog closes. The second callback is
            // passed as RefillOptions; DualExport uses its presence to allow REFILL_OPTIONS
            // results and user prompts during the export.
            var res = DualExport(
                model, sharedOrigin =>
                {
                    wizard.SetSharedOrigin(sharedOrigin);

                    wizard.SetBindingConfiguration(CADServiceEndpoint, BoxServiceEndpoint);

                    wizard.PWindow.BuildingSelection.Activate();
                    ModalWindowHelper.Instance.ShowDialogCentered(wizard, teklaWin?.Left, teklaWin?.Top);

                    Progress = new TeklaProgressBar("Exporting the selected drawings");
                    Progress.Left = (int) wizard.Left;
                    return wizard.Options;
                }, () =>
                {

                    ModalWindowHelper.Instance.ShowDialogCentered(wizard, teklaWin?.Left, teklaWin?.Top);

                    return wizard.Options;
                }
            );

            // The wizard is closed before the result is checked, so it is gone whether or not the
            // user published.
            wizard.Close();

            // A null result means the user closed the wizard without choosing to publish; no
            // result window is shown then.
            if (res == null)
            {
                return false;
            }
            Progress?.Close();

            showExportResult(res, wizard.Options.Auth, wizard.Options.BuildingID, wizard.Options);

            return true;
        }

        /// <summary>
        /// Shows the result window centred on the main window, carrying the auth, building id,
        /// endpoints and options for whatever it does next.
        /// </summary>
        private static void showExportResult(ExportResult res, string auth, int buildingId, PublishingOptions options)
        {

            if ( res != null )
            {
                var resultWindow = new Tekla2019.Upload.Wizard.Views.ResultWindow(auth, buildingId, localEndPoints,options);
                resultWindow.SetStatus(res);
                var teklaWin = ModalWindowHelper.Instance.GetWindowRectangle(MainWindow.Frame.Handle);
                ModalWindowHelper.Instance.ShowDialogCentered(resultWindow, teklaWin?.Left, teklaWin?.Top);
            }
        }

        private static ExportResult DualExport(Tekla.Structures.Model.Model model, Func<Double3, PublishingOptions> FillOptions, Func<PublishingOptions> RefillOptions = null)
        {
            // The model must have been saved, because the export needs its file name; otherwise a
            // message is shown and a failed result is returned.
            string modelFileName = Path.GetFileName(model.GetInfo().ModelPath);
            if (string.IsNullOrEmpty(modelFileName))
            {
                System.Windows.MessageBox.Show("Filename for project is currently undefined - you have to save the project before uploading.", "Error");
                return ExportResult.Failed(ExportStatus.FAILED, "Couldn't locate mode at path: " + modelFileName, null);
            }

            SiteRestrictions restrictions;
            // The model origin is the averaged centre of up to 100 beams, with its height set to
            // zero. It is negated below to become the project-to-package translation, so the
            // package is built around the model's own centre.
            Double3 modelOrigin = GetOriginPointWithinModel(model);
            Double3 sharedOrigin = Double3.Zero;
            double sharedRotation = 0;
            // Options are requested with a zero shared origin, because the real shared origin
            // depends on the base point the user picks in the wizard.
            PublishingOptions options = FillOptions(sharedOrigin);
            if (!options.Publish)
            {
                return null;
            }

            // Shared origin and rotation come from the selected base point. TheExport can prompt
            // and return REFILL_OPTIONS only when a refill callback was given.
            List<XElement> basePoints = GetBasePoints(options, out sharedOrigin, out sharedRotation);
            ExportResult result = TheExport(options, basePoints, sharedOrigin, sharedRotation, -modelOrigin, RefillOptions != null, out restrictions);
            Progress?.Close();

            // A result with no recorded steps gets PACKAGING, so the result window always has a
            // step to show.
            if (result != null && result.Steps.Count == 0)
            {
                result.Steps.Add(ExportSteps.PACKAGING);
            }

            try
            {
                // Failed and connection-error results are also reported to the server together
                // with the log file contents; any error while reporting is ignored so the original
                // result is still returned.
                if (result != null && (result.Status == ExportStatus.FAILED || result.Status == ExportStatus.CONNECTION_ERROR))
                {
                    new TeklaClient(options.Auth, CADServiceEndpoint).LogError(result.Message + "\n" + Logger.Instance.GetLogsFileContent());
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Runs the export in two phases. Phase one checks site limits and drawing counts, prepares
        /// the file list and an optional upload log entry, writes the main model package when
        /// ExportMainDBE is set, and exports each selected drawing into its own package. It then
        /// applies level mappings and zips every package. Phase two uploads the payloads into
        /// server slots and commits everything with one Upload call, trying up to three times. Once
        /// phase two starts, its finally block disposes every listed package.
        /// </summary>
        public static ExportResult TheExport(Tekla2019.Upload.Wizard.PublishingOptions options, List<XElement> xbasepoints, Double3 sharedOrigin, double sharedRotation, Double3 project2Dbe, bool canrefill, out SiteRestrictions restrictions)
        {

            Logger.Instance.Log("Uploading model");
            Tekla.Structures.Model.Model m = options.Model;
            Progress.Width = 300;
            Progress.Show();
            String modelName = ModelHelper.GetTeklaBaseName(options.Model);

            Logger.Instance.Log("User: " + Login.GetEMailPart(options.Auth) + 
                ", building: " + options.BuildingID + ", model: " + options.BuildingModelID +
                ", file: " + m.GetInfo().ModelName + 
                ",  version: " + Configurations.PluginVersion + ", Tekla version: " +
                Tekla.Structures.TeklaStructuresInfo.GetCurrentProgramVersion() + ", " +
                Tekla.Structures.TeklaStructuresInfo.GetBuildNumber());

            restrictions = new SiteRestrictions();

            int	polycount = 0;
            string vertexbv, sharedbv = null;


            var steps = new List<ExportSteps>();
            List<DrawingInfo> drawingInfos = new List<DrawingInfo>();
            Dictionary<string, LevelInfo> levelDictionary = new Dictionary<string, LevelInfo>();
            var levelInfos = new List<LevelInfo>();
            // Selections the user marked for deletion. The query is lazy. Their unique ids go to
            // validation and their fragment ids go with the final Upload call.
            var sheets = options.Sheets.Where(x => x.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Delete);

            // emptyDrawings maps fragment ids to names of drawings with no geometry.
            // currentDrawingsMd5Hashes maps a package FileID to its drawing hash for the packing
            // step.
            var emptyDrawings = new Dictionary<string, string>();
            var latestDrawingsMd5Hashes = new Dictionary<string, string>();
            var currentDrawingsMd5Hashes = new Dictionary<string, string>();
            DbeFileCreator dbeModelFile = null;

            List<DbeFileCreator> dbeFilesList = new List<DbeFileCreator>();

            bool shouldUploadBoxFile = false;

            try
            {
                var cadClient = options.GetService();

                // A null restriction object means the site limits cannot be checked, so the export
                // stops at once.
                restrictions = cadClient.GetSiteRestrictions(options.BuildingID, options.BuildingModelID);
                if (restrictions == null)
                {
                    return ExportResult.Failed(ExportStatus.FAILED, "Program error.\nSite restriction was null.", steps);
                }

                string exceededMessage;
                // The drawing limit is checked before any export work, so an over-limit selection
                // fails without creating files.
                if (ExceededMaxDrawings(options, restrictions, out exceededMessage))
                {
                    steps.Add(ExportSteps.EXPORTSHEETS);
                    return ExportResult.Failed(ExportStatus.FAILED, exceededMessage, steps);
                }

                for (int i = 1; i < 10; i += 2)
                {
                    Progress.Text = "Validating";
                    Progress.Value = (100 / i) * 10;
                }

                // When hidden upload is requested, the file list is fetched from the service and
                // validated against the deleted drawings before anything is exported. Validation
                // errors end the export. When refill is possible, the errors are shown in a
                // message box and REFILL_OPTIONS is returned.
                if (options.BoxSettings != null)
                {
                    if (options.BoxSettings.UploadAllHiddden)
                    {
                        Logger.Instance.Log("Getting Box files for hidden upload");
                        options.BoxFiles = GetBoxFilesForHiddenUpload(options);
                        
                        Logger.Instance.Log("Validating Box files");
                        var validationErrors = ValidateBoxUpload(options, sheets.Select(x => x.DrawingUniqueID).ToList());

                        if (validationErrors != null && validationErrors.Any())
                        {
                            if (canrefill)
                            {
                                System.Windows.MessageBox.Show("An error occurred while validating files:\n" + String.Join("\n", validationErrors), "Error");
                                return ExportResult.Failed(ExportStatus.REFILL_OPTIONS, String.Join("\n", validationErrors), steps);
                            }
                            return ExportResult.Failed(ExportStatus.FAILED, String.Join("\n", validationErrors), steps);
                        }
                    }
                    

                    shouldUploadBoxFile = options.BoxFiles.Any();

                    // A log entry is created only when files exist, the log box is enabled and no
                    // id was stored yet. The new id is kept in options, so a repeated export with
                    // the same options reuses it.
                    if (shouldUploadBoxFile && options.BoxSettings.ShowUploadLogTextBox 
                        && !options.BoxUploadLogID.HasValue)
                    {
                        var logEntryIDErrorTuple = CreateBoxUploadLogEntry(options, options.BoxUploadLogMessage);
                        if (logEntryIDErrorTuple.Item2 != null) //Check errors
                        {
                            if (canrefill)
                            {
                                System.Windows.MessageBox.Show(logEntryIDErrorTuple.Item2, "Error");
                                return ExportResult.Failed(ExportStatus.REFILL_OPTIONS, logEntryIDErrorTuple.Item2, steps);
                            }
                            return ExportResult.Failed(ExportStatus.FAILED, logEntryIDErrorTuple.Item2, steps);
                        }
                        else
                        {
                            options.BoxUploadLogID = logEntryIDErrorTuple.Item1;
                        }
                    }
                }

                Logger.Instance.Log("Generating export content");
                if (options.ExportMainDBE)
                {
                    // The main package folder is created even without 3D, because it must still
                    // carry the model's metadata file below.
                    dbeModelFile = new DbeFileCreator();

                    if (options.Export3D)
                    {
                        steps.Add(ExportSteps.EXPORT3D);
                        Tekla.Structures.Model.UI.View exportedView = ModelHelper.GetViewById(m, options.View3DID);
                        var element2ModelId = new Element2ModelID();
                        Logger.Instance.Log("Exporting 3D Model (" + exportedView?.Name + ")");
                        string modelPath = "model.dc3";
                        DC3Writer wr = new DC3Writer(m)
                        {
                            element2ModelId = element2ModelId
                        };
                        var vertices = new List<Point>();


                        // WriteFile returns the polygon count checked against restrictions below
                        // and fills vertices, which GetModelBV uses. ExportElements is passed by
                        // reference.
                        polycount = wr.WriteFile(ref options.ExportElements, System.IO.Path.Combine(dbeModelFile.ContentPath, modelPath), vertices, 1.0f, project2Dbe.ToPoint());

                        Logger.Instance.Log("Getting model BB");
                        // Passing -project2Dbe (the model origin) gives GetModelBV the offset from
                        // vertex space back to project space; 0.5 is the border added to each
                        // size.
                        GetModelBV(vertices, -project2Dbe, 0.5, sharedOrigin, sharedRotation, out vertexbv, out sharedbv);

                        // Parses a boundingbox element with center, size and rotation about Y, and
                        // grows the size by twice the offset on every axis. Four corner offsets
                        // are built from the grown size, halved, rotated and added to the centre,
                        // and the result is collected into an AABB. Example: offset 20 grows size
                        // (10,4,6) to (50,44,46).
                        Func<string, double, AABB> ParseBB = (xmlstring, offset) =>
                        {
                            XElement el = XElement.Parse(xmlstring);
                            if (el.Name.LocalName.ToLower() != "boundingbox")
                            {
                                throw new Exception("Unrecognized format: " + xmlstring);
                            }

                            Double3 ce = Double3.Parse(el.Attribute("center").Value);
                            Double3 sx = Double3.Parse(el.Attribute("size").Value) + new Double3(offset * 2, offset * 2, offset * 2);
                            Double4x4 rot = Double4x4.CreateRotationY(double.Parse(el.Attribute("rotation").Value, CultureInfo.InvariantCulture));
                            Double3[] pts =
                            {
                                new Double3(-sx.X, -sx.Y, -sx.Z),
                                new Double3(-sx.X, sx.Y, sx.Z),
                                new Double3(sx.X, 0, -sx.Z),
                                new Double3(sx.X, 0, sx.Z),
                            };

                            AABB box = new AABB();
                            foreach (Double3 p in pts)
                            {
                                box.Update(ce + rot.TransformCoordinate(p * 0.5));
                            }

                            return box;

                        };

                        // This model's box is padded by 20, so models that are merely close still
                        // count as overlapping.
                        var thisBB = ParseBB(sharedbv, 20);


                        if (canrefill)
                        {
                            //only check if we are in a refillable operation. i.e first upload
                            Logger.Instance.Log("Checking against building BB");
                            int intersections = 0, notintersections = 0;
                            // The selected model itself and models without a bounding volume are
                            // skipped, and unparsable volumes are ignored. The user is asked only
                            // when at least one other model was compared and none of them
                            // overlaps.
                            foreach (var buildingModelData in cadClient.GetBuildingModels(options.BuildingID))
                            {
                                if (options.BuildingModelID == buildingModelData.ID)
                                {
                                    continue;
                                }
                                if (string.IsNullOrEmpty(buildingModelData.MainUpload?.BoundingVolume))
                                {
                                    continue;
                                }

                                try
                                {
                                    var box = ParseBB(buildingModelData.MainUpload.BoundingVolume, 0);
                                    if (thisBB.Intersects(box))
                                    {
                                        intersections += 1;
                                    }
                                    else
                                    {
                                        notintersections += 1;
                                    }
                                }
                                catch (Exception e)
                                {
                                }

                            }
                            if (notintersections > 0 && intersections == 0)
                            {
                                if (System.Windows.MessageBox.Show("The exported model is placed away from the existing models. \n\nDo you want to cancel the export?\nClick 'Yes' to go back, or Click 'No' to export anyway.", "Distant model", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    return ExportResult.Failed(ExportStatus.REFILL_OPTIONS, "Model position",
                                        null);
                                }
                            }
                        }

                        steps.Add(ExportSteps.VALIDATION_COMPLEXITY);
                        Logger.Instance.Log("Checking restrictions");
                        // This export's polygons plus the site's used polygons must not exceed the
                        // maximum. Example: used 800, this export 400, maximum 1000 gives
                        // ceil(1200 * 100 / 1000 - 100) = 20% in the message.
                        if (polycount + restrictions.UsedBuildingPolygons > restrictions.MaxBuildingPolygons)
                        {
                            return ExportResult.Failed(ExportStatus.FAILED, "Export exceeds account model complexity by " +
                                Math.Ceiling(((polycount + restrictions.UsedBuildingPolygons) * 100d) / (double) restrictions.MaxBuildingPolygons - 100).ToString() +
                                "%\nAllowed building complexity for account: " + restrictions.MaxBuildingPolygons + " faces" +
                                "\nAlready exported: " + restrictions.UsedBuildingPolygons.ToString() + " faces" +
                                "\nCurrent export: " + polycount.ToString() + " faces" +
                                "\nReduce the 3D view complexity or detail level to get below the limit, reduce in another model - or request an account extension from Calbedex", steps);
                        }
                        steps.Add(ExportSteps.PROPERTIES);
                        Logger.Instance.Log("Exporting Properties");
                        // Properties are written only for a 3D export, using the same element map
                        // as the DC3Writer so their ids agree.
                        DbeContentReference exportedProperties = ExportProperties(m, options.Salt, dbeModelFile.ContentPath, element2ModelId, options.ExportElements);
                        dbeModelFile.content.Add(exportedProperties);

                        // The number of ids in the element map is written as maxid. At 16777216 or
                        // more the user is warned, but the export continues.
                        int digitnumber = element2ModelId.Count;
                        if (digitnumber >= 16777216)
                        {
                            System.Windows.MessageBox.Show("Your model is larger than currently supported. You might not be able to select all elements on handheld devices.", "Warning!", MessageBoxButton.OK);
                        }

                        var dc3file = new DbeDc3File(modelPath, digitnumber, polycount, 0, vertexbv);
                        // The 3D file is the package's payload: it is listed in the manifest, kept
                        // out of the zip and uploaded into its own slot.
                        dc3file.IsPayload = true;

                        if (dbeModelFile.content.Any(x => x.IsPayload))
                        {
                            throw new Exception("Main DBE file (" + dbeModelFile.FileID + ") content already contains an payload: " + dbeModelFile.content.First(x => x.IsPayload).FilePath + ". Cannot add: " + dc3file.FilePath);
                        }
                        dbeModelFile.content.Add(dc3file);
                        dbeModelFile.PayloadFile = dc3file.FilePath;

                        if (options.View3DID != null)
                        {
                            dbeModelFile.TeklaNodes.Add(options.Get3DViewXElement());
                        }
                    }
                    else
                    {
                        polycount = 0;
                        Logger.Instance.Log("No 3d is selected");
                    }

                    // The main package needs the model's file entry from BoxFiles. Without one,
                    // including when there are no files at all, the export stops with
                    // REFILL_OPTIONS.
                    if (shouldUploadBoxFile && options.BoxFiles.Exists(x => x.ModelFile))
                    {
                        var metaFile = options.BoxFiles.Single(x => x.ModelFile);
                        var appMetaReference = ExportAppMetaData(dbeModelFile.ContentPath, metaFile, null, options.BoxUploadLogID, options.BoxPackageSelectedID);
                        dbeModelFile.content.Add(appMetaReference);
                    }
                    else
                    {
                        return ExportResult.Failed(ExportStatus.REFILL_OPTIONS,
                                "Error while generating export packages. Please try again or contact Calbedex support", null);
                    }

                    dbeModelFile.FileID = options.FileGUID;
                    dbeFilesList.Add(dbeModelFile);
                }

                // Maps drawing external ids to the hash stored in their last upload's geometry
                // selection. It is filled only when ExcludeUnchangedDrawings is set; otherwise it
                // stays empty and no drawing is skipped as unchanged.
                var dict = new Dictionary<string,string>();
                if (options.ExcludeUnchangedDrawings)
                {
                     DrawingExportSettings drawingExportSettings = options.GetService().GetDrawingExportSettings(options.BuildingID, options.BuildingModelID);
                     var drawings = drawingExportSettings.Sheets.Concat(drawingExportSettings.Views);
                     foreach (var viewFrag in drawings)
                     {
                         var geoHash = GetMd5HashFromGeometrySelection(viewFrag.GeometrySelection);
                         if (geoHash == null)
                         {
                             continue;
                         }
                         dict.Add(viewFrag.DrawingExternalID, geoHash );
                     }
                }

                if (options.Sheets.Count > 0)
                {
                    SettingFile dwgSettingFile = new SettingFile();
                    steps.Add(ExportSteps.EXPORTSHEETS);
                    try
                    {
                        // The setting file is loaded and copied into the model's attributes
                        // folder; DWGExporter passes only its base name on the command line.
                        dwgSettingFile.LoadSettings();
                        Logger.Instance.Log("Exporting sheets (" + (options.SheetMapping != null ? options.SheetMapping.ToString() : "") + ")");
                        dwgSettingFile.Copy(Path.Combine(m.GetInfo().ModelPath, Path.Combine("attributes")));
                        for (int i = 0; i < options.Sheets.Count; i++)
                        {
                            var selection = options.Sheets[i];
                            if (selection.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Delete)
                            {
                                continue;
                            }

                            // The drawing is found in the cached list by the selection's ViewID.
                            Drawing drawing =
                                options.CachedDrawings.FirstOrDefault(d => d.GetIdentifier().ID == selection.ViewID);
                            var guid = drawing.GetIdentifier().GUID.ToString();
                            string md5Hash = "";
                            DbeFileCreator fileCreator = new DbeFileCreator();

                            // The drawing is made active before its export, because the exporter's
                            // arguments do not name a drawing.
                            DrawingHandler.Instance.SetActiveDrawing(drawing);
                            int j = i;
                            Progress.Text = "Exporting drawing: " + drawing.Name;
                            // Progress counts from 1. Example: with 4 sheets, the second one (i =
                            // 1) shows 2 * 100 / 4 = 50.
                            Progress.Value = (((++j) * 100) / options.Sheets.Count);
                            if (i % 2 == 0)
                                Progress.Update();
                            ExportViews(dwgSettingFile, selection, drawing, fileCreator, options, sharedOrigin, sharedRotation, drawingInfos, levelInfos, levelDictionary, emptyDrawings , ref md5Hash, dict);
                            // A drawing whose new hash equals its last uploaded hash is not added
                            // to dbeFilesList, so it is neither zipped nor uploaded.
                            if (dict.ContainsKey(selection.DrawingUniqueID) && dict[selection.DrawingUniqueID] == md5Hash)
                            {
                                //Do not upload unchanged drawings
                                continue;
                            }
                            
                            fileCreator.FileID = selection.FragmentExternalID;
                            fileCreator.GeoSelection = null;

                            // GeoSelection holds the drawing GUID only when an active viewport was
                            // chosen; the packing step appends the packed selection info either
                            // way.
                            if (selection.ActiveViewPort != null)
                            {
                                fileCreator.GeoSelection = guid;
                            }

                            fileCreator.FileID = guid;

                            // The hash is stored under the final FileID, the drawing GUID, because
                            // that is the key the packing loop looks up.
                            currentDrawingsMd5Hashes.Add(fileCreator.FileID, md5Hash);

                            dbeFilesList.Add(fileCreator);
                        }
                    }
                    catch (FileNotFoundException e)
                    {
                        Logger.Instance.Log("Drawing(s) was not exported", e);
                        return ExportResult.Failed(ExportStatus.FAILED, "Drawing(s) was not exported", steps);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Log("Drawing(s) was not exported", e);
                        return ExportResult.Failed(ExportStatus.FAILED, "Drawing(s) was not exported", steps);
                    }
                    finally
                    {
                        dwgSettingFile?.Dispose();
                        DrawingHandler.Instance.CloseActiveDrawing();
                    }
                }

                // Level mappings replace the levelInfos list that ExportViews filled, so when
                // levels are allowed only mapped levels are uploaded.
                if (restrictions.LevelsAllowed)
                {
                    steps.Add(ExportSteps.APPLYING_LEVELS);
                    ApplyLevelMappings(options, drawingInfos, levelDictionary, out levelInfos);
                }

               
                steps.Add(ExportSteps.PACKAGING);
                // Each package gets the same display name, base point nodes, export id and
                // placement before Save writes its manifest and zip. GeoSelection receives the
                // packed selection info, with the package's drawing hash or null when it has none,
                // as for the main model package.
                for (int i = 0; i < dbeFilesList.Count; i++)
                {
                    int j = i;
                    var progressTotal = (100 * (++j) / dbeFilesList.Count);
                    Progress.Text = "Packing..";
                    Progress.Value = (progressTotal);
                    if (j % 2 == 0)
                        Progress.Update();
                    DbeFileCreator dbe = dbeFilesList[i];
                    dbe.DisplayName = modelName;
                    dbe.TeklaNodes.AddRange(xbasepoints);
                    dbe.ExportID = options.ExternalID;
                    dbe.Project2SharedOrigin = sharedOrigin;
                    dbe.Project2SharedRotation = sharedRotation;
                    dbe.Project2Dbe = project2Dbe;
                    if (currentDrawingsMd5Hashes.ContainsKey(dbe.FileID))
                    {
                        dbe.GeoSelection += options.PackSelectionInfo(currentDrawingsMd5Hashes[dbe.FileID]);
                    }
                    else
                    {
                        dbe.GeoSelection += options.PackSelectionInfo(null);
                    }
                    

                    dbe.Save(Tekla.Structures.TeklaStructuresInfo.GetCurrentProgramVersion() + ", " + Tekla.Structures.TeklaStructuresInfo.GetBuildNumber());
                }
                Logger.Instance.Log("Model extraction complete");

                //check filesize
                var fileSize = dbeFilesList.Sum(dbe => new FileInfo(dbe.ZipFile).Length);
                // The limit applies to the total. Example: three zips of 300 MB each total 900 MB
                // and stop the export, although each one alone is under 700 MB.
                if (fileSize > MAX_DBE_UPLOAD_SIZE)
                {
                    throw new
                        DbeTooLargeException(
                            $"Upload package size ({fileSize / 1024 / 1024} MB) exceeds the maximum allowed size of {MAX_DBE_UPLOAD_SIZE / 1024 / 1024} MB. Please upload less in one go.");
                }
            }
            catch (DbeTooLargeException e)
            {
                Logger.Instance.Log("Model was not published", e);

                return ExportResult.Failed(ExportStatus.FAILED, "Model was not published. "+e.Message,steps);
            }
            catch (Exception e)
            {
                var eInfo = e.GetExceptionInfo();
                Logger.Instance.Log("Model was not published. Error while generating export packages", e);
                return ExportResult.Failed(ExportStatus.FAILED, "Model was not published. Error while generating export packages", steps);
            }

            try
            {
                Logger.Instance.Log("Sending model to server");
                steps.Add(ExportSteps.UPLOADING);
                List<FragmentInfo> frags = new List<FragmentInfo>();

                int totalsent = 0;
                for (var i = 0; i < dbeFilesList.Count; i++)
                {
                    int j = i;
                    var progress = (100 * (++j) / dbeFilesList.Count);
                    Progress.Text = "Uploading data..";
                    Progress.Value = (progress);
                    if (j % 2 == 0)
                        Progress.Update();
                    DbeFileCreator files = dbeFilesList[i];

                    // The zip bytes are held in memory inside FragmentInfo, so the zip file is
                    // deleted right away; a failed deletion is ignored.
                    byte[] dbeData = File.ReadAllBytes(files.ZipFile);
                    Logger.Instance.Log("  Read file (" + (dbeData.Length / 1024) + "kb)");
                    try
                    {
                        File.Delete(files.ZipFile);
                    }
                    catch (Exception e)
                    {
                    }
                    totalsent += dbeData.Length;

                    // More than one payload in a package cannot be matched to a single slot, so
                    // such a package stops the upload.
                    if (files.content.Count(x => x.IsPayload) > 1)
                    {
                        throw new Exception("Multiple payloads for Dbe fileID: "+files.FileID);
                    }

                    // Only the main model package carries the shared bounding volume, the polygon
                    // count and the main-file flag.
                    FragmentInfo info = new FragmentInfo
                    {
                        BoundingVolume = (dbeFilesList[i] == dbeModelFile ? sharedbv : null),
                        FileData = dbeData,
                        FileID = files.FileID,
                        GeometrySelection = files.GeoSelection,
                        Drawing = files.DrawingInfo,
                    };
                    frags.Add(info);

                    if (dbeFilesList[i] == dbeModelFile)
                    {
                        info.PolygonCount = polycount;
                        info.IsMainFile = true;
                    }

                }


                // The binary upload address is the CAD endpoint with its last path segment
                // replaced; e.g. a/b/service.svc becomes a/b/binaryupload.aspx.
                ExtendedBinaryUploadClientTimeout ebc = new ExtendedBinaryUploadClientTimeout(options.CadEndpoint.Substring(0, options.CadEndpoint.LastIndexOf("/", StringComparison.Ordinal)) + "/binaryupload.aspx",20);

                string message = null;
                ExportStatus serverResult = ExportStatus.FAILED;
                var teklaClient = new TeklaClientTimeout(options.Auth, options.CadEndpoint, 20);
                Logger.Instance.Log("  Send file (" + (totalsent / 1024) + "kb)");
                // Up to three attempts, each followed by a 5 second pause unless it succeeds.
                // Errors that retrying cannot fix add 2 to tries, ending the loop after the pause.
                // Network, protocol, server and unexpected errors retry. Each attempt validates
                // the user again, asks for fresh slots and uploads every payload again.
                for (int tries = 0; tries < 3; tries++)
                {
                    try
                    {
                        message = null;
                        serverResult = ExportStatus.SUCCESS;
                        
                        teklaClient.ValidateUser();

                        // One slot is requested per package that holds a payload, so the number of
                        // GUIDs matches the uploads below.
                        int payloads = dbeFilesList.Count(x => x.content.Any(dbe => dbe.IsPayload));
                        List<string> guids = teklaClient.CreateUploadSlots(payloads, options.SiteID);

                        int guidindex = 0;
                        // frags and dbeFilesList share indexes. Slot GUIDs are used in package
                        // order and packages without a payload are skipped, so the n-th payload
                        // gets guids[n].
                        for (int i = 0; i < frags.Count; i++)
                        {
                            FragmentInfo info = frags[i];
                            var dbe = dbeFilesList[i];
                            if (!dbe.content.Any(x => x.IsPayload))
                            {
                                continue;
                            }
                            // The payload is read from the package folder, which is why the
                            // folders are disposed only in the finally block.
                            var tmpfile = Path.Combine(dbe.ContentPath, dbe.PayloadFile);
                            string guid = guids[guidindex];
                            ebc.Upload(File.ReadAllBytes(tmpfile), Path.GetFileName(tmpfile),guid);
                            info.PayloadGuid = guid;
                            guidindex++;
                        }

                        // One call commits the levels, all fragments and the fragment ids of
                        // deleted drawings for this building model.
                        teklaClient.Upload(levelInfos.ToList(), frags.ToList(), sheets.Select(x => x.FragmentExternalID).ToList(),
                            options.BuildingID,
                            options.BuildingModelID, options.SurroundingsOnly, options.ModelName, modelName, options.ExternalID,
                            options.SiteProxyUrl);

                        break;
                    }
                    catch (ExtendedBinaryUploadClient.InvalidInputException e)
                    {
                        message = "An error occured. Model is not published.";
                        serverResult = ExportStatus.FAILED;
                        Logger.Instance.Log(message, e);
                        tries += 2;
                    }
                    catch (TeklaClient.UnknownAuthenticationException e)
                    {
                        message = "Authentication failed upon commit. Is your user still valid?";
                        serverResult = ExportStatus.SERVER_REJECTED_AUTHENTICATION;
                        Logger.Instance.Log(message, e);
                        tries += 2;
                    }
                    catch (TeklaClient.InvalidInputException e)
                    {
                        message = "An error occured. Model is not published.";
                        serverResult = ExportStatus.FAILED;
                        Logger.Instance.Log(message, e);
                        tries += 2;
                    }
                    catch (TeklaClient.InvalidUserInputException e)
                    {
                        message = "Error validating upload. " + e.Message;
                        serverResult = ExportStatus.FAILED;
                        Logger.Instance.Log(message, e);
                        tries += 2;
                    }
                    catch (BaseClient.ProtocolException e)
                    {
                        message = "Error communicating with the server";
                        serverResult = ExportStatus.CONNECTION_ERROR;
                        Logger.Instance.Log(message, e);
                    }
                    catch (BaseClient.NetworkException e)
                    {
                        message = "Could not connect to server";
                        serverResult = ExportStatus.CONNECTION_ERROR;
                        Logger.Instance.Log(message, e);
                    }
                    catch (BaseClient.ServerException e)
                    {
                        message = "An error occured on the server. Model is not published.";
                        serverResult = ExportStatus.FAILED;
                        Logger.Instance.Log(message, e);
                    }
                    catch (Exception e)
                    {
                        message = "Could not connect to server.";
                        serverResult = ExportStatus.CONNECTION_ERROR;
                        Logger.Instance.Log(message, e);
                    }
                    System.Threading.Thread.Sleep(5000);
                }

                Logger.Instance.Log("Model upload complete");
                // serverResult stays SUCCESS only when the last attempt reached the break;
                // otherwise the last error's status and message are returned.
                if (serverResult != ExportStatus.SUCCESS)
                {
                    return ExportResult.Failed(serverResult, message, steps);
                }
                else
                {
                    steps.Add(ExportSteps.COMPLETE);
                    return ExportResult.Success(steps);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Log("Model was not published.", e);
                return ExportResult.Failed(ExportStatus.CONNECTION_ERROR, "Model was not published. Try again later.", steps);
            }
            finally
            {
                // Runs on success and failure alike and removes every package folder and any zip
                // that is left.
                foreach (var dbeFile in dbeFilesList)
                {
                    dbeFile.Dispose();
                }
            }
        }


        private static void ApplyLevelMappings(Tekla2019.Upload.Wizard.PublishingOptions options,
            List<DrawingInfo> drawingInfos, Dictionary<string, LevelInfo> levels, out List<LevelInfo> levelInfos)
        {
            // Mappings whose Tekla level was not collected are skipped. Without a target external
            // id, a level keeps its own id and takes the new name, type and default drawing. With
            // one, every drawing that pointed at the old id is switched to the target id, and the
            // level takes the target id, the mapped elevation (0 when none) and Has3D.
            levelInfos = new List<LevelInfo>();
            foreach (Tekla2019.Upload.Wizard.PublishingOptions.LevelMapping mapping in options.LevelMappings)
            {
                LevelInfo level;
                if (!levels.TryGetValue(mapping.TeklaElementID, out level))
                {
                    continue;
                }

                if (mapping.CalbedexExternalID == null)
                {
                    level.DefaultDrawingExternalID = mapping.DefaultDrawingID;
                    level.UserType = mapping.LevelType;
                    level.Name = mapping.NewName;
                    levelInfos.Add(level);
                    continue;
                }
                //for each drawing that has been referencing the teklalevel
                foreach (DrawingInfo it in drawingInfos)
                {
                    if (it.LevelExternalID == level.ExternalID) //if I was using this level
                    {
                        it.LevelExternalID = mapping.CalbedexExternalID; //set my level to the hash guid of the real level
                    }
                }
                //patch the level
                level.ExternalID = mapping.CalbedexExternalID;
                level.DefaultDrawingExternalID = mapping.DefaultDrawingID;
                level.UserType = mapping.LevelType;
                level.Elevation = mapping.Elevation ?? 0;
                level.Has3D = true;
                levelInfos.Add(level);
            }
        }

        public static bool ExceededMaxDrawings(PublishingOptions options, SiteRestrictions restrictions, out string message)
        {
            //Check for exceeding allowed views
            var selectedguids = options.Sheets.Select( v => v.FragmentExternalID ).Concat(
                          options.Sheets.Select(x => x.DrawingUniqueID)
                      ).ToHashSetBefore472();
            var existingSelectedCount = options.ExistingUploads.Count( x => selectedguids.Contains(x.Key));
            var newSelectedCount = options.Sheets.Count(x => x.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.New);
            message = "";
            // Only new selections count against the limit, and a limit of 0 or less means no
            // limit. Example: MaxDrawings 50, UsedDrawings 48 and 3 new selections give 51 > 50,
            // so the check fails. existingSelectedCount only adds a line to the message.
            if(restrictions.MaxDrawings > 0 && restrictions.MaxDrawings < newSelectedCount + restrictions.UsedDrawings)
            {
                message = "Too many views/sheets selected for account" +
                          $"\nAllowed on site: {restrictions.MaxDrawings}" +
                          $"\nExisting uploads on this site: {restrictions.UsedDrawings}" +
                          (existingSelectedCount > 0 ? $"\nSelected uploads already on this building: {existingSelectedCount}" : "") +
                          $"\nNew selected: {newSelectedCount}";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Two lowercase hex digits per byte; e.g. bytes 0x0A and 0xFF give "0aff".
        /// </summary>
        private static string GetHexFromBytes(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("x2"));
            }
            return sb.ToString();
        }


        private static void ExportViews(SettingFile dwgSettingFile, PublishingOptions.SheetSelectionObject selection, Drawing drawing, DbeFileCreator dbeFile, PublishingOptions options,
            Double3 sharedOrigin, double sharedRotation, List<DrawingInfo> drawingInfos, List<LevelInfo> levelInfos, Dictionary<string, LevelInfo> levels, Dictionary<string, string> emptyDrawings, ref string md5Hash, Dictionary<string, string> latestDrawingsMd5Hashes)
        {
            // Exports one drawing's sheet into its package and hashes its content. It then decides
            // whether the drawing is empty, unchanged or to be kept. A kept drawing gets a PDF
            // (the payload), app metadata, discipline values and a DrawingInfo with its placement
            // in shared coordinates and an optional level. md5Hash is set in all three cases, and
            // all collected levels are appended to levelInfos at the end.
            Dictionary<string, string[]> sourceGroupToName = null;
            List<DWGLayer> outputList;
            Double4x4 matrix = Double4x4.CreateRotationY(sharedRotation) * Double4x4.CreateTranslation(sharedOrigin);
            List<DbeDwgFile> dwgFiles = new List<DbeDwgFile>();
            ContainerView sheet = drawing.GetSheet();
            double? view_y = null;
            DbeSheetFile sheetFile = null;
            if (sheet != null)
            {
                String daluxname = ModelHelper.GetCalbedexName(selection.Name, selection.SheetNumber, options.NameFormatIndex);
                sheetFile = WriteSheetFile(dwgSettingFile, DrawingHandler.Instance, options.Salt, sheet, selection.ActiveViewPort?.GetIdentifier().ID, daluxname, dbeFile.ContentPath, out view_y, options.LevelsAllowed);
            }

            // A drawing without a sheet, or whose export failed, stops all drawing exports through
            // TheExport's catch.
            if (sheetFile == null)
            {
                Logger.Instance.Log("Failed to export drawing: " + drawing.Name);
                throw new Exception("Failed to export drawing: " + drawing.Name);
            }
            sourceGroupToName = new Dictionary<string, string[]>();
            String path = Path.Combine(dbeFile.ContentPath, sheetFile.FilePath);
            // Reads the DWG back as elements and layers, which serve both the hash and the PDF
            // export.
            List<DWGElement> elements = LoadDWG.GetDWGData(path, false, true, true, out outputList, true, true, sourceGroupToName);

            // Text elements whose text equals the file's creation time, or one second earlier, are
            // blanked before hashing. A date stamp written at export time therefore does not make
            // an unchanged drawing look changed.
            var filecreationtime = File.GetCreationTime(path);
            var dateToFilter = filecreationtime.ToString();
            var dateToFilter2 = filecreationtime.AddSeconds(-1).ToString();
            MD5 md5 = MD5.Create();
            // The hash is fed layer by layer: first the layer's XML, then every element on that
            // layer. A change in any layer or in an element on a listed layer changes the hash.
            foreach (DWGLayer layer in outputList)
            {
                MemoryStream ms = new MemoryStream();
                layer.WriteXml().Save(ms);
                byte[] layerData = ms.ToArray();
                md5.TransformBlock(layerData, 0, layerData.Length, null, 0);
                foreach (DWGElement element in elements)
                {
                    MemoryStream ms2 = new MemoryStream();
                    if (element.layerid == layer.id)
                    {
                        XElement el = element.WriteXml();

                        if (element is RalsaRo.DWG.Elements.Text)
                        {
                            if (el.Attribute("txt").Value.ToString() == dateToFilter ||
                                el.Attribute("txt").Value.ToString() == dateToFilter2)
                            {
                                el.SetAttributeValue("txt", "");
                            }
                        }
                        el.Save(ms2);
                        byte[] elemdata = ms2.ToArray();
                        md5.TransformBlock(elemdata, 0, elemdata.Length, null, 0);
                    }
                }
            }

            md5.TransformFinalBlock(new byte[0], 0, 0);
            md5Hash = GetHexFromBytes(md5.Hash);
            var anyMatch = false;
            if (latestDrawingsMd5Hashes.ContainsKey(selection.DrawingUniqueID))
            {
                anyMatch = latestDrawingsMd5Hashes[selection.DrawingUniqueID] == md5Hash;
            }
            
            AABS square = LoadDWG.GetBoundingSquare(elements, false);
            // A bounding square narrower than 1e-9 means the drawing has no geometry. Its DWG is
            // deleted and its name recorded in emptyDrawings.
            if (square.Size.X < 0.000000001f)
            {
                Logger.Instance.Log("  Excluding empty " + (sheet != null ? "sheet" : "view") + ": " + drawing.Name);
                emptyDrawings[selection.FragmentExternalID] = drawing.Name;
                try { File.Delete(path); } catch (Exception e) { };
            }
            else if (anyMatch)
            {
                Logger.Instance.Log("  Excluding " + (sheet != null ? "sheet" : "view") + " because it is identical to previous upload: " + drawing.Name);
                try { File.Delete(path); } catch (Exception e) { };
            }
            else
            {
                // The PDF is rendered from the loaded elements with a zero rectangle, origin
                // placement and no scaling.
                Action<String> exportPDF = (filename) =>
                {
                    DrawingPDFExporter.ExportPDF(elements, outputList, filename, new PDFExporterOptions
                    {
                        Rectangle = new AABS(Double2.Zero, Double2.Zero),
                        Placement = Calbedex.Utilities.DrawingPDFExporter.Placement.Origin,
                        ScaleOrGrow = ScaleOrGrow.None,
                        AllowDefaultFontFallback = true
                    });
                };

                // The PDF shares the drawing's number as base name, e.g. 3.pdf next to 3.dwg.
                dbeFile.PdfFile = GetViewFileName(drawing, dbeFile.ContentPath, ".pdf");
                exportPDF(Path.Combine(dbeFile.ContentPath, dbeFile.PdfFile));

                // Exactly one file entry must have this drawing's id, or Single throws and
                // TheExport's catch ends the drawing exports.
                var boxFile =
                    options.BoxFiles.Single(f => f.ExternalID == selection.DrawingUniqueID);

                var appMetaDataReference = ExportAppMetaData(dbeFile.ContentPath, boxFile, dbeFile.PdfFile, 
                    options.BoxUploadLogID, options.BoxPackageSelectedID);

                dbeFile.content.Add(appMetaDataReference);
                // The sheet's manifest entry points at its metadata file through boxMetaDataPath.
                sheetFile.AppMetaDataPath = appMetaDataReference.FilePath;

                var payloadFile = new DbeDependencyFile(dbeFile.PdfFile);
                payloadFile.IsPayload = true;

                if (dbeFile.content.Any(x => x.IsPayload))
                {
                    throw new Exception("DBE file (" + dbeFile.FileID + ") content already contains an payload: " + dbeFile.content.First(x => x.IsPayload).FilePath + ". Cannot add: " + payloadFile.FilePath);
                }
                dbeFile.content.Add(payloadFile);
                dbeFile.PayloadFile = payloadFile.FilePath;
                dwgFiles.Add(sheetFile);
                

                var mapping = options.SheetMapping;
                // The discipline comes from a drawing property when a parameter is configured,
                // with spaces removed from the parameter name; otherwise the configured constant
                // is used.
                sheetFile.Discipline = mapping.DisciplineParameter != null
                    ? ModelHelper.GetDrawingPropertyValue(selection.Drawing, mapping.DisciplineParameter.Replace(" ", ""))
                    : mapping.ConstantDiscipline;

                if (mapping.SubDisciplineParameter != null)
                {
                    sheetFile.SubDiscipline =
                        ModelHelper.GetDrawingPropertyValue(drawing, mapping.SubDisciplineParameter.Replace(" ", ""));
                }



                var type = DrawingTypeEnum.Detail;
                // The origin is a position and uses the full rotation-plus-translation matrix. The
                // axes are directions and use only the rotation.
                Double4x4 nm = Double4x4.CreateRotationY(sharedRotation);
                var origin = matrix.TransformCoordinate(sheetFile.Origin.ToDouble3());
                var uvec = nm.TransformCoordinate(sheetFile.XVec.ToDouble3());
                var vvec = nm.TransformCoordinate(sheetFile.YVec.ToDouble3());
                DrawingInfo info = new DrawingInfo
                {
                    ExternalID = selection.DrawingUniqueID,
                    Name = sheetFile.ViewName,
                    OriginalElevation = sheetFile.ProjectElevation.HasValue ? sheetFile.ProjectElevation.Value + sharedOrigin.Y : double.NaN,
                    LevelExternalID = null,
                    Origin = new DrawingInfoVec3{X=origin.X,Y=origin.Y,Z=origin.Z},
                    UVec = new DrawingInfoVec3{X=uvec.X,Y=uvec.Y,Z=uvec.Z},
                    VVec = new DrawingInfoVec3{X=vvec.X,Y=vvec.Y,Z=vvec.Z},
                    Discipline = sheetFile.Discipline,
                    SubDiscipline = sheetFile.SubDiscipline,
                    Scale = sheetFile.ViewScale,
                    Type = type,
                    Mapped = sheetFile.Target != null,
                };

                // When the sheet gave no level, the active viewport's origin Z, converted with
                // ToMeter, is used instead.
                if (view_y == null && selection.ActiveViewPort != null)
                {
                    view_y = selection.ActiveViewPort.ViewCoordinateSystem.Origin.Z.ToMeter();
                }

                // The level id is a salted hash of the elevation. A new LevelInfo is created only
                // when a mapping names that id and it was not collected before; a level already
                // collected is reused through TryGetValue. Without a mapping, the drawing gets no
                // level.
                if (view_y != null && options.LevelsAllowed)
                {
                    string teklaName = ModelHelper.HashGuid(view_y.Value, options.Salt);
                    var levelMapping = options.LevelMappings.FirstOrDefault(l => l.TeklaElementID == teklaName);
                    LevelInfo lInfo = null;
                    if (levelMapping != null && !levels.TryGetValue(teklaName, out lInfo))
                    {
                        lInfo = new LevelInfo
                        {
                            Elevation = view_y.Value,
                            Has3D = true,
                            Name = levelMapping.NewName,
                            ExternalID = teklaName,
                        };
                        levels.Add(teklaName, lInfo);
                    }
                    info.LevelExternalID = lInfo?.ExternalID;
                }
                info.DrawingNumber = sheetFile.Number;
                dbeFile.DrawingInfo = info;
                drawingInfos.Add(info);
            }

            levelInfos.AddRange(levels.Values);

            dbeFile.content.AddRange(dwgFiles);

        }

        private static string GetMd5HashFromGeometrySelection(string geoSelection)
        {
            // Parses from the first "<root" in the text and returns its md5Hash attribute.
            // Example: text followed by <root md5Hash="ab"/> gives "ab". No root or no attribute
            // gives null.
            int ixTag = geoSelection.IndexOf("<root", StringComparison.Ordinal);
            if (ixTag >= 0)
            {
                XDocument root = XDocument.Parse(geoSelection.Substring(ixTag));
                if (root.Root.Attribute("md5Hash") != null)
                {
                    return root.Root.Attribute("md5Hash").Value;
                }

                return null;
            }

            return null;
        }

        private static List<BoxCADFile> GetBoxFilesForHiddenUpload(PublishingOptions options)
        {
            // Only new and updated drawings are sent as id/name pairs; deleted selections are left
            // out.
            var validationInfo = new List<KeyValueStringString>();

            foreach (var sheet in options.Sheets)
            {
                if (sheet.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.New ||
                    sheet.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Update)
                {
                    validationInfo.Add(new KeyValueStringString { Key = sheet.DrawingUniqueID, Value = ModelHelper.GetCalbedexName(sheet.Name, sheet.SheetNumber, options.NameFormatIndex) });
                }
            }

            BoxService srv = new BoxService(options.Auth, options.BoxSettings.ProjectID, options.BoxEndpoint);

            var modelName = System.IO.Path.GetFileName(ModelHelper.GetTeklaBaseName(options.Model));

            // Box don't allow the ".rvt" extension.
            modelName = modelName.Replace(".rvt", "");

            return srv.GetFiles(validationInfo, options.ExportMainDBE, modelName, options.BuildingModelID, options.BuildingBaseID);
        }

        /// <summary>
        /// Get a list of base points
        /// </summary>
        public static List<XElement> GetBasePoints(PublishingOptions option, out Double3 sharedOrigin, out double sharedRotation)
        {
            // Writes one basepoint element per model base point. It holds the shared location
            // (north/south, elevation, east/west, via ToMeter), angle to north, in-model position
            // in (y,z,x) order, name, shared flag and selected flag. For the selected point, the
            // rotation is minus its north angle, and the origin is its shared location less the
            // rotated position, turned a quarter turn about Y. After the loop a quarter turn is
            // added in every case, so with no selection the rotation is π/2 and the origin zero.
            sharedOrigin = Double3.Zero; //Default
            sharedRotation = 0;

            List<XElement> basepointsXmlList = new List<XElement>();

            foreach (Tekla.Structures.Model.BasePoint basepoint in ModelHelper.GetBasePoints())
            {
                double xShared = 0.0;
                double angleToNorth = 0.0;
                double zShared = 0.0;

                bool isShared = basepoint.IsProjectBasePoint;

                double bpx = basepoint.NorthSouth;
                xShared = basepoint.EastWest;
                angleToNorth = basepoint.AngleToNorth;
                zShared = basepoint.Elevation;

                var exportPoint = new Point(basepoint.LocationInModelX, basepoint.LocationInModelY, basepoint.LocationInModelZ).ToMeter();

                XElement basepointXml = new XElement("basepoint");
                var localp = new Point(bpx, zShared, xShared).ToMeter();
                var spoint = new Point();

                basepointXml.SetAttributeValue("origin", localp.GetPoint());
                basepointXml.SetAttributeValue("northangle", (angleToNorth).ToString("0.######", CultureInfo.InvariantCulture));
                if (exportPoint != null)
                {
                    spoint = new Point(exportPoint.Y, exportPoint.Z, exportPoint.X);
                    basepointXml.SetAttributeValue("position", spoint.GetPoint());
                }

                // A null option or base point compares as not selected unless the base point's Id
                // is itself null.
                var selected = (basepoint.Id == option?.BasePoint?.Id);
                basepointXml.SetAttributeValue("name", basepoint.Name);
                basepointXml.SetAttributeValue("shared", isShared.ToString());
                basepointXml.SetAttributeValue("selected", selected);
                basepointsXmlList.Add(basepointXml);

                if (selected)
                {
                    sharedRotation = -angleToNorth;
                    sharedOrigin = localp.ToDouble3();

                    sharedOrigin = sharedOrigin - Double4x4.CreateRotationY(sharedRotation).TransformCoordinate(spoint.ToDouble3());
                    sharedOrigin = Double4x4.CreateRotationY(Math.PI/2).TransformCoordinate(sharedOrigin);
                }
            }

            //Always apply 90 angle to the base angle
            sharedRotation += Math.PI / 2;
            return basepointsXmlList;
        }

        // Compute the point, in Revit terms, that the upload should revolve around.
        public static Double3 GetOriginPointWithinModel(Tekla.Structures.Model.Model model)
        {
            //Collect all beams and pour
            List<Point> points = new List<Point>();
            // Averages the solid box centres of at most 100 objects from FilterCollection. The
            // result is converted with ToMeter, reordered with YZX, and its Y set to zero so only
            // the horizontal position counts. Objects that are neither Part nor PourObject are
            // skipped and do not count toward the 100. With no matching object the result is zero.
            Point sum= new Point();
            try
            {
                var filter = FilterCollection();

                int Marker = 0;
                Tekla.Structures.Model.ModelObjectEnumerator enu = model.GetModelObjectSelector().GetObjectsByFilter(filter);
                while (enu.MoveNext() && Marker < 100)
                {
                    Tekla.Structures.Model.ModelObject item = enu.Current;
                    Point center = new Point();
                    if (item is Tekla.Structures.Model.Part)
                    {
                        var prt = item as Tekla.Structures.Model.Part;
                        Point max = prt.GetSolid()?.MaximumPoint;
                        Point min = prt.GetSolid()?.MinimumPoint;
                        center = CalculateCenterPoint(min, max);
                    }
                    else if (item is Tekla.Structures.Model.PourObject)
                    {
                        var prt = item as Tekla.Structures.Model.PourObject;
                        Point max = prt.GetSolid()?.MaximumPoint;
                        Point min = prt.GetSolid()?.MinimumPoint;
                        center = CalculateCenterPoint(min, max);
                    }
                    else
                    {
                        continue;
                    }
                    points.Add(center);
                    sum += center;
                    Marker++;
                }
                if (points.Count < 1)
                {
                    Logger.Instance.Log("No valid elements of element type found in model.");
                    return Double3.Zero;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Log("Error getting model origin: " + e.ToString() + " " + e.StackTrace);
            }

            Point final = sum.DivideBy(points.Count);

            var ret = final.ToMeter().ToDouble3().YZX;
            ret.Y = 0;
            return ret;
        }

        //A method that calculate a center point between two points
        // min + (max - min)/2
        private static Point CalculateCenterPoint(Point min, Point max)
        {
            // Example: min (0,0,0) and max (4,2,6) give (2,1,3).
            var xCenter = (min.X + (max.X - min.X) / 2);
            var yCenter = (min.Y + (max.Y - min.Y) / 2);
            var zCenter = (min.Z + (max.Z - min.Z) / 2);
            return new Point(xCenter, yCenter, zCenter);
        }

        private static List<string> ValidateBoxUpload(PublishingOptions options, List<string> deletedDrawingExternalIDs)
        {
            // Returns the service's error list, or null when it returns no result; TheExport
            // treats both null and an empty list as valid.
            var boxService = new BoxService(options.Auth, options.BoxSettings.ProjectID, options.BoxEndpoint);

            var boxValidationResult = boxService.ValidateFiles3(options.BoxFiles, deletedDrawingExternalIDs,
                    options.BuildingBaseID, false);

            return boxValidationResult?.errors;

        }

        private static Tuple<int?,string> CreateBoxUploadLogEntry(PublishingOptions options, string message)
        {
            // Returns (id, null) on success and (null, message) on any failure. The service's own
            // message is included only for invalid input and MFA-required errors.
            try
            {
                var boxService = new BoxService(options.Auth, options.BoxSettings.ProjectID, options.BoxEndpoint);
                var id = boxService.CreateNewLogEntry(message);
                return new Tuple<int?, string>(id, null);
            }
            catch (Exception e)
            {
                string eMessage = "";
                if (e is BoxService.InvalidUserInputException || e is BoxService.MFARequiredException)
                {
                    eMessage = "Error creating upload log message: " + e.Message;
                }
                else
                {
                    eMessage = "Error creating upload log message";
                }

                Logger.Instance.Log(eMessage, e);
                return new Tuple<int?, string>(null, eMessage);
            }
        }

        /***
         * This method calculates the bounding volume of the current selected model. It tries to make the bounding volume as small as possible
         * by rotating around the y-axis until it finds the rotation that makes the bounding volume smallest. 
         * 
         * Input: vertices All vertices of elements included in export
         * Output: vertexbv Bounding volume xml in local vertex coords, not shared.
         * Output: sharedBV Bounding volume xml in shared coords.
         * 
         */
        private static void GetModelBV(List<Point> vertices, Double3 vertices2Project, double border, Double3 sharedOrigin, double sharedRotation, out string vertexbv, out string sharedbv)
        {
            // Tries angles from 0 in steps of 0.1 below π/2, which is 16 angles from 0 to 1.5. At
            // each angle the vertices are rotated by minus the angle and their XZ extent is
            // measured. The smallest area wins, and its box centre is rotated back into vertex
            // space. The Y extent comes from the raw vertices. The size is ordered so X is the
            // longer side, adding π/2 to the angle when swapped, and then grown by border once on
            // each axis. With no vertices the size is zero.
            Double3 bBCenter = new Double3();
            Double3 boundsize;
            double bbOrientation = 0;
            double bbsizeX = double.MaxValue;
            double bbsizeZ = double.MaxValue;
            for (float rot = 0; rot < (Math.PI / 2); rot += 0.1f) // iterate "rot" from 0 to 90 degrees
            {
                Double4x4 m = Double4x4.CreateRotationY(-rot);
                Double2 boundingboxMin = new Double2(double.MaxValue, double.MaxValue); // Set min and max to point furthest away from each other in XZ, this is not necessarily the bb but overwritten by calc later on
                Double2 boundingboxMax = new Double2(double.MinValue, double.MinValue); // Set min and max to point furtherst away from each other in XZ, this is not necessarily the bb but overwritten by calc later on
                foreach (Point p in vertices)
                {
                    var v = new Double3(p.X, p.Y, p.Z);
                    var n = m.TransformCoordinate(v);
                    if (n.X < boundingboxMin.X)
                    {
                        boundingboxMin.X = n.X;
                    }
                    if (n.Z < boundingboxMin.Y)
                    {
                        boundingboxMin.Y = n.Z;
                    }
                    if (n.X > boundingboxMax.X)
                    {
                        boundingboxMax.X = n.X;
                    }
                    if (n.Z > boundingboxMax.Y)
                    {
                        boundingboxMax.Y = n.Z;
                    }
                }
                double x = boundingboxMax.X - boundingboxMin.X;
                double z = boundingboxMax.Y - boundingboxMin.Y;
                // A strict less-than keeps the earliest angle when two angles give the same area.
                if (x * z < bbsizeX * bbsizeZ) //Check if bounding area is smaller than previous
                {
                    bbsizeX = x;
                    bbsizeZ = z;
                    bbOrientation = rot;
                    bBCenter = Double4x4.CreateRotationY(rot).TransformCoordinate(new Double3((boundingboxMin.X + boundingboxMax.X) / 2, 0, (boundingboxMin.Y + boundingboxMax.Y) / 2));
                }
            }
            /*
             * Calculate Y position.
             * YMax and YMin are reset to MinValue/MaxValue and calculated independently of the loop above.
             */
            double yMax = double.MinValue; // Initialize with MinValue so that condition in loop below yield
            double yMin = double.MaxValue; // Initialize with MaxValue so that condition in loop below yield

            foreach (Point p in vertices)
            {
                if (p.Y < yMin)
                {
                    yMin = p.Y;
                }
                if (p.Y > yMax)
                {
                    yMax = p.Y;
                }
            }

            bBCenter.Y = (yMax + yMin) / 2;
            if (bbsizeX >= bbsizeZ)
            {
                boundsize = new Double3(bbsizeX, yMax - yMin, bbsizeZ);
            }
            else
            {
                boundsize = new Double3(bbsizeZ, yMax - yMin, bbsizeX);
                bbOrientation += (float)Math.PI / 2;

            }
            boundsize = boundsize + new Double3(border, border, border); // Add border size to original bounding box
            if (vertices.Count == 0)
            {
                boundsize = RalsaRo.Geometry3D.Double3.Zero;
            }
            vertexbv = "<boundingbox center=\"" + bBCenter.ToString("0.0##") + "\" size=\"" + boundsize.ToString("0.0##") +
                     "\" rotation=\"" + bbOrientation.ToString("0.0##", CultureInfo.InvariantCulture) + "\"/>";

            // The shared version adds the shared rotation to the angle, and moves the centre by
            // vertices2Project before rotating it and adding the shared origin; the size is
            // unchanged.
            bbOrientation += sharedRotation;
            bBCenter = (sharedOrigin + Double4x4.CreateRotationY(sharedRotation).TransformCoordinate(vertices2Project + bBCenter));
            sharedbv = "<boundingbox center=\"" + bBCenter.ToString("0.0##") + "\" size=\"" + boundsize.ToString("0.0##") +
                         "\" rotation=\"" + bbOrientation.ToString("0.0##", CultureInfo.InvariantCulture) + "\"/>";
        }

        private static BinaryFilterExpressionCollection FilterCollection(Tekla.Structures.Model.UI.View currentView = null)
        {
            // Type filter only beam
            var filter = new BinaryFilterExpressionCollection();
            filter.Add(new BinaryFilterExpressionItem(
                new BinaryFilterExpression(
                    new ObjectFilterExpressions.Type(),
                    NumericOperatorType.IS_EQUAL,
                    new NumericConstantFilterExpression(TeklaStructuresDatabaseTypeEnum.BEAM))));

            return filter;
        }
    }
}
