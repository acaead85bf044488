using System.Collections;
using System.ComponentModel;
using System.Threading;
using RalsaRo.CalbedexAPI;
using CALBEDEX.ID.ClientLib;
using PluginCore;
using PluginCore.Interoperability;
using PluginCore.Logging;
using PluginCore.RPC;
using PluginCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Tekla.Structures.Model;
using TeklaShared.Common;
using Tekla2019.Upload.Wizard.Controls;
using Tekla2019.Upload.Wizard.Models;

namespace Tekla2019.Upload.Wizard.Views
{
    public partial class DocumentProperties : UserControl, IPage, IPublishingOption
    {
        private bool _itemsLoaded = false; 
        public static ComboBox FilenameComboBox;
        public static String FilenameComboBoxSelection;

        private string errorMessageOnLoad = "";
        private List<ComboBox> _errorComboBoxes = new List<ComboBox>();
        private List<ComboBox> _activeComboBoxes = new List<ComboBox>();
        public List<ViewModel.ListElement> SelectedElements = new List<ViewModel.ListElement>();
        
        public DocumentProperties()
        {
            InitializeComponent();

            Context = new ViewModel();
            Context.ReadyChanged += Context_ReadyChanged;
        }

        public PublishingOptions Options
        {
            get { return Context.Options; }
            set
            {
                if (Context != null)
                    Context.Options = value;
            }
        }

        public void Update()
        {
        }

        #region Implementation of IPage

        public string Title => "Document Properties";

        public bool NextEnabled => Context.NextEnabled;

        public bool SkipPage => CanSkip();

        public ViewModel Context
        {
            get { return (ViewModel) DataContext; }
            set { DataContext = value; }
        }

        public event VoidEventHandler CommitComplete;

        public event EventHandler ReadyChanged;

        private void Context_ReadyChanged(object sender, EventArgs e)
        {
            ReadyChanged?.Invoke(sender, e);
        }

        #endregion

        private bool CanSkip()
        {
            if (Context.Options.BoxSettings != null && Context.Options.BoxSettings.HasBoxPage)
                return !Context.Options.Sheets.Any(s => s.Operation != PublishingOptions.SheetSelectionObject.UpdateOperation.Delete) &&
                       !Context.Options.ExportMainDBE;
            return true;
        }

        public void Back()
        {
        }

