/*
 * Loads Box upload metadata for the sheets chosen earlier in the wizard and presents each drawing
 * or model file as an editable grid row. Activate runs on a thread-pool thread: it builds a name
 * for each new or updated sheet, calls GetUploadData2, turns every returned file into a
 * ListElement holding ViewPropertyValue cells and status choices, and then swaps the rows into
 * List through the dispatcher. NextEnabled is false while loading and is set to the outcome at the
 * end, and each real change to it posts ReadyChanged. ListElement.File and ViewPropertyValue.Pack
 * turn the edited rows back into BoxCADFile and BoxCADProperty objects for the page's Commit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using PluginCore.Environment;
using PluginCore.RPC;
using PluginCore.Upload.Services;
using PluginCore.Utilities;
using PluginCore.Utility;
using Tekla2019.Upload.Wizard.Controls;
using Tekla2019.Upload.Wizard.Models;
using TeklaShared.Common;
using DateTime = System.DateTime;

namespace Tekla2019.Upload.Wizard.Views
{
    public partial class DocumentProperties
    {
        public class ViewModel : ViewModelBase, IPublishingOption
        {
            private int _ComboBoxSelectedIndex = -1;
            private List<string> _ComboBoxItems2 = new List<string>();
            /// <summary>
            /// Created during field initialization, so it captures the SynchronizationContext of
            /// the thread that constructs the view model (the page constructor); Post runs
            /// callbacks on that context even when NextEnabled is set from the worker thread in
            /// Activate.
            /// </summary>
            private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);
            private List<string> _ComboBoxItems;
            public BoxService BoxService;

            /// <summary>
            /// Raised through _asyncOperation with a null sender and null args, and only when
            /// NextEnabled actually changes value.
            /// </summary>
            public event EventHandler ReadyChanged;
            public event EventHandler GotColumns;

            /// <summary>
            /// Rebuilt on every Activate from Options.Sheets. It maps each sheet's DrawingUniqueID
            /// to its FragmentExternalID; a duplicate DrawingUniqueID makes Add throw before the
            /// try block in Activate is reached.
            /// </summary>
            public Dictionary<string, string> DUIDtoFEID = new Dictionary<string, string>();

            string _logMessage;
            bool _nextEnabled;
            bool _showPackages;
            bool _showUploadLogTextBox;
            ObservableItemCollection<ListElement> _list;
            ViewPackageElement _selectedPackage;
            List<ViewPackageElement> _selectablePackages;
            /// <summary>
            /// Columns, Folders and Properties are overwritten by a successful Activate; Folders is
            /// what the page's folder dialog shows, and Properties is the property list of the
            /// first returned file only.
            /// </summary>
            public List<BoxCADColumn> Columns;
            public List<BoxCADFolder> Folders;
            public List<BoxCADProperty> Properties;
            public bool ShowVersionsColumn;
            public bool ShowStatusColumn;

            /// <summary>
            /// Null while Activate is loading, and stays null when the service returns no rows,
            /// which makes the page's Commit do nothing.
            /// </summary>
            public ObservableItemCollection<ListElement> List
            {
                get
                {
                    return _list;
                }
                set
                {
                    if (_list == value)
                        return;
                    _list = value;
                    OnPropertyChanged("List");
                }
            }

            public bool NextEnabled
            {
                get
                {
                    return _nextEnabled;
                }
                // Only a real change raises PropertyChanged and posts ReadyChanged, so assigning
                // the current value again notifies nobody.
                set
                {
                    if (_nextEnabled != value)
                    {
                        _nextEnabled = value;
                        OnPropertyChanged("NextEnabled");
                        _asyncOperation.Post((object a) =>
                        {
                            ReadyChanged?.Invoke(null, null);
                        }, null);
                    }
                }
            }

            /// <summary>
            /// Copied from the service result; when true, the page refuses to commit until
            /// SelectedPackage is set.
            /// </summary>
            public bool PackagesRequired { get; set; }

            public bool ShowPackages
            {
                get
                {
                    return _showPackages;
                }
                set
                {
                    if (_showPackages == value)
                        return;
                    _showPackages = value;
                    OnPropertyChanged("ShowPackages");
                }
            }

            public bool ShowUploadLogTextBox
            {
                get
                {
                    return _showUploadLogTextBox;
                }
                set
                {
                    if (_showUploadLogTextBox == value)
                        return;
                    _showUploadLogTextBox = value;
                    OnPropertyChanged("ShowUploadLogTextBox");
                }
            }

            public PublishingOptions Options { get; set; }

            public string TeklaFileName { get; set; }

            public string LogMessage
            {
                get
                {
                    return _logMessage;
                }
                set
                {
                    if (_logMessage == value)
                        return;
                    _logMessage = value;
                    OnPropertyChanged("LogMessage");
                }
            }


            public ViewPackageElement SelectedPackage
            {
                get
                {
                    return _selectedPackage;
                }
                set
                {
                    if (_selectedPackage == value)
                        return;
                    _selectedPackage = value;
                    OnPropertyChanged("SelectedPackage");
                }
            }

            /// <summary>
            /// Null when the service result has no PackageUploadItems, because of the
            /// null-conditional Select.
            /// </summary>
            public List<ViewPackageElement> SelectablePackages // Available Packages
            {
                get
                {
                    return _selectablePackages;
                }
                set
                {
                    if (_selectablePackages == value)
                        return;
                    _selectablePackages = value;
                    OnPropertyChanged("SelectablePackages");
                }
            }

            public List<string> ComboBoxItems
            {
                get
                {
                    return _ComboBoxItems;
                }
                // Unlike the other properties, this setter raises PropertyChanged even when the
                // same list is assigned again.
                set
                {
                    _ComboBoxItems = value;
                    OnPropertyChanged("ComboBoxItems");
                }
            }

            public List<string> ComboBoxItems2
            {
                get
                {
                    return _ComboBoxItems2;
                }
                set
                {
                    _ComboBoxItems2 = value;
                    OnPropertyChanged("ComboBoxItems2");
                }
            }

            /// <summary>
            /// The page queues this on the thread pool with its Dispatcher as the state argument,
            /// so changes to List go through UpdateUI on that dispatcher. It also replaces
            /// BoxService, which Commit later uses for validation.
            /// </summary>
            internal override void Activate(object dispatcher)
            {
                // Clears the rows from any earlier activation so stale files are not shown while
                // the new data loads.
                UpdateUI((Dispatcher)dispatcher, () =>
                {
                    List = null;
                });

                // Reports the page as not ready for the whole load; the setter posts ReadyChanged
                // so the wizard can disable its Next button.
                NextEnabled = false;

                BoxService = new BoxService(Options.Auth, Options.BoxSettings.ProjectID, Options.BoxEndpoint);

                var filesToUpdate = new List<ListElement>();
                var files = new List<KeyValueStringString>();
                DUIDtoFEID.Clear();

                foreach (var sheet in Options.Sheets)
                {
                    // Every sheet is mapped, including ones marked for deletion; only New and
                    // Update sheets are sent to the service below.
                    DUIDtoFEID.Add(sheet.DrawingUniqueID, sheet.FragmentExternalID);

                    if (sheet.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.New ||
                        sheet.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Update)
                    {
                        // Key is the sheet's DrawingUniqueID and Value is its display name, built
                        // from Name and SheetNumber in the layout chosen by NameFormatIndex.
                        files.Add(new KeyValueStringString
                        {
                            Key = sheet.DrawingUniqueID,
                            Value = ModelHelper.GetCalbedexName(sheet.Name, sheet.SheetNumber, Options.NameFormatIndex)
                        });
                    }
                }

                // Drawing rows are titled by looking up the returned file's ExternalID here; an
                // ExternalID that is not one of the sent keys throws KeyNotFoundException, which
                // the catch below treats as a failed load.
                var calbedexNames = files.ToDictionary(x => x.Key, x => x.Value);

                var success = true;
                try
                {
                    // A BuildingModelID of 0 is sent as null, so 0 becomes null and 42 stays 42;
                    // BuildingBaseID is passed unchanged.
                    var result = BoxService.GetUploadData2(files, Options.ExportMainDBE, TeklaFileName,
                        Options.BuildingModelID != 0 ? (int?)Options.BuildingModelID : null, Options.BuildingBaseID);

                    Folders = result.Folders;
                    Columns = result.Columns;

                    foreach (var file in result.Files)
                    {
                        // Picks the option whose Key equals SelectedStatusID and otherwise the
                        // first option; e.g. options {1, 2} with SelectedStatusID 2 give 2, and
                        // with 5 or null give 1. An empty list gives null, and two options sharing
                        // the key make SingleOrDefault throw.
                        var selectedStatus = file.SelectableStatusKeyValues.SingleOrDefault(s => s.Key == file.SelectedStatusID) ?? file.SelectableStatusKeyValues.FirstOrDefault();
                        var selectableValues = new ObservableItemCollection<ViewKeyValueIntString>(file.SelectableStatusKeyValues.Select(s => new ViewKeyValueIntString { Key = s.Key, Value = s.Value }).ToList());

                        // Model-file rows are titled with TeklaFileName and drawing rows with the
                        // name built for their sheet; otherwise both branches fill the same
                        // fields, and each property cell gets Drawing = !ModelFile.
                        if (file.ModelFile)
                        {
                            filesToUpdate.Add(new ListElement
                            {
                                Title = TeklaFileName,
                                FileName = file.Name,
                                BoxFileName = file.ExistingBoxName,
                                Guid = file.ExternalID,
                                Path = file.Path,
                                Version = file.Version,
                                FolderId = file.FolderID,
                                MasterId = file.MasterID,
                                AreaFileID = file.AreaFileID,
                                ModelFile = file.ModelFile,
                                Properties =
                                    new ObservableItemCollection<ViewPropertyValue>(
                                        file.Properties
                                            .Select(p => ViewPropertyValue.From(p, !file.ModelFile))
                                            .ToList()),
                                AssetType = file.AssetTypeName,
                                StatusCodeRequired = file.StatusCodeRequired,
                                SelectableStatuses = selectableValues,
                                SelectedStatus = selectedStatus?.Key
                            });
                        }
                        else
                        {
                            filesToUpdate.Add(new ListElement
                            {
                                Title = calbedexNames[file.ExternalID],
                                FileName = file.Name,
                                BoxFileName = file.ExistingBoxName,
                                Guid = file.ExternalID,
                                Path = file.Path,
                                Version = file.Version,
                                FolderId = file.FolderID,
                                MasterId = file.MasterID,
                                AreaFileID = file.AreaFileID,
                                ModelFile = file.ModelFile,
                                Properties =
                                    new ObservableItemCollection<ViewPropertyValue>(
                                        file.Properties
                                            .Select(p => ViewPropertyValue.From(p, !file.ModelFile))
                                            .ToList()),
                                AssetType = file.AssetTypeName,
                                StatusCodeRequired =  file.StatusCodeRequired,
                                SelectableStatuses = selectableValues,
                                SelectedStatus = selectedStatus?.Key
                            });
                        }
                    }

                    // Reset so that a package chosen during an earlier activation cannot remain
                    // selected against a new package list.
                    SelectedPackage = null;
                    SelectablePackages = result.PackageUploadItems?.Select(p => new ViewPackageElement
                    {
                        PackageId = p.PackageID,
                        Name = p.PackageName
                    }).ToList();
                    
                    PackagesRequired = result.PackageRequired;

                    ShowUploadLogTextBox = Options.BoxSettings.ShowUploadLogTextBox;
                    ShowPackages = Options.BoxSettings.ShowPackages;


                    // First throws InvalidOperationException when the service returns no files;
                    // the catch then treats this as a failed load and Next stays disabled.
                    Properties = result.Files.First().Properties;
                    // The version column is shown only if at least one file has a non-blank
                    // Version.
                    ShowVersionsColumn = result.Files.Any(f => !string.IsNullOrWhiteSpace(f.Version));
                    ShowStatusColumn = result.ShowStatusColumn;

                }
                catch (Exception e)
                {
                    // The message boxes are shown from the thread-pool thread that runs Activate;
                    // MFARequiredException gets a fixed text and every other exception shows its
                    // own message.
                    if (e is BoxService.InvalidUserInputException)
                    {
                        MessageBox.Show(e.Message);
                    }
                    else if (e is BoxService.MFARequiredException)
                    {
                        MessageBox.Show("Project unavailable. Multifactor authentication required (2FA/MFA).");
                    }
                    else
                    {
                        MessageBox.Show(e.Message);
                    }
                    // Keeps Next disabled below. Rows already built before the exception are still
                    // placed in List.
                    success = false;
                }

                UpdateUI((Dispatcher)dispatcher, () =>
                {
                    // List was set to null at the start of Activate, so this Clear only has an
                    // effect if something assigned List in between.
                    List?.Clear();

                    // With no rows, List stays null instead of holding an empty collection.
                    if (filesToUpdate.Any())
                        List = new ObservableItemCollection<ListElement>(filesToUpdate);

                });
                // Set last, so that the page only reports ready after the new rows have been
                // handed to UpdateUI.
                NextEnabled = success;
            }


            /// <summary>
            /// One grid row. Editable fields raise PropertyChanged for the bindings, and File packs
            /// the current values for upload.
            /// </summary>
            public class ListElement : SelectionObject
            {
                private bool _showStatusColumn;
                private bool _isReadOnly;
                private string _name;
                private string _filename;
                private string _title;
                private string _version;
                private string _path;
                private string _assetType;

                private int? _selectedStatus;

                private ObservableItemCollection<ViewPropertyValue> _properties;
                private ObservableItemCollection<ViewKeyValueIntString> _selectableStatuses;
                /// <summary>
                /// Null means the file is not yet in Box (see NewToBox); only those rows accept a
                /// folder chosen through the page's folder button.
                /// </summary>
                public int? MasterId;
                public int? AreaFileID;

                public override string Name
                {
                    get { return _name; }
                    set
                    {
                        if (_name == value)
                        {
                            return;
                        }
                        _name = value;
                        OnPropertyChanged("Name");
                    }
                }
                public string FileName
                {
                    get { return _filename; }
                    set
                    {
                        if (_filename == value)
                        {
                            return;
                        }
                        _filename = value;
                        OnPropertyChanged("FileName");
                    }
                }
                
                public string TeklaName { get; set; }
                public string BoxFileName { get; set; }

                public string Title
                {
                    get { return _title; }
                    set
                    {
                        if (_title == value)
                        {
                            return;
                        }
                        _title = value;
                        OnPropertyChanged("Title");
                    }
                }

                public string Version
                {
                    get { return _version; }
                    set
                    {
                        if (_version == value)
                        {
                            return;
                        }
                        _version = value;
                        OnPropertyChanged("Version");
                    }
                }
                public string Path
                {
                    get { return _path; }
                    set
                    {
                        if (_path == value)
                        {
                            return;
                        }
                        _path = value;
                        OnPropertyChanged("Path");
                    }
                }

                public string AssetType
                {
                    get { return _assetType; }
                    set
                    {
                        if (_assetType == value)
                        {
                            return;
                        }
                        _assetType = value;
                        OnPropertyChanged("AssetType");
                    }
                }

                public int? SelectedStatus
                {
                    get { return _selectedStatus; }
                    set {
                        if (_selectedStatus == value)
                        {
                            return;
                        }
                        _selectedStatus = value;
                        OnPropertyChanged("SelectedStatus");
                    }
                        
                }


                public int? FolderId;
                public bool NewToBox => !MasterId.HasValue;


                /// <summary>
                /// Chooses the extension rule applied to the file name in the page's PreValidation
                /// and, in Activate, which source the row title comes from.
                /// </summary>
                public bool ModelFile;
                public bool StatusCodeRequired;
                public bool IsModelFile { get; set; }

                public bool ShowStatusColumn
                {
                    get { return _showStatusColumn; }
                    set
                    {
                        if (_showStatusColumn == value)
                            return;
                        _showStatusColumn = value;
                        OnPropertyChanged("ShowStatusColumn");
                    }
                }

                public bool IsReadOnly
                {
                    get { return _isReadOnly; }
                    set
                    {
                        if (_isReadOnly == value)
                            return;
                        _isReadOnly = value;
                        OnPropertyChanged("IsReadOnly");
                    }
                }

                /// <summary>
                /// Builds a new BoxCADFile from the row's current values on every read. Title,
                /// Version, BoxFileName and TeklaName are left out, and each cell goes through
                /// Pack, which can throw NotSupportedException.
                /// </summary>
                public BoxCADFile File
                {
                    get
                    {
                        return new BoxCADFile
                        {
                            ExternalID = Guid,
                            Name = FileName,
                            MasterID = MasterId,
                            AreaFileID = AreaFileID,
                            FolderID = FolderId,
                            ModelFile = ModelFile,
                            Properties =
                                Properties.Select(p => p.Pack()).ToList(),
                            SelectedStatusID = SelectedStatus,
                            StatusCodeRequired = StatusCodeRequired,
                            Path = Path
                        };
                    }
                }

                public ObservableItemCollection<ViewPropertyValue> Properties
                {
                    get { return _properties; }
                    set
                    {
                        if (_properties == value)
                            return;
                        _properties = value;
                        OnPropertyChanged("Properties");
                    }
                }

                public ObservableItemCollection<ViewKeyValueIntString> SelectableStatuses
                {
                    get { return _selectableStatuses; }
                    set
                    {
                        if (_selectableStatuses == value)
                            return;
                        _selectableStatuses = value;
                        OnPropertyChanged("SelectableStatuses");
                    }
                }
            }

            /// <summary>
            /// Plain key/value pair for the status choices; its setters raise no change
            /// notification.
            /// </summary>
            public class ViewKeyValueIntString : ObservableObject
            {
                public int Key { get; set; }
                public string Value { get; set; }
            }

            /// <summary>
            /// One property cell. DisplayValue and Date hold the user's edits, BoxDisplayValue and
            /// BoxDate keep the values as received, and BaseProperty supplies the type and
            /// definition ID that Pack needs.
            /// </summary>
            public class ViewPropertyValue : ObservableObject
            {
                private string _displayValue;
                private string _boxDisplayValue;
                private DateTime? _date;
                private DateTime? _boxDate;
                private bool _drawing;
                private bool _isReadOnly;
                private List<string> _dropdownValues;

                public BoxCADProperty BaseProperty;

                public string DisplayValue
                {
                    get
                    {
                        return _displayValue;
                    }
                    set
                    {
                        if (_displayValue == value)
                        {
                            return;
                        }
                        _displayValue = value;
                        OnPropertyChanged("DisplayValue");
                    }
                }

                public string BoxDisplayValue
                {
                    get
                    {
                        return _boxDisplayValue;
                    }
                    set
                    {
                        if (_boxDisplayValue == value)
                        {
                            return;
                        }

                        _boxDisplayValue = value;
                        OnPropertyChanged("BoxDisplayValue");
                    }
                }

                public DateTime? Date
                {
                    get
                    {
                        return _date;
                    }
                    set
                    {
                        if (_date == value)
                        {
                            return;
                        }
                        _date = value;
                        OnPropertyChanged("Date");
                    }
                }

                public DateTime? BoxDate
                {
                    get { return _boxDate; }
                    set
                    {
                        if (_boxDate == value)
                        {
                            return;
                        }
                        _boxDate = value;
                        OnPropertyChanged("BoxDate");
                    }
                }

                public bool Drawing
                {
                    get { return _drawing; }
                    set
                    {
                        if (_drawing == value)
                        {
                            return;
                        }
                        _drawing = value;
                        OnPropertyChanged("Drawing");
                    }
                }



                public bool IsReadOnly
                {
                    get { return _isReadOnly; }
                    set {
                        if (_isReadOnly == value)
                        {
                            return;
                        }

                        _isReadOnly = value; 
                        OnPropertyChanged("IsReadOnly");
                    }
                }

                public List<string> DropdownValues
                {
                    get
                    {
                        return _dropdownValues;
                    }
                    set
                    {
                        if (_dropdownValues == value)
                            return;
                        _dropdownValues = value;
                        OnPropertyChanged("DropdownValues");
                    }
                }

                /// <summary>
                /// Text, Select and Boolean send DisplayValue unchanged. Date and FunctionalDate
                /// send Date.Ticks as a decimal string, or null when no date is set. Any other type
                /// throws NotSupportedException.
                /// </summary>
                public BoxCADProperty Pack()
                {
                    string value;
                    switch (BaseProperty.PropertyType)
                    {
                        case PropertyTypeEnum.Text:
                        case PropertyTypeEnum.Select:
                            value = DisplayValue;
                            break;
                        case PropertyTypeEnum.Date:
                        case PropertyTypeEnum.FunctionalDate:
                            value = Date?.Ticks.ToString();
                            break;
                        case PropertyTypeEnum.Boolean:
                            value = DisplayValue;
                            break;
                        default:
                            throw new NotSupportedException("Unsupported property type: " + BaseProperty.PropertyType);
                    }

                    // Only the definition ID and the packed value are carried over; the other
                    // fields of BaseProperty are not copied.
                    return new BoxCADProperty
                    {
                        PropertyDefinitionMasterID = BaseProperty.PropertyDefinitionMasterID,
                        DummyString = value
                    };
                }

                /// <summary>
                /// The editable copies and the Box copies start from the same DummyString and
                /// DummyDateTime, so the two differ only once the user edits the cell.
                /// </summary>
                public static ViewPropertyValue From(BoxCADProperty property, bool drawing)
                {
                    return new ViewPropertyValue
                    {
                        DisplayValue = property.DummyString,
                        Date = property.DummyDateTime,
                        DropdownValues = property.DropdownValues,
                        BaseProperty = property,
                        Drawing = drawing,
                        BoxDisplayValue = property.DummyString,
                        BoxDate = property.DummyDateTime
                    };
                }
            }

            /// <summary>
            /// PackageId is what Commit stores as Options.BoxPackageSelectedID when this package is
            /// selected.
            /// </summary>
            public class ViewPackageElement : SelectionObject
            {
                public override string Name { get; set; }
                public int? PackageId;

            }
        }
    }
}
