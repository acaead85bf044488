/*
 * Drives a wizard page where the user picks a site, then a building, then a building model to
 * upload the current file into. On commit, the page writes the chosen IDs into the shared
 * PublishingOptions. The nested ViewModel does the server work on thread-pool threads that the
 * page queues: Activate loads sites, UpdateBuildings loads the selected site's buildings, and
 * UpdateBuildingModels loads the selected building's models and then calls UpdateRestrictionsInfo.
 * The page's selection-changed handlers clear and disable every downstream list and NextEnabled
 * before queueing the next loader, so choices cascade from site to building to model. Each list
 * may open with a Separator placeholder, and a selection saved in ExportSettings is preselected
 * when it matches an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;
using Tekla2019.Upload.Wizard;
using Tekla2019.Upload.Wizard.Models;
using Tekla2019.Upload.Wizard.Views;
using TeklaShared;
using TeklaShared.Common;
using TeklaShared.Common.Wpf.CommonWizard;
using PluginCore.RPC;
using PluginCore.Common;
using System.Diagnostics;
using Newtonsoft.Json;
using Tekla2019.Upload.Wizard.Dialogs;

namespace Tekla2019.Upload.Wizard.Views
{
    /// <summary>
    /// Interaction logic for BuildingSelection.xaml
    /// </summary>
    public partial class BuildingSelection : UserControl, IPage, IPublishingOption
    {
        /// <summary>
        /// ViewMode extensions for this view
        /// </summary>
        public class ViewModel : ViewModelBase, IPublishingOption
        {
            /// <summary>
            /// An entry in the list of building models.
            /// </summary>
            public class ModelListItem
            {
                /// <summary>
                /// Filename of active upload.
                /// </summary>
                public string FileName { get; set; }

                /// <summary>
                /// Modelname part of active upload, if multiupload is enabled on account.
                /// </summary>
                public bool Surroundings;
                /// <summary>
                /// Surroundings and ModelName are copied from the server model. On commit they
                /// become Options.SurroundingsOnly and Options.ModelName, and UpdateFileName
                /// appends ModelName to FileName for display. The "&lt;new file&gt;" entry has a
                /// null ModelName and a null Model.
                /// </summary>
                public string ModelName;

                /// <summary>
                /// Link to the actual RPC entry.
                /// </summary>
                public ViewBuildingModel Model;
            }

            #region Fields
            /// <summary>
            /// The lists are typed as object because they mix Separator placeholders with server
            /// entries (ViewSite, ViewBuilding, ModelListItem). Code that reads a selection tests
            /// its runtime type, so a selected placeholder counts as no choice.
            /// </summary>
            List<object> _sites = new List<object>(), _buildings = new List<object>(), _buildingModels = new List<object>();

            object _selectedSite, _selectedBuilding, _selectedModel;
            bool _sitesEnabled, _buildingsEnabled, _buildingModelsEnabled;
            bool _continueEnabled;
            string _accountRestrictions;
            /// <summary>
            /// Created when the ViewModel is constructed, so it captures the SynchronizationContext
            /// of the constructing thread, which is the UI thread when the page constructor builds
            /// it. NextEnabled posts ReadyChanged through it, so listeners run there even when a
            /// worker thread changes the flag.
            /// </summary>
            System.ComponentModel.AsyncOperation _asyncOperation = System.ComponentModel.AsyncOperationManager.CreateOperation(null);

            #endregion
            #region Strings
            string _message;
            ExportSettings _ExportSettings;
            /// <summary>
            /// Set in Activate from Options and sent with every GetExportSettings call. Commit
            /// compares FileID with the external ID of the chosen model's existing upload.
            /// </summary>
            public string FileID;
            public string Filename;
            #endregion

            #region ViewModel
            /// <summary>
            /// Raised with a null sender and null arguments.
            /// </summary>
            public event EventHandler ReadyChanged;

            /// <summary>
            /// Must be assigned, via the page's Options setter, before any loader runs, because
            /// each loader calls Options.GetService().
            /// </summary>
            public PublishingOptions Options { get; set; }

            /// <summary>
            /// Setters compare by reference, so assigning a new list instance always notifies
            /// bindings, while changing the current list in place does not.
            /// </summary>
            public List<object> Sites
            {
                get { return _sites; }
                set
                {
                    if (_sites == value)
                        return;

                    _sites = value;

                    OnPropertyChanged("Sites");
                }
            }

            public string AccountRestrictions
            {
                get { return _accountRestrictions; }
                set
                {
                    if (_accountRestrictions == value)
                        return;
                    _accountRestrictions = value;
                    OnPropertyChanged("AccountRestrictions");
                }
            }

            public List<object> Buildings
            {
                get { return _buildings; }
                set
                {
                    if (_buildings == value)
                        return;

                    _buildings = value;

                    OnPropertyChanged("Buildings");
                }
            }
            public List<object> BuildingModels
            {
                get { return _buildingModels; }
                set
                {
                    if (_buildingModels == value)
                        return;

                    _buildingModels = value;

                    OnPropertyChanged("BuildingModels");
                }
            }

            public bool SitesEnabled
            {
                get { return _sitesEnabled; }
                set
                {
                    if (_sitesEnabled == value)
                        return;
                    _sitesEnabled = value;
                    OnPropertyChanged("SitesEnabled");
                }
            }

            public bool BuildingsEnabled
            {
                get { return _buildingsEnabled; }
                set
                {
                    if (_buildingsEnabled == value)
                        return;

                    _buildingsEnabled = value;
                    OnPropertyChanged("BuildingsEnabled");
                }
            }

            public bool BuildingModelsEnabled
            {
                get { return _buildingModelsEnabled; }
                set
                {
                    if (_buildingModelsEnabled == value)
                        return;

                    _buildingModelsEnabled = value;
                    OnPropertyChanged("BuildingModelsEnabled");
                }
            }

            public ExportSettings ExportSettings
            {
                get { return _ExportSettings; }
                set
                {
                    if (_ExportSettings == value)
                        return;

                    _ExportSettings = value;
                    OnPropertyChanged("ExportSettings");
                }
            }

            /// <summary>
            /// Also notifies "Ready". ReadyChanged is posted asynchronously, so it fires after this
            /// setter returns rather than inline.
            /// </summary>
            public bool NextEnabled
            {
                get { return _continueEnabled; }
                set
                {
                    if (_continueEnabled == value)
                        return;

                    _continueEnabled = value;
                    OnPropertyChanged("Ready");
                    OnPropertyChanged("NextEnabled");

                    _asyncOperation.Post(a =>
                    {
                        if (ReadyChanged != null)
                            ReadyChanged(null, null);
                    }, null);
                }
            }

            public object SelectedSite
            {
                get { return _selectedSite; }
                set
                {
                    if (_selectedSite == value)
                        return;
                    _selectedSite = value;
                    OnPropertyChanged("SelectedSite");
                }
            }

            public object SelectedBuilding
            {
                get { return _selectedBuilding; }
                set
                {
                    if (_selectedBuilding == value)
                        return;

                    _selectedBuilding = value;
                    OnPropertyChanged("SelectedBuilding");
                }
            }

            /// <summary>
            /// Also notifies "NewEditName", so bindings that depend on the chosen model refresh.
            /// </summary>
            public object SelectedModelItem
            {
                get { return _selectedModel; }
                set
                {
                    if (_selectedModel == value)
                        return;

                    _selectedModel = value;
                    OnPropertyChanged("SelectedModelItem");
                    OnPropertyChanged("NewEditName");
                }
            }

            public string Message
            {
                get
                {
                    return _message;
                }
                set
                {
                    if (_message == value)
                        return;

                    _message = value;

                    OnPropertyChanged("Message");
                }
            }
            #endregion

            /// <summary>
            /// Runs on a thread-pool thread; the dispatcher argument is not used. It first reads
            /// export settings with site 0 and model 0 to learn the saved site and the conflict
            /// message, then builds the site list. Failures in either step are reported as list
            /// entries, not thrown.
            /// </summary>
            internal override void Activate(object odispatcher)
            {
                FileID = Options.FileGUID;
                Filename = ModelHelper.GetTeklaBaseName(Options.Model);

                var Service = Options.GetService();

                try
                {
                    ExportSettings settings = null;
                    // If the settings call fails, it is swallowed: settings stays null, nothing is
                    // preselected and no restriction message is shown.
                    try
                    {
                        settings = Service.GetExportSettings(0, FileID, Filename, 0);
                    } catch (Exception)
                    {}

                    ExportSettings = settings;

                    var sites = new List<object>();
                    try
                    {

                        var sitelist = Service.GetUserSites();
                        // With more than one site, the "<select site>" placeholder comes first so
                        // the user must choose one, e.g. 3 sites give 4 entries. With none, only a
                        // hint entry is shown. With exactly one, there is no placeholder, so that
                        // site is entry 0 and is selected by default.
                        if (sitelist.Count > 1)
                        {
                            sites.Add(new Separator<string>("<select site>"));
                        }
                        else if (sitelist.Count == 0)
                        {
                            sites.Add(new Separator<string>("<use web interface to add site>"));
                        }
                        sites.AddRange(sitelist);
                    }
                    catch (Exception)
                    {
                        // On failure the list holds only this placeholder, so every path leaves at
                        // least one entry and sites[0] below cannot go out of range.
                        sites.Add(new Separator<string>("<server not responding>"));
                    }


                    // Defaults to the first entry. A site whose ID equals the saved SelectedSiteID
                    // replaces it; 0 means no site was saved.
                    object selsite = sites[0];
                    if (settings != null && settings.SelectedSiteID != 0)
                    {
                        foreach (var site in sites)
                        {
                            if (site is ViewSite)
                            {
                                var tsite = site as ViewSite;
                                if (tsite.ID == settings.SelectedSiteID)
                                {
                                    selsite = tsite;
                                    break;
                                }
                            }
                        }
                    }

                    // Prefixes each site name with its distinct application names,
                    // comma-separated, and replaces three internal application codes with display
                    // names. For example, applications [A, A, B] and name "Main" give "A, B:
                    // Main". Sites with no applications keep their name.
                    foreach (var site in sites)
                    {
                        var tsite = site as ViewSite;
                        if (tsite != null)
                        {
                            var appnames = new StringBuilder();
                            foreach (var app in tsite.Applications.Distinct())
                            {
                                if (appnames.Length > 0)
                                    appnames.Append(", ");
                                var appname = app.ToString().Replace("CalbedexQA", "Calbedex Field").Replace("CalbedexBP", "Calbedex Project").Replace("CalbedexFreeBIM", "Calbedex BIM Viewer");
                                appnames.Append(appname);
                            }
                            if (appnames.Length > 0)
                                tsite.Name = appnames + ": " + tsite.Name;
                        }
                    }

                    // SelectedSite is assigned before Sites.
                    SelectedSite = selsite;
                    Sites = sites;


                    if (settings != null)
                        AccountRestrictions = settings.ModelConflictMessage;
                }
                catch (Exception ex)
                {
                    // Catches errors outside the inner try blocks, for example in the name loop,
                    // and passes them to Export.OnException. SitesEnabled is still set to true
                    // afterwards.
                    Export.OnException(ex, Service);
                }

                SitesEnabled = true;
            }


            /// <summary>
            /// Queued by SiteChanged. It returns at once when no ViewSite is selected, so the
            /// building and model lists stay empty and disabled as SiteChanged left them.
            /// </summary>
            internal void UpdateBuildings(object context)
            {
                if ((!(SelectedSite is ViewSite)))
                    return;
                var CadSite = (ViewSite)SelectedSite;

                var Service = Options.GetService();

                ExportSettings settings = null;
                try
                {
                    // Re-reads settings for this site, so the saved building, the saved model and
                    // the conflict message are site-specific. The stored ExportSettings is what
                    // UpdateBuildingModels later uses to preselect a model.
                    settings = Service.GetExportSettings(CadSite.ID, FileID, Filename, 0);
                } catch { }

                ExportSettings = settings;
                if (ExportSettings != null)
                {
                    AccountRestrictions = ExportSettings.ModelConflictMessage;
                }

                ViewBuilding[] buildings = null;
                try
                {
                    buildings = Service.GetSiteBuildings(CadSite.ID).ToArray();
                }
                catch
                {
                }

                var buildinglist = new List<object>();
                // A null array means GetSiteBuildings threw. Otherwise the same placeholder rules
                // as for sites apply: the "<select building>" placeholder for more than one
                // building, a hint for none, and no placeholder for exactly one.
                if (buildings == null)
                {
                    buildinglist.Add(new Separator<string>("<server not responding>"));
                }
                else
                {
                    if (buildings.Length > 1)
                    {
                        buildinglist.Add(new Separator<string>("<select building>"));
                    }
                    else if (buildings.Length == 0)
                    {
                        buildinglist.Add(new Separator<string>("<use web interface to add building>"));
                    }
                    buildinglist.AddRange(buildings);
                }

                // The list always has at least one entry here. A building matching the saved
                // SelectedBuildingID overrides this default.
                object selBuilding = buildinglist[0];

                if (settings != null && settings.SelectedBuildingID != 0)
                {
                    foreach (var building in buildinglist)
                    {
                        if (building is ViewBuilding)
                        {
                            var tbuilding = building as ViewBuilding;
                            if (tbuilding.BuildingID == settings.SelectedBuildingID)
                            {
                                selBuilding = tbuilding;
                                break;
                            }
                        }
                    }
                }
                SelectedBuilding = selBuilding;
                Buildings = buildinglist;
                BuildingsEnabled = true;
            }


            /// <summary>
            /// Runs after ModelChanged and at the end of UpdateBuildingModels. Next is enabled for
            /// any ModelListItem, including "&lt;new file&gt;", whose null Model sends model ID 0.
            /// If the call fails, the "Could not contact server" text stays, because ExportSettings
            /// becomes null and the message is not overwritten.
            /// </summary>
            internal void UpdateRestrictionsInfo(object context)
            {
                var Service = Options.GetService();

                NextEnabled = SelectedModelItem is ModelListItem;
                var SelMod = NextEnabled ? ((ModelListItem)SelectedModelItem).Model : null;

                var site = SelectedSite as ViewSite;
                ExportSettings settings = null;
                try
                {
                    settings = Service.GetExportSettings(site?.ID ?? 0, FileID, Filename, SelMod?.ID ?? 0);
                } catch
                {
                    AccountRestrictions = "Could not contact server";
                }
                ExportSettings = settings;
                if (ExportSettings != null)
                {
                    AccountRestrictions = ExportSettings.ModelConflictMessage;
                }
            }


            /// <summary>
            /// Besides the model list, stores the building's LevelsAllowed in Options. If either
            /// server call throws, models becomes null and the list shows only a "&lt;server not
            /// responding&gt;" placeholder.
            /// </summary>
            internal void UpdateBuildingModels(object context)
            {
                if ((!(SelectedBuilding is ViewBuilding)))
                    return;

                var Building = (ViewBuilding)SelectedBuilding;


                var Service = Options.GetService();

               
                List<ViewBuildingModel> models;
                try
                {
                    models = Service.GetBuildingModels(Building.BuildingID);
                    Options.LevelsAllowed = Service.GetSiteRestrictions(Building.BuildingID).LevelsAllowed;
                }
                catch
                {
                    models = null;
                }

                var modellist = new List<object>();
                ModelListItem emptyFileItem = null;
                if (models == null)
                {
                    modellist.Add(new Separator<string>("<server not responding>"));
                }
                else
                {
                    var active = new List<ModelListItem>();
                    foreach (var model in models)
                    {
                        // FileName comes from the model's main upload and is null when the model
                        // has no main upload.
                        var item = new ModelListItem() { Model = model, FileName = model.MainUpload?.FileName, ModelName = model.Name, Surroundings = model.Surroundings };
                        // Models without a file are labelled "<empty file>". The first such model
                        // becomes the default selection below.
                        if (string.IsNullOrEmpty(item.FileName))
                        {
                            item.FileName = "<empty file>";
                            if (emptyFileItem == null)
                                emptyFileItem = item;
                        }
                        // Passes cleanold false because FileName was just set from the server and
                        // has no display suffix yet.
                        UpdateFileName(item,false);
                        active.Add(item);
                    }
                    if (active.Count > 0)
                    {
                        modellist.Add(new Separator<string>("<select>"));
                    }
                    // Offers "<new file>" only when no existing model's upload has the current
                    // file's name, so a file already uploaded under this name must be picked to
                    // overwrite. With no models, All is true and the list is just ["<new file>"].
                    // The "<new file>" entry sits after "<select>" and before the models.
                    if (active.All((c) => c.Model.MainUpload?.FileName != Filename))
                    {
                        modellist.Add(new ModelListItem() { FileName = "<new file>", ModelName = null, Surroundings = false, Model = null });
                    }
                    modellist.AddRange(active);

                }

                // Default order: the first empty-file model, otherwise entry 0, which is
                // "<select>" or, when there are no models, "<new file>". A saved SelectedModelID
                // from the ExportSettings loaded by UpdateBuildings takes precedence when a
                // matching model exists.
                object selModel = emptyFileItem;
                if (selModel == null)
                    selModel = modellist[0];

                if (ExportSettings != null && ExportSettings.SelectedModelID != 0)
                {
                    foreach (var model in modellist)
                    {
                        var tmodel = (model as ModelListItem)?.Model;
                        if (tmodel != null && tmodel.ID == ExportSettings.SelectedModelID)
                        {
                            selModel = model;
                            break;
                        }
                    }
                }
                SelectedModelItem = selModel;

                BuildingModels = modellist;
                BuildingModelsEnabled = true;

                // Called directly on the same worker thread, so NextEnabled and the restriction
                // text reflect the preselected model.
                UpdateRestrictionsInfo(null);
            }

            /// <summary>
            /// Appends " - " and ModelName unless ModelName is empty or equals the excluded
            /// literal. With cleanold true, it first cuts FileName at the first " - ", so repeated
            /// calls stay stable. For example, "a.ifc" with model "North" becomes "a.ifc - North"
            /// and remains so on a second call. A file name that itself contains " - " is cut there
            /// too.
            /// </summary>
            internal static void UpdateFileName(ModelListItem item, bool cleanold = true)
            {
                string Divisor = " - ";
                if (item.FileName.Contains(Divisor) && cleanold)
                {
                    item.FileName = item.FileName.Substring(0, item.FileName.IndexOf(Divisor));
                }
                if (item.ModelName != "From Revit" && !string.IsNullOrEmpty(item.ModelName))
                {
                    item.FileName = item.FileName + Divisor + item.ModelName;
                }
            }
        }

        #region Events
        /// <summary>
        /// Hook up to this eventhandler to call method when new site or building is chosen.
        /// </summary>
        public EventHandler<SiteChangedEventArgs> EventHandler;
        /// <summary>
        /// Hook up to this eventhandler to call method when next wizardpage is to become active.
        /// </summary>
        public event VoidEventHandler CommitComplete;
        /// <summary>
        /// Hook up to this eventhandler to call method when NextEnabled changed.
        /// </summary>
        public event EventHandler ReadyChanged;
        #endregion



        /// <summary>
        /// In design mode no ViewModel is created, so Context is null. At run time the page
        /// forwards the ViewModel's ReadyChanged to its own subscribers.
        /// </summary>
        public BuildingSelection()
        {
            InitializeComponent();
            // InitializeComponent() calls into the InitializeComponent method of the XAML
            // to do the actual work.

            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {

                ViewModel viewModel = new ViewModel();
                this.DataContext = viewModel;
                Context.ReadyChanged += ContextReadyChanged;
            }
        }

        /// <summary>
        /// Reads and writes through Context. Assignments are ignored while DataContext is null.
        /// </summary>
        public PublishingOptions Options
        {
            get
            {
                return Context.Options;
            }
            set
            {
                if (Context != null)
                {
                    Context.Options = value;
                }
            }

        }

        public void Update()
        {
        }

        #region IPage Members

        public string Title
        {
            get { return "Building Selection"; }
        }

        /// <summary>
        /// The cast throws if DataContext holds any object other than a ViewModel.
        /// </summary>
        public ViewModel Context
        {
            get
            {
                return (ViewModel)DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

        public bool NextEnabled
        {
            get { return Context.NextEnabled; }
        }

        /// <summary>
        /// Get-only and never assigned, so always false.
        /// </summary>
        public bool SkipPage { get; }
        public void Back()
        {
        }

        /// <summary>
        /// Does nothing unless CommitComplete has subscribers. The casts assume a ViewSite, a
        /// ViewBuilding and a ModelListItem are selected, but NextEnabled only checks the model
        /// item. Every early return happens before Options is changed, except the BoxEndpoint
        /// branch below.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                var SiteID = ((ViewSite)Context.SelectedSite).ID;
                var SiteProxyUrl = ((ViewSite)Context.SelectedSite).ProxyUrl;
                var AdminSiteRightsID = ((ViewSite)Context.SelectedSite).AdminSiteRightsID;
                var BuildingID = ((ViewBuilding)Context.SelectedBuilding).BuildingID;
                var BuildingBaseID = ((ViewBuilding)Context.SelectedBuilding).BaseID;
                var ModelItem = (ViewModel.ModelListItem)Context.SelectedModelItem;
                var BuildingModelID = ModelItem.Model?.ID ?? 0;


                // For a chosen model that already has an upload with an external file ID, that ID
                // must equal this file's ID, otherwise the commit stops. The "<new file>" entry
                // and models without a main upload give null and skip the check.
                var ExternalID = ModelItem.Model?.MainUpload?.ExternalID;

                if (ExternalID != null)
                {
                    if (ExternalID != Context.FileID)
                    {
                        MessageBox.Show("The selected file does not match the unique file ID of the current file.\n\nPlease choose the correct file to overwrite, or upload as a new file.");
                        return;
                    }
                }

                var Service = Options.GetService();

                // A null result is treated as a communication failure.
                var result = Service.ValidateBuildingModelSelection(SiteID, BuildingID, BuildingModelID, Context.FileID, Context.Filename);

                if (result == null)
                {
                    MessageBox.Show("Error communicating with server");
                    return;
                }

                // A blank or whitespace external ID counts as none, so a fresh GUID is generated
                // for the building model.
                var oldExternalID = result.BuildingModelExternalId;
                if (oldExternalID != null && oldExternalID.Trim() == "")
                    oldExternalID = null;

                var BuildingModelExternalID = oldExternalID ?? Guid.NewGuid().ToString();

                // Used only to restore a previously saved geometry selection into Options. The
                // result is dereferenced without a null check.
                var settings = Service.GetDrawingExportSettings(BuildingID, BuildingModelID);


                if (settings.BuildingModel?.MainUpload?.GeometrySelection != null)
                {
                    Options.UnpackSelectionInfo(settings.BuildingModel.MainUpload.GeometrySelection);
                }

                // Asks the user to confirm when the server requests it. Answering No returns
                // before any selection fields are written to Options.
                if (result.ShowMsgBox)
                {
                    if (MessageBox.Show(result.DisplayMessage, result.Title, MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        return;
                    }
                }


                // OldFileId receives the upload's external file ID, and OldExternalID receives the
                // model's server-side external ID, which may be null.
                Options.SiteID = SiteID;
                Options.SiteProxyUrl = SiteProxyUrl;
                Options.AdminSiteRightsID = AdminSiteRightsID;
                Options.BuildingID = BuildingID;
                Options.BuildingBaseID = BuildingBaseID;
                Options.BuildingModelID = BuildingModelID;
                Options.OldExternalID = oldExternalID;
                Options.OldFileId = ExternalID;
                Options.ModelName = ModelItem.ModelName;
                Options.SurroundingsOnly = ModelItem.Surroundings;

                // Runs only when a BoxEndpoint is configured. Any error shows a message and
                // returns, leaving the fields above already written but ExternalID unchanged and
                // CommitComplete not raised.
                if (!string.IsNullOrWhiteSpace(Options.BoxEndpoint))
                {
                    try
                    {
                        var BoxService = new BoxService(Options.Auth, 0, Options.BoxEndpoint);
                        Options.BoxSettings = BoxService.GetSettingsFromSiteRightID(AdminSiteRightsID, BuildingModelID);
                    }
                    catch (Exception ex)
                    {
                        if (ex is BoxService.InvalidUserInputException)
                        {
                            MessageBox.Show(ex.Message);
                        }
                        else if (ex is BoxService.MFARequiredException)
                        {
                            MessageBox.Show("Project unavailable. Multifactor authentication required (2FA/MFA).");
                        }
                        else
                        {
                            MessageBox.Show("Error communicating with server");
                        }
                        return;
                    }
                }
               

                // Assigned last, so the new external ID is stored only when commit is about to
                // complete.
                Options.ExternalID = BuildingModelExternalID;

                CommitComplete();
            }
        }
        #endregion
        #region IPublishingOption

        /// <summary>
        /// Clears and disables the site list on the UI thread, then loads sites in the background.
        /// The Dispatcher is passed as the work item's state.
        /// </summary>
        public void Activate()
        {
            Context.Sites = new List<object>();
            Context.SitesEnabled = false;

            ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);

        }

        #endregion

        /// <summary>
        /// Raises the public EventHandler field with this page as sender.
        /// </summary>
        protected virtual void OnSiteChanged(object sender, SiteChangedEventArgs e)
        {
            var handler = EventHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Forwards the ViewModel's notification with its original, null, sender and arguments.
        /// </summary>
        void ContextReadyChanged(object sender, EventArgs e)
        {

            if (ReadyChanged != null)
            {
                ReadyChanged(sender, e);
            }
        }
        public class SiteChangedEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        /// <summary>
        /// Clears and disables the building and model lists and NextEnabled before queueing the
        /// reload, so stale entries from the previous site cannot be chosen or committed while
        /// loading.
        /// </summary>
        private void SiteChanged(object sender, SelectionChangedEventArgs e)
        {
            Context.Buildings = new List<object>();
            Context.BuildingsEnabled = false;
            Context.BuildingModels = new List<object>();
            Context.BuildingModelsEnabled = false;
            Context.NextEnabled = false;
            ThreadPool.QueueUserWorkItem(Context.UpdateBuildings);
        }


        /// <summary>
        /// Also resets Options.OverWritten_Basepoint, so a base-point override does not carry over
        /// to another building.
        /// </summary>
        private void BuildingChanged(object sender, SelectionChangedEventArgs e)
        {
            Context.BuildingModels = new List<object>();
            Context.BuildingModelsEnabled = false;
            Options.OverWritten_Basepoint = false;
            Context.NextEnabled = false;
            ThreadPool.QueueUserWorkItem(Context.UpdateBuildingModels);
        }

        /// <summary>
        /// Ignores changes with no added item, such as the selection clearing when the list is
        /// replaced.
        /// </summary>
        private void ModelChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
                ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo);
        }


        /// <summary>
        /// Opens a fixed web portal page through the shell. The placeholder entries send users
        /// there to add sites or buildings.
        /// </summary>
        private void OpenBrowserClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://portal.example/service/redirection.aspx");
        }
    }
}