        public void Commit()
        {
            if (CommitComplete != null && Context.List != null)
            {
                var files = Context.List?.Select(l => l.File).ToList();

                try
                {
                    if (!PreValidation(files))
                        return;

                    var syncedDUIDs = Context.Options.Sheets.Where(so => so.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Delete).Select(so => so.DrawingUniqueID).ToList();
                    PluginCore.RPC.ValidationResult validationResult = Context.BoxService.ValidateFiles3(files, syncedDUIDs, Options.BuildingBaseID);


                    if (validationResult != null)
                    {
                        var errors = validationResult.errors;
                        if (errors != null && errors.Any())
                        {
                            MessageBox.Show(string.Join("\n", errors));
                            return;
                        }

                        var warnings = validationResult.warnings;
                        if (warnings != null && warnings.Any())
                        {
                            MessageBox.Show(string.Join("\n", warnings));
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Log("Could not validate Box files " + e.Message, e);
                    if (e is BoxService.InvalidUserInputException)
                        MessageBox.Show(e.Message);
                    else if (e is BoxService.MFARequiredException)
                        MessageBox.Show("Project unavailable. Multifactor authentication required (2FA/MFA).");
                    else
                        MessageBox.Show("An error occurred while validating files for Box.");
                    return;
                }

                foreach (var element in Context.List)
                {
                    foreach (var property in element.Properties)
                    {
                        if (property.DropdownValues.Count > 0)
                        {
                            if (property.DisplayValue == null)
                            {
                                MessageBox.Show("Some files are missing the '" + property.BaseProperty.PropertyName + "' property value.");
                                return;
                            }
                        }
                    }
                }

                Options.PackedBoxSelections.Clear();
                Context.Options.BoxFiles = files;
                Context.Options.BoxUploadLogID = null;
                Context.Options.BoxUploadLogMessage = Context.LogMessage;
                Context.Options.BoxPackageSelectedID = Context.SelectedPackage?.PackageId;
                CommitComplete?.Invoke();
            }
        }

        private bool PreValidation(List<BoxCADFile> files)
        {
            if (files.Any(f => string.IsNullOrWhiteSpace(f.Name)))
            {
                MessageBox.Show("All files must have a name");
                return false;
            }
            foreach (var f in files)
            {
                if (f.Name.ContainsIllegalCharacter())
                {
                    MessageBox.Show("The filename '" + f.Name + "' contains an illegal character. Please rename the file.", "Illegal character in filename");
                    return false;
                }
            }
            
            if (Context.PackagesRequired && Context.SelectedPackage == null)
            {
                MessageBox.Show("You need to select a package.");
                return false;
            }
            if (files.Any(l => l.FolderID == null))
            {
                MessageBox.Show("All files needs to have a folder selected.");
                return false;
            }

            if (files.Any(
                    f => f.ModelFile && !Context.Options.BoxSettings.AllowedModelExtension.Any(e => f.Name.EndsWith(e))))
            {
                MessageBox.Show(Context.Options.BoxSettings.AllowedModelExtension.Count == 1
                            ? "All model files must have the extension: " + Context.Options.BoxSettings.AllowedModelExtension.Single() : "All model files must use one of these extensions: " + string.Join(", ", Context.Options.BoxSettings.AllowedModelExtension));
                return false;
            }

            if (files.Any(
                f => !f.ModelFile && !Context.Options.BoxSettings.AllowedDrawingExtension.Any(e => f.Name.EndsWith(e))))
            {
                MessageBox.Show(Context.Options.BoxSettings.AllowedDrawingExtension.Count() == 1
                        ? "All drawings must have the extension: " + Context.Options.BoxSettings.AllowedDrawingExtension.Single() : "All drawings must use one of these extensions: " + string.Join(", ", Context.Options.BoxSettings.AllowedDrawingExtension));
                return false;
            }

            if (files.Any(f => Context.Options.BoxSettings.AllowedDrawingExtension.Contains(f.Name) || Context.Options.BoxSettings.AllowedModelExtension.Contains(f.Name)))
            {
                MessageBox.Show("All files must have a name");
                return false;
            }
            
            return true;
        }

        public void Activate()
        {
            var teklaBaseName = Context.Options.Model.GetTeklaBaseName();
            Context.TeklaFileName = Options.Export3D ? teklaBaseName : teklaBaseName + "_{no3D}";
            Context.List = null;
            _itemsLoaded = false;
            ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }

        private void Path_Button_Click(object sender, RoutedEventArgs e)
        {
            var pathGetter = new FormBoxFolderTree(Context.Folders);
            ModalWindowHelper.Instance.ShowDialogCentered(pathGetter);
            string path = pathGetter.GetSelectedFolderPath();
            int? folderId = pathGetter.SelectedFolderItem?.ID;

            foreach (var folder in SelectedElements.Where(se => se.NewToBox))
            {
                if (string.IsNullOrWhiteSpace(path) || folderId == null)
                    continue;
                folder.FolderId = folderId;
                folder.Path = path;
            }
        }

        private void BoxDataGrid_OnTargetUpdated(object sender, DataTransferEventArgs e)
        {
            if ((sender as DataGrid)?.Items.Count < 1)
                return;

            
            if (_activeComboBoxes != null)
            {
                foreach (var comboBox in _activeComboBoxes)
                {
                    if (Options.UnpackedBoxSelections.ContainsKey(comboBox.Name))
                    {
                        var index = comboBox.Items.IndexOf(Options.UnpackedBoxSelections[comboBox.Name]);
                        comboBox.SelectedIndex = index != -1 ? index : 0;
                    }
                    else if (comboBox.Name.Equals("Filename"))
                        comboBox.SelectedIndex = 2;
                    else
                        comboBox.SelectedIndex = 0;
                }
            }

            _errorComboBoxes.Clear();
            _itemsLoaded = true;
        }


        private void BoxDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != sender)
                return;

            IList items = BoxDataGrid.SelectedItems;

            SelectedElements.Clear();
            foreach (var item in items)
            {
                SelectedElements.Add(item as ViewModel.ListElement);
            }
            
        }

        #region Nested type: ViewModel

        public class ViewModel : ViewModelBase, IPublishingOption
        {
            public bool ShowVersionsColumn = false;
            public bool ShowStatusColumn = false;

            public BoxService BoxService = null;
            private string _logMessage;

            private bool _nextEnabled;
            public List<BoxCADColumn> Columns = null;
            public List<BoxCADFolder> Folders = null;
            public List<BoxCADProperty> Properties = null;

            private bool _showPackages;

