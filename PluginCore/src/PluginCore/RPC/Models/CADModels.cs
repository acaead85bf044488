/*
 * Data shapes for CAD export: sites, buildings and building models to choose from, uploaded
 * fragments, export and drawing settings, selection checks, site quotas, levels, drawings with
 * their placement vectors, fragment payloads and building processing state. Apart from the Name
 * properties on ViewSite and ViewBuilding they hold only public fields, with no behavior.
 */
using System;
using System.Collections.Generic;

namespace PluginCore.RPC
{
    public class ViewSite
    {
        public int ID;
        public int AdminSiteRightsID;
        /// <summary>
        /// This is a property rather than a field, unlike the rest of the class; default Json.NET
        /// serialization treats both the same way.
        /// </summary>
        public string Name { get; set; }
        public string ProxyUrl;
        public List<ApplicationEnum> Applications;
    }

    public class ViewBuilding
    {
        public int BuildingID;
        public int BaseID;
        public string Name { get; set; }
    }

    public class ViewBuildingModel
    {
        public int ID;
        public string Name;
        public bool Surroundings;
        public ViewFragment MainUpload;
    }

    public class ViewFragment
    {
        public string ExternalID;
        public string DrawingExternalID;
        public string GeometrySelection;
        public string SheetName;
        public string FileName;
        public string BoundingVolume;
        /// <summary>
        /// Not nullable, so when no date is given it holds DateTime.MinValue rather than null.
        /// </summary>
        public DateTime UploadedDate;
    }

    public class ExportSettings
    {
        public int SelectedSiteID;
        public int SelectedBuildingID;
        public int SelectedModelID;
        public string ModelConflictMessage;
    }

    public class BuildingModelSelectionValidation
    {
        public string BuildingModelExternalId;
        public bool ShowMsgBox;
        public string DisplayMessage;
        public string Title;
    }

    public class DrawingExportSettings
    {
        public List<ViewFragment> Sheets;
        public List<ViewFragment> Views;
        public ViewBuildingModel BuildingModel;
    }

    public class SiteRestrictions
    {
        public bool LevelsAllowed;
        public int MaxBuildingPolygons;
        public int UsedBuildingPolygons;
        public int MaxDrawings;
        public int UsedDrawings;
    }

    public class LevelInfo
    {
        public string Name;
        public string ExternalID;
        public string DefaultDrawingExternalID;
        public bool Has3D;
        public double Elevation;
        /// <summary>
        /// LevelUserTypeEnum has no members, so this stays 0 unless a number is cast in.
        /// </summary>
        public LevelUserTypeEnum UserType;
    }

    public class DrawingInfo
    {
        public string ExternalID;
        public string Name;
        public string LevelExternalID;
        public string Discipline;
        public string SubDiscipline;
        public string DrawingNumber;
        public double OriginalElevation;
        /// <summary>
        /// Origin and the two direction vectors are class references, so each is null until
        /// assigned, and reading X, Y or Z then throws.
        /// </summary>
        public DrawingInfoVec3 Origin;
        public DrawingInfoVec3 UVec;
        public DrawingInfoVec3 VVec;
        public int Scale;
        public DrawingTypeEnum Type;
        public bool Mapped;
    }

    public class DrawingInfoVec3
    {
        public double X;
        public double Y;
        public double Z;
    }

    public class FragmentInfo
    {
        public string BoundingVolume;
        public string FileID;
        public string GeometrySelection;
        public string PayloadGuid;
        /// <summary>
        /// Json.NET writes a byte array as one base64 string, about four thirds of the raw size.
        /// </summary>
        public byte[] FileData;
        public DrawingInfo Drawing;
        public int PolygonCount;
        public bool IsMainFile;
    }

    public class BuildingStatus
    {
        public int SiteRightsID;
        public BuildingStatusEnum Status;
        public string StatusDetail;
    }
}
