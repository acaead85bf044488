/*
 * Data shapes for uploading CAD files into box folders: files with their properties and selectable
 * statuses, folders, packages, upload settings, upload metadata, validation results, project
 * settings and error log entries. They hold only public fields and no behavior. Reference and
 * nullable fields start null, so an unset ID stays distinct from 0.
 */
using System;
using System.Collections.Generic;

namespace PluginCore.RPC
{
    public class BoxCADFile
    {
        public string ExternalID;
        public string Name;
        public string Path;
        public string ExistingBoxName;
        public string Version;
        public string AssetTypeName;
        public int? MasterID;
        public int? AreaFileID;
        public int? FolderID;
        public int? SelectedStatusID;
        public bool ModelFile;
        public bool StatusCodeRequired;
        /// <summary>
        /// Starts null, not empty, so code reading a file that arrived without properties must
        /// check for null before iterating.
        /// </summary>
        public List<BoxCADProperty> Properties;
        public List<KeyValueIntString> SelectableStatusKeyValues;
    }

    public class BoxCADFolder
    {
        public int ID;
        public int? ParentID;
        public string Name;
        public bool HasWritePermission;
    }

    public class BoxCADProperty
    {
        public int PropertyDefinitionMasterID;
        public string PropertyName;
        public PropertyTypeEnum PropertyType;
        public string DummyString;
        public DateTime? DummyDateTime;
        public List<string> DropdownValues;
    }

    /// <summary>
    /// Declares no fields, so each column serializes as an empty JSON object and any incoming
    /// column data is dropped on deserialization.
    /// </summary>
    public class BoxCADColumn
    {
    }

    public class BoxCADSettings
    {
        public int ProjectID;
        public bool HasBoxPage;
        public bool ShowPackages;
        public bool ShowUploadLogTextBox;
        /// <summary>
        /// Under default serialization the field name is the JSON property name, so renaming it
        /// changes the name the peer must use.
        /// </summary>
        public bool UploadAllHiddden;
        public List<string> AllowedModelExtension;
        /// <summary>
        /// When deserializing, Json.NET fills an IEnumerable&lt;string&gt; field with a
        /// List&lt;string&gt;.
        /// </summary>
        public IEnumerable<string> AllowedDrawingExtension;
    }

    public class BoxCADPackage
    {
        public int PackageID;
        public string PackageName;
    }

    public class BoxCADUploadData
    {
        public List<BoxCADFolder> Folders;
        public List<BoxCADColumn> Columns;
        public List<BoxCADFile> Files;
        public bool PackageRequired;
        public bool ShowStatusColumn;
        public List<BoxCADPackage> PackageUploadItems;
    }

    public class BoxUploadMetaData
    {
        public string Filename;
        public string DbePdfFilePath;
        public int? FolderID;
        public int? MasterID;
        public int? AreaFileID;
        public int? StatusCodeID;
        public int? UploadLogID;
        public int? SelectedPackageID;
        /// <summary>
        /// Unlike BoxCADFile.Properties, each entry here carries only an integer key and a string
        /// value.
        /// </summary>
        public List<KeyValueIntString> Properties;
    }

    public class KeyValueIntString
    {
        public int Key;
        public string Value;
    }

    public class KeyValueStringString
    {
        public string Key;
        public string Value;
    }

    public class ValidationResult
    {
        public List<string> errors;
        public List<string> warnings;
    }

    public class BoxCommentProjectSetting
    {
        public int? ProjectID;
        public int? SiteRightID;
        public int? SiteID;
        public string ProjectName;
    }

    public class BoxCADErrorLogEntry
    {
        public int? ProjectID;
        public int? SiteRightsID;
        public string CustomMessage;
        public string UserMessage;
        public string Plugin;
        public string PluginVersion;
        public string ExceptionMessage;
        public string ExceptionType;
        public string StackTrace;
        public bool IsCritical;
    }
}