            private bool _showUploadLogTextBox;

            private ObservableItemCollection<ListElement> _list;
            private ViewPackageElement _selectedPackage;
            private List<ViewPackageElement> _selectablePackages;
            private int _ComboBoxSelectedIndex = -1;
            private List<string> _ComboBoxItems = null;

            public ObservableItemCollection<ListElement> List
            {
                get { return _list; }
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
                get { return _nextEnabled; }
                set
                {
                    if (_nextEnabled == value)
                        return;

                    _nextEnabled = value;
                    OnPropertyChanged(nameof(NextEnabled));
                    _asyncOperation.Post(a => ReadyChanged?.Invoke(null, null), null);
                }
            }

            public bool PackagesRequired { get; set; }
            public bool ShowPackages
            {
                get { return _showPackages; }
                set
                {
                    if (_showPackages == value)
                        return;

                    _showPackages = value;
                    OnPropertyChanged(nameof(ShowPackages));
                }
            }

            
            public bool ShowUploadLogTextBox
            {
                get { return _showUploadLogTextBox; }
                set
                {
                    if (_showUploadLogTextBox == value)
                        return;

                    _showUploadLogTextBox = value;
                    OnPropertyChanged(nameof(ShowUploadLogTextBox));
                }
            }

            public PublishingOptions Options { get; set; }
            public string TeklaFileName { get; set; }

            public string LogMessage
            {
                get { return _logMessage; }
                set
                {
                    if (_logMessage == value)
                        return;

                    _logMessage = value;
                    OnPropertyChanged(nameof(LogMessage));
                }
            }

            public ViewPackageElement SelectedPackage
            {
                get { return _selectedPackage; }
                set
                {
                    if (_selectedPackage == value)
                        return;

                    _selectedPackage = value;
                    OnPropertyChanged(nameof(SelectedPackage));
                }
            }

            public List<ViewPackageElement> SelectablePackages
            {
                get { return _selectablePackages; }
                set
                {
                    if (_selectablePackages == value)
                        return;

                    _selectablePackages = value;
                    OnPropertyChanged(nameof(SelectablePackages));
                }
            }

            public List<string> ComboBoxItems
            {
                get { return _ComboBoxItems; }
                set { _ComboBoxItems = value; OnPropertyChanged(nameof(ComboBoxItems)); }
            }

            private List<string> _ComboBoxItems2 = new List<string>();

            public List<string> ComboBoxItems2
            {
                get { return _ComboBoxItems2; }
                set { _ComboBoxItems2 = value; OnPropertyChanged(nameof(ComboBoxItems2)); }
            }

            private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);

            //Key = DUID, Value = FEID
            public Dictionary<string, string> DUIDtoFEID = new Dictionary<string, string>();

            public event EventHandler ReadyChanged;
            public event EventHandler GotColumns;

            #region IPublishingOption Members

