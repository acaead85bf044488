using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Linq;
using PluginCore.RPC;
using System.Windows.Documents;
using Tekla2019.Upload.Wizard.Models;
using RalsaRo;
using static TeklaShared.Common.ModelHelper;

namespace Tekla2019.Upload.Wizard.Views
{
    /// <summary>
    /// Interaction logic for BuildingSelection.xaml
    /// </summary>
    public partial class BuildingSelection : UserControl, IPage, IPublishingOption
    {
        public BuildingSelection()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                var context = new ViewModel();
                DataContext = context;
                Context.ReadyChanged += ContextReadyChanged;
            }
        }

        public System.EventHandler<SiteChangedEventArgs> EventHandler;

        public event VoidEventHandler CommitComplete;

        public event System.EventHandler ReadyChanged;


        public PublishingOptions Options
        {
            get { return Context.Options;}
            set 
            { 
                if(Context != null)
                    Context.Options = value; 
            }
        }

        public void Update()
        {

        }

        public string Title
        {
            get { return "Building Selection"; }
        }

        public ViewModel Context
        {
            get
            {
                var viewModel = (ViewModel) DataContext;
                return viewModel;

            }
            set { DataContext = value; }
        }


        public class ViewModel : ViewModelBase, IPublishingOption
        {
            private List<object> _sites;
            private List<object> _buildings;
            private List<object> _buildingModels;
            private object _selectedSite;
            private object _selectedBuilding;
            private object _selectedModel;
            private bool _sitesEnabled;
            private bool _buildingsEnabled;
            private bool _buildingModelsEnabled;
            private bool _continueEnabled;
            private string _accountRestrictions;
            private string _message;
            private ExportSettings _ExportSettings;

            private System.ComponentModel.AsyncOperation _asyncOperation = System.ComponentModel.AsyncOperationManager.CreateOperation(null);

            public event System.EventHandler ReadyChanged;

            public PublishingOptions Options { get; set; }

            public List<object> Sites 
            {
                get 
                { 
                    return _sites; 
                }
                set
                {
                    if (this._sites == value)
                        return;
                    this._sites = value;
                    this.OnPropertyChanged("Sites");
                }
            }

            public string AccountRestrictions
            {
                get
                {
                    return this._accountRestrictions;
                }
                set
                {
                    if (!(this._accountRestrictions != value))
                        return;
                    this._accountRestrictions = value;
                    this.OnPropertyChanged("AccountRestrictions");
                }
            }

            public List<object> Buildings 
            {
                get
                {
                    return _buildings;
                }
                set
                {
                    if (this._buildings == value)
                        return;
                    this._buildings = value;
                    this.OnPropertyChanged("Buildings");
                }
            }

            public List<object> BuildingModels
            {
                get
                {
                    return _buildingModels;
                }
                set
                {
                    if (this._buildingModels == value)
                        return;
                    this._buildingModels = value;
                    this.OnPropertyChanged("BuildingModels");
                }
            }

            public bool SitesEnabled
            {
                get 
                { 
                    return _sitesEnabled; 
                }
                set 
                {
                    if (_sitesEnabled == value)
                        return;
                    _sitesEnabled = value;
                    this.OnPropertyChanged("SitesEnabled");
                }
            }

            public bool BuildingsEnabled
            {
                get 
                { 
                    return _buildingsEnabled; 
                }
                set
                {
                    if (_buildingsEnabled == value)
                        return;
                    _buildingsEnabled = value;
                    this.OnPropertyChanged("BuildingsEnabled");
                }
            }

            public bool BuildingModelsEnabled
            {
                get
                {
                    return _buildingModelsEnabled;
                }
                set
                {
                    if (_buildingModelsEnabled == value)
                        return;
                    _buildingModelsEnabled = value;
                    this.OnPropertyChanged("BuildingModelsEnabled");
                }
            }
            
            public ExportSettings ExportSettings 
            {
                get
                {
                    return _ExportSettings;
                }
                set
                {
                    if (this._ExportSettings == value)
                        return;
                    this._ExportSettings = value;
                    this.OnPropertyChanged("ExportSettings");
                }
            }

            public bool NextEnabled
            {
                get
                {
                    return _continueEnabled;
                }
                set
                {
                    if (_continueEnabled == value)
                        return;
                    _continueEnabled = value;
                    this.OnPropertyChanged("Ready");
                    this.OnPropertyChanged("NextEnabled");
                    this._asyncOperation.Post((SendOrPostCallback)(state => {
                      System.EventHandler eventHandler = this.ReadyChanged;
                      if (eventHandler == null)
                        return;
                      eventHandler((object) null, (EventArgs) null);
                    }), (object) null);
                }
            }

            public object SelectedSite
            {
                get 
                { 
                    return _selectedSite; 
                }
                set
                {
                    if (this._selectedSite == value)
                        return;
                    this._selectedSite = value;
                    this.OnPropertyChanged("SelectedSite");
                }
            }

            public object SelectedBuilding
            {
                get
                {
                    return _selectedBuilding;
                }
                set
                {
                    if (this._selectedBuilding == value)
                        return;
                    this._selectedBuilding = value;
                    this.OnPropertyChanged("SelectedBuilding");
                }
            }

            public string FileID;
            public string Filename;

            public class ModelListItem
            {
                public string FileName { get; set; }
                public bool Surroundings;
                public string ModelName;
                public ViewBuildingModel Model;
            }

            public object SelectedModelItem
            {
                get
                {
                    return _selectedModel;
                }
                set
                {
                    if (this._selectedModel == value)
                        return;
                    this._selectedModel = value;
                    this.OnPropertyChanged("SelectedModelItem");
                    this.OnPropertyChanged("NewEditName");
                }
            }

            public ViewModel()
            {
                _sites = new List<object>();
                _buildings = new List<object>();
                _buildingModels = new List<object>();
            }

            public string Message
            {
                get
                {
                    return _message;
                }
                set
                {
                    if (this._message == value)
                        return;
                    this._message = value;
                    OnPropertyChanged("Message");
                }
            }


            internal override void Activate(object odispatcher)
            {
                FileID = Options.FileGUID;
                Filename = GetTeklaBaseName(Options.Model);

                var service = Options.GetService();
                try
                {
                    ExportSettings cachedSettings = null;
                    try
                    {
                        cachedSettings = service.GetExportSettings(0, FileID, Filename, 0);
                    }
                    catch (Exception)
                    {

                    }
                    ExportSettings = cachedSettings;

                    var viewbuildings = new List<object>();
                    try
                    {
                        var viewSites = service.GetUserSites();
                        if (viewSites.Count > 1)
                            viewbuildings.Add(new Label<string>("<select site>"));
                        else if (viewSites.Count == 0)
                        {
                            viewbuildings.Add(new Label<string>("<use web interface to add site>"));
                        }

                        viewbuildings.AddRange(viewSites);
                    }
                    catch (Exception)
                    {
                        viewbuildings.Add(new Label<string>("<server not responding>"));
                    }

                    object selectedSite = viewbuildings[0];

                    if (cachedSettings != null && cachedSettings.SelectedSiteID != 0)
                    {
                        foreach (var item in viewbuildings)
                        {
                            var site = item as ViewSite;
                            if (site == null)
                                continue;

                            if (site.ID == cachedSettings.SelectedSiteID)
                            {
                                selectedSite = site;
                                break;
                            }
                        }
                    }


                    foreach (var item in viewbuildings)
                    {
                        var viewSite = item as ViewSite;
                        if (viewSite == null)
                            continue;
                        var builder = new StringBuilder();

                        foreach (var app in viewSite.Applications.Distinct())
                        {
                            if (builder.Length > 0)
                                builder.Append(", ");
                            var appstring = app.ToString().Replace("CalbedexQA", "Calbedex Field").Replace("CalbedexBP", "Calbedex Project").Replace("CalbedexFreeBIM", "Calbedex BIM Viewer");
                            builder.Append(appstring);
                        }

                        if (builder.Length > 0)
                        {
                            viewSite.Name = builder.ToString() + ": " + viewSite.Name;
                        }
                    }

                    SelectedSite = selectedSite;
                    Sites = viewbuildings;
                    if (cachedSettings != null)
                        AccountRestrictions = cachedSettings.ModelConflictMessage;
                }
                catch (Exception ex)
                {

                    Export.OnException(ex, service);
                }
                SitesEnabled = true;
            }

            internal void UpdateBuildings(object context)
            {
                if (!(SelectedSite is ViewSite))
                    return;

                var viewSite = (ViewSite)SelectedSite;
                var service = Options.GetService();

                ExportSettings exportSettings = null;

                try
                {
                    exportSettings = service.GetExportSettings(viewSite.ID, FileID, Filename, 0);
                }
                catch
                {
                }

                ExportSettings = exportSettings;

                if (ExportSettings != null)
                    AccountRestrictions = ExportSettings.ModelConflictMessage;

                ViewBuilding[] viewBuildings;
                try
                {
                    viewBuildings = service.GetSiteBuildings(viewSite.ID).ToArray();
                }
                catch
                {
                    viewBuildings = null;
                }

                var viewbuildings = new List<object>();
                if (viewBuildings == null)
                {
                    viewbuildings.Add(new Label<string>("<server not responding>"));
                }
                else
                {
                    if (viewBuildings.Length > 1)
                        viewbuildings.Add(new Label<string>("<select building>"));
                    else if (viewBuildings.Length == 0)
                    {
                        viewbuildings.Add(new Label<string>("<use web interface to add building>"));
                    }

                    viewbuildings.AddRange(viewBuildings);
                }


                object selectedSite = viewbuildings[0];

                if (exportSettings != null && exportSettings.SelectedBuildingID != 0)
                {
                    foreach (var item in viewbuildings)
                    {
                        var building = item as ViewBuilding;
                        if (building == null)
                            continue;

                        if (building.BuildingID == exportSettings.SelectedBuildingID)
                        {
                            selectedSite = building;
                            break;
                        }
                    }
                }

                SelectedBuilding = selectedSite;
                Buildings = viewbuildings;
                BuildingsEnabled = true;
            }

            internal void UpdateRestrictionsInfo(object context)
            {
                var service = Options.GetService();

                NextEnabled = SelectedModelItem is ModelListItem;
                ViewBuildingModel viewBuildingModel = NextEnabled ? ((ModelListItem)SelectedModelItem).Model : null;

                var site = SelectedSite as ViewSite;

                ExportSettings exportSettings = null;

                try
                {
                    exportSettings = service.GetExportSettings(site?.ID ?? 0, FileID, Filename, viewBuildingModel?.ID ?? 0);
                }
                catch
                {
                    AccountRestrictions = "Could not contact server";
                }

                ExportSettings = exportSettings;

                if (exportSettings != null)
                {
                    AccountRestrictions = exportSettings.ModelConflictMessage;
                }
            }
            internal static void UpdateFileName(BuildingSelection.ViewModel.ModelListItem item, bool cleanold = true) 
            {
                var dash = " - ";
                if (item.FileName.Contains(dash) & cleanold) 
                    item.FileName = item.FileName.Substring(0, item.FileName.IndexOf(dash));

                if (item.ModelName != "From Revit" && item.ModelName != "") 
                    item.FileName = item.FileName + dash + item.ModelName;
            
            }

            internal void UpdateBuildingModels(object context)
            {
                if (!(this.SelectedBuilding is ViewBuilding))
                    return;
                ViewBuilding building = (ViewBuilding)this.SelectedBuilding;
                TeklaClient teklaClient = this.Options.GetService();
                List<ViewBuildingModel> buildingModels;
                try
                {
                    buildingModels = teklaClient.GetBuildingModels(building.BuildingID);
                }
                catch
                {
                    buildingModels = (List<ViewBuildingModel>)null;
                }
                this.Options.LevelsAllowed = teklaClient.GetSiteRestrictions(building.BuildingID, new int?()).LevelsAllowed;
                List<object> modelsList = new List<object>();
                object selectedModel = (object)null;
                if (buildingModels == null)
                {
                    modelsList.Add((object)new Label<string>("<server not responding>"));
                }
                else
                {
                    List<ViewModel.ModelListItem> models = new List<ViewModel.ModelListItem>();
                    foreach (ViewBuildingModel viewBuildingModel in buildingModels)
                    {
                        BuildingSelection.ViewModel.ModelListItem model = new BuildingSelection.ViewModel.ModelListItem()
                        {
                            Model = viewBuildingModel,
                            FileName = viewBuildingModel.MainUpload != null ? viewBuildingModel.MainUpload.FileName : (string)null,
                            ModelName = viewBuildingModel.Name,
                            Surroundings = viewBuildingModel.Surroundings
                        };
                        if (string.IsNullOrEmpty(model.FileName))
                        {
                            model.FileName = "<empty file>";
                            if (selectedModel == null)
                                selectedModel = (object)model;
                        }
                        ViewModel.UpdateFileName(model, false);
                        models.Add(model);
                    }
                    if (models.Count > 0)
                        modelsList.Add((object)new Label<string>("<select>"));
                    if (models.All<ViewModel.ModelListItem>((Func<ViewModel.ModelListItem, bool>)(c => c.FileName != this.Filename)))
                        modelsList.Add((object)new ViewModel.ModelListItem()
                        {
                            FileName = "<new file>",
                            ModelName = (string)null,
                            Surroundings = false,
                            Model = (ViewBuildingModel)null
                        });
                    modelsList.AddRange((IEnumerable<object>)models);
                }
                if (selectedModel == null)
                    selectedModel = modelsList[0];
                if (this.ExportSettings != null && this.ExportSettings.SelectedModelID != 0)
                {
                    foreach (object model in modelsList)
                    {
                        ViewBuildingModel listedModel = (model as ViewModel.ModelListItem)?.Model;
                        if (listedModel != null && listedModel.ID == this.ExportSettings.SelectedModelID)
                        {
                            selectedModel = model;
                            break;
                        }
                    }
                }
                this.SelectedModelItem = selectedModel;
                this.BuildingModels = modelsList;
                this.BuildingModelsEnabled = true;
                this.UpdateRestrictionsInfo((object)null);
            }

        }


        public void Back()
        {

        }
        public void Commit()
        {
            if (CommitComplete == null)
                return;


            var siteId = ((ViewSite)Context.SelectedSite).ID;
            var proxyUrl = ((ViewSite)Context.SelectedSite).ProxyUrl;
            var adminRightsID = ((ViewSite)Context.SelectedSite).AdminSiteRightsID;
            var buildingId = ((ViewBuilding)Context.SelectedBuilding).BuildingID;
            var basebuildingId = ((ViewBuilding)Context.SelectedBuilding).BaseID;
            var model = (ViewModel.ModelListItem)Context.SelectedModelItem;
            var modelId = model.Model?.ID ?? 0;

            var modelsfileUploadExternalID = model.Model?.MainUpload?.ExternalID;
            if (modelsfileUploadExternalID != null && modelsfileUploadExternalID != Context.FileID)
            {
                MessageBox.Show("The selected file does not match the unique file ID of the current file.\n\nPlease choose the correct file to overwrite, or upload as a new file.");
                return;
            }



            var service = Context.Options.GetService();

            var settings = service.ValidateBuildingModelSelection(siteId, buildingId, modelId, Context.FileID, Context.Filename);
            if (settings == null)
            {
                MessageBox.Show("Error communicating with server");
                return;
            }

            var oldExternalId = settings.BuildingModelExternalId;

            if (oldExternalId != null && oldExternalId.Trim() == "")
                oldExternalId = null;

            var externalId = oldExternalId ?? Guid.NewGuid().ToString();

            var exportSettings = service.GetDrawingExportSettings(buildingId, modelId);
            if (exportSettings.BuildingModel?.MainUpload?.GeometrySelection != null)
            {
                Options.UnpackSelectionInfo(exportSettings.BuildingModel.MainUpload.GeometrySelection);
            }

            if (settings.ShowMsgBox)
            {
                var result = MessageBox.Show(settings.DisplayMessage, settings.Title, MessageBoxButton.YesNo);

                if (result == MessageBoxResult.No)
                    return;
            }

            Options.SiteID = siteId;

            Options.SiteProxyUrl = proxyUrl;
            Options.AdminSiteRightsID = adminRightsID;
            Options.BuildingID = buildingId;
            Options.BuildingBaseID = basebuildingId;
            Options.BuildingModelID = modelId;
            Options.OldExternalID = oldExternalId;
            Options.OldFileId = modelsfileUploadExternalID;
            Options.ModelName = model.ModelName;

            if (!String.IsNullOrWhiteSpace(Options.BoxEndpoint))
            {
                try
                {
                    var boxservice = new BoxService(Options.Auth, 0, Options.BoxEndpoint);
                    Options.BoxSettings = boxservice.GetSettingsFromSiteRightID(adminRightsID, modelId);
                }
                catch (Exception ex)
                {
                    if (ex is BoxService.InvalidUserInputException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    if (ex is BoxService.MFARequiredException)
                    {
                        MessageBox.Show("Project unavailable. Multifactor authentication required (2FA/MFA).");
                    }
                    else
                        MessageBox.Show("Error communicating with server");
                    return;
                }
            }
            Options.ExternalID = externalId;

            CommitComplete();
        }

        public bool NextEnabled
        {
            get { return Context.NextEnabled;  }
        }

        public bool SkipPage { get; }

        public void Activate()
        {

            Context.Sites = new List<object>();
            Context.SitesEnabled = false; // disable selection until it is loaded
            
            ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);

            // Fetch Sites
            // Fetch current selected site for this model.
        }

        protected virtual void OnSiteChanged(object sender, SiteChangedEventArgs e)
        {
            this.EventHandler?.Invoke(this, e);
        }

        void ContextReadyChanged(object sender, EventArgs e)
        {
            if (ReadyChanged != null)
                ReadyChanged(sender, e);
        }

        void SiteChanged(object sender, SelectionChangedEventArgs e)
        {
            Context.Buildings = new List<object>();
            Context.BuildingsEnabled = false;
            Context.BuildingModels = new List<object>();
            Context.BuildingModelsEnabled = false;
            Context.NextEnabled = false;

            ThreadPool.QueueUserWorkItem(Context.UpdateBuildings);
        }

        void BuildingChanged(object sender, SelectionChangedEventArgs e)
        {
            Context.BuildingModels = new List<object>();
            Context.BuildingModelsEnabled = false;
            Options.OverWritten_Basepoint = false;
            Context.NextEnabled = false;
            ThreadPool.QueueUserWorkItem(Context.UpdateBuildingModels);
        }

        void ModelChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
                ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo);
        }
        private void OpenBrowserClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://field.example/service/redirection.aspx");

        }

        public class SiteChangedEventArgs : EventArgs
        {
            public string Message { get; set; }
        }
    }
}