            internal override void Activate(object dispatcher)
            {
                UpdateUI(((Dispatcher)dispatcher), () =>
                {
                    List = null;
                });

                NextEnabled = false;

                this.BoxService = new BoxService(Options.Auth, Options.BoxSettings.ProjectID, Options.BoxEndpoint);

                List<ListElement> filesToUpdate = new List<ListElement>();

                var drawings = new List<KeyValueStringString>();

                DUIDtoFEID.Clear();

                foreach (var o in Options.Sheets)
                {
                    DUIDtoFEID.Add(o.DrawingUniqueID, o.FragmentExternalID);
                    if (o.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Add || o.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Update)
                        drawings.Add(new KeyValueStringString { Key = o.DrawingUniqueID, Value = ModelHelper.GetCalbedexName(o.Name, o.SheetNumber, Options.NameFormatIndex) });
                }

                var titleDict = drawings.ToDictionary(x => x.Key, x => x.Value);

                var success = true;
                try
                {
                    //Get the UploadData from box
                    BoxCADUploadData uploadData = BoxService.GetUploadData2(drawings, Options.ExportMainDBE, TeklaFileName, Options.BuildingModelID != 0 ? (int?)Options.BuildingModelID : null, Options.BuildingBaseID);
                    Folders = uploadData.Folders;
                    Columns = uploadData.Columns;
                    foreach (var file in uploadData.Files)
                    {
                        var initialStatus = file.SelectableStatusKeyValues.SingleOrDefault(s => s.Key == file.SelectedStatusID) ??
                                            file.SelectableStatusKeyValues.FirstOrDefault();

                        var selectableStatuses = new ObservableItemCollection<ViewKeyValueIntString>(file.SelectableStatusKeyValues.Select(s => new ViewKeyValueIntString { Key = s.Key, Value = s.Value }).ToList());

                        if (file.ModelFile)
                        {
                            filesToUpdate.Add(new ListElement
                            {
                                Title = TeklaFileName,
                                FileName = file.Name,
                                BoxFileName = file.ExistingBoxName,
                                Guid = file.ExternalID,
                                Path =file.Path,
                                Version = file.Version,
                                FolderId = file.FolderID,
                                MasterId = file.MasterID,
                                AreaFileID = file.AreaFileID,
                                ModelFile = file.ModelFile,
                                Properties =
                                    new ObservableItemCollection<ViewPropertyValue>(
                                        file.Properties.Select(p => ViewPropertyValue.From(p, !file.ModelFile)).ToList()),
                                AssetType = file.AssetTypeName,
                                StatusCodeRequired = file.StatusCodeRequired,
                                SelectableStatuses = selectableStatuses,
                                SelectedStatus = initialStatus?.Key

                            });
                        }
                        else
                        {
                            filesToUpdate.Add(new ListElement
                            {
                                Title = titleDict[file.ExternalID],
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
                                        file.Properties.Select(p => ViewPropertyValue.From(p, !file.ModelFile)).ToList()),
                                AssetType = file.AssetTypeName,
                                StatusCodeRequired = file.StatusCodeRequired,
                                SelectableStatuses = selectableStatuses,
                                SelectedStatus = initialStatus?.Key

                            });
                        }

                    }

                    SelectedPackage = null;
                    SelectablePackages = uploadData.PackageUploadItems?.Select(p => new ViewPackageElement { PackageId = p.PackageID, Name = p.PackageName }).ToList();
                    PackagesRequired = uploadData.PackageRequired;

                    ShowUploadLogTextBox = Options.BoxSettings.ShowUploadLogTextBox;
                    ShowPackages = Options.BoxSettings.ShowPackages;
                    Properties = uploadData.Files.First().Properties;
                    ShowVersionsColumn = uploadData.Files.Any(f => !string.IsNullOrWhiteSpace(f.Version));
                    ShowStatusColumn = uploadData.ShowStatusColumn;

                }
                catch (Exception e)
                {
                    if (e is BoxService.InvalidUserInputException)
                        System.Windows.MessageBox.Show(e.Message);
                    else if (e is BoxService.MFARequiredException)
                        System.Windows.MessageBox.Show("Project unavailable. Multifactor authentication required (2FA/MFA).");
                    else
                        System.Windows.MessageBox.Show(e.Message);
                    success = false;
                }

                UpdateUI(((Dispatcher)dispatcher), () =>
                {
                    List?.Clear();
                    if (filesToUpdate.Any())
                        List = new ObservableItemCollection<ListElement>(filesToUpdate);
                });
                NextEnabled = success;
            }

            #endregion

            public class ListElement : SelectionObject
            {
                public int? MasterId;
                public int? AreaFileID;
                public int? FolderId;
                public bool ModelFile;

                private string _name;
                private string _filename;
                private string _title;
                private string _version;
                private string _path;
                private bool _showStatusColumn;
                private string _assetType;
                private int? _selectedStatus;
                private ObservableItemCollection<ViewPropertyValue> _properties;
                private ObservableItemCollection<ViewKeyValueIntString> _selectableStatuses;
                private bool _isReadOnly;

                public override string Name
                {
                    get { return _name; }
                    set
                    {
                        if (_name == value)
                            return;

                        _name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }

                public string FileName
                {
                    get { return _filename; }
                    set
                    {
                        if (_filename == value)
                            return;

                        _filename = value;
                        OnPropertyChanged(nameof(FileName));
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
                            return;

                        _title = value;
                        OnPropertyChanged(nameof(Title));
                    }
                }

                public string Version
                {
                    get { return _version; }
                    set
                    {
                        if (_version == value)
                            return;

                        _version = value;
                        OnPropertyChanged(nameof(Version));
                    }
                }

                public string Path
                {
                    get { return _path; }
                    set
                    {
                        if (_path == value)
                            return;

                        _path = value;
                        OnPropertyChanged(nameof(Path));
                    }
                }

                public string AssetType
                {
                    get { return _assetType; }
                    set
                    {
                        if (_assetType == value)
                            return;

                        _assetType = value;
                        OnPropertyChanged(nameof(AssetType));
                    }
                }

                public int? SelectedStatus
                {
                    get { return _selectedStatus; }
                    set
                    {
                        if (_selectedStatus == value)
                            return;

                        _selectedStatus = value;
                        OnPropertyChanged(nameof(SelectedStatus));
                    }
                }

                public bool StatusCodeRequired;
                public bool NewToBox => MasterId == null;
                public bool IsModelFile { get; set; }

                public bool ShowStatusColumn
                {
                    get { return _showStatusColumn; }
                    set
                    {
                        if (_showStatusColumn == value)
                            return;

                        _showStatusColumn = value;
                        OnPropertyChanged(nameof(ShowStatusColumn));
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
                        OnPropertyChanged(nameof(IsReadOnly));
                    }
                }

                public BoxCADFile File => new BoxCADFile
                {
                    ExternalID = Guid,
                    Name = FileName,
                    MasterID = MasterId,
                    AreaFileID = AreaFileID,
                    FolderID = FolderId,
                    ModelFile = ModelFile,
                    Properties = Properties.Select(p => p.Pack()).ToList(),
                    SelectedStatusID = SelectedStatus,
                    StatusCodeRequired = StatusCodeRequired,
                    Path = Path,
                };

                public ObservableItemCollection<ViewPropertyValue> Properties
                {
                    get { return _properties; }
                    set
                    {
                        if (_properties == value)
                            return;

                        _properties = value;
                        OnPropertyChanged(nameof(Properties));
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
                        OnPropertyChanged(nameof(SelectableStatuses));
                    }
                }
            }

            public class ViewKeyValueIntString : ObservableObject
            {
                public int Key { get; set; }
                public string Value { get; set; }
            }

            public class ViewPropertyValue : ObservableObject
            {
                public BoxCADProperty BaseProperty;

                private string _displayValue;
                private string _boxDisplayValue;
                private DateTime? _date;
                private DateTime? _boxDate;
                private bool _drawing;
                private bool _isReadOnly;
                private List<string> _dropdownValues;

                public string DisplayValue
                {
                    get { return _displayValue; }
                    set
                    {
                        if (_displayValue == value)
                            return;
                        _displayValue = value;
                        OnPropertyChanged(nameof(DisplayValue));
                    }
                }

                public string BoxDisplayValue
                {
                    get { return _boxDisplayValue; }
                    set
                    {
                        if (_boxDisplayValue == value)
                            return;
                        _boxDisplayValue = value;
                        OnPropertyChanged(nameof(BoxDisplayValue));
                    }
                }

                public DateTime? Date
                {
                    get { return _date; }
                    set
                    {
                        if (_date == value)
                            return;
                        _date = value;
                        OnPropertyChanged(nameof(Date));
                    }
                }

                public DateTime? BoxDate
                {
                    get { return _boxDate; }
                    set
                    {
                        if (_boxDate == value)
                            return;
                        _boxDate = value;
                        OnPropertyChanged(nameof(BoxDate));
                    }
                }

                public bool Drawing
                {
                    get { return _drawing; }
                    set
                    {
                        if (_drawing == value)
                            return;
                        _drawing = value;
                        OnPropertyChanged(nameof(Drawing));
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
                        OnPropertyChanged(nameof(IsReadOnly));
                    }
                }

                public List<string> DropdownValues
                {
                    get { return _dropdownValues; }
                    set
                    {
                        if (_dropdownValues == value)
                            return;
                        _dropdownValues = value;
                        OnPropertyChanged(nameof(DropdownValues));
                    }
                }

                public BoxCADProperty Pack()
                {
                    string num;
                    switch (BaseProperty.PropertyType)
                    {
                        case PropertyTypeEnum.String:
                        case PropertyTypeEnum.MetadataString:
                        case PropertyTypeEnum.AssetAttribute:
                            num = DisplayValue;
                            break;
                        case PropertyTypeEnum.DateTime:
                        case PropertyTypeEnum.MetadataDateTime:
                            num = Date?.Ticks.ToString();
                            break;
                        default:
                            throw new NotSupportedException();
                    }

                    return new BoxCADProperty
                    {
                        PropertyDefinitionMasterID = BaseProperty.PropertyDefinitionMasterID,
                        DummyString = num
                    };
                }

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

            public class ViewPackageElement : SelectionObject
            {
                public int? PackageId;

                public override string Name { get; set; }
            }
        }

        #endregion


    }
}
