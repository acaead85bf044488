/*
 * Wizard page that hosts the Box upload grid and moves its contents into PublishingOptions.
 * Activate works out the Tekla file name and queues ViewModel.Activate on the thread pool; the
 * view model's ReadyChanged is forwarded to the wizard. Commit packs the rows, checks them locally
 * in PreValidation, then validates them on the server through the BoxService created during
 * activation and checks dropdown properties, before writing the results into Options and raising
 * CommitComplete. Grid events keep SelectedElements in step with the selection, which the folder
 * button uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PluginCore.Interoperability;
using System.Windows.Data;
using TeklaShared.Common;
using Tekla2019.Upload.Wizard.Models;
using PluginCore.Logging;
using PluginCore.RPC;
using PluginCore.Utilities;
using Tekla2019.Upload.Wizard.Controls;

namespace Tekla2019.Upload.Wizard.Views
{
    public partial class DocumentProperties : UserControl, IPage, IPublishingOption
    {
        private string errorMessageOnLoad = "";

        public static ComboBox FilenameComboBox;
        public static string FilenameComboBoxSelection;

        bool _itemsLoaded = false;
        List<ComboBox> _errorComboBoxes = new List<ComboBox>();
        List<ComboBox> _activeComboBoxes = new List<ComboBox>();
            
        /// <summary>
        /// Rebuilt from the grid on every selection change; the folder button reads it.
        /// </summary>
        public List<ViewModel.ListElement> SelectedElements = new List<ViewModel.ListElement>();

        public DocumentProperties()
        {
            InitializeComponent();
            Context = new ViewModel();
            // The view model posts this event on the UI context; the page re-raises it with the
            // same sender and args.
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

        #region IPage

        public string Title { get { return "Document Properties"; } }

        public event VoidEventHandler CommitComplete;
        public event EventHandler ReadyChanged;

        private void Context_ReadyChanged(object sender, EventArgs e)
        {
            ReadyChanged?.Invoke(sender, e);
        }

        public bool NextEnabled { get { return Context.NextEnabled; } }

        public bool SkipPage { get { return CanSkip(); } }

        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Skippable when BoxSettings is null or HasBoxPage is false, or when nothing is exported:
        /// every sheet is a Delete (or there are none) and ExportMainDBE is false. For example, two
        /// Delete sheets without ExportMainDBE skip the page.
        /// </summary>
        private bool CanSkip()
        {
            return !(Context.Options.BoxSettings != null && 
                    Context.Options.BoxSettings.HasBoxPage) || 
                    (!Context.Options.Sheets.Any(s => s.Operation != PublishingOptions.SheetSelectionObject.UpdateOperation.Delete) &&
                    !Context.Options.ExportMainDBE);
        }

        #endregion IPage

        #region IPublishingOption

        public void Back()
        {
        }


        /// <summary>
        /// Does nothing when no one listens to CommitComplete or List is null (no rows loaded).
        /// Every failed check shows a message and returns without raising CommitComplete, so the
        /// wizard stays on this page.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null && Context.List != null)
            {
                // Packing runs outside the try, so a NotSupportedException from Pack leaves Commit
                // uncaught.
                var files = Context.List?.Select(l => l.File).ToList();

                try
                {
                    if (!PreValidation(files))
                    {
                        return;
                    }

                    // IDs of sheets marked for deletion are sent along with the files, so the
                    // server validates the upload as a whole.
                    var deletedFiles = Context.Options.Sheets.Where(so => so.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Delete).Select(so => so.DrawingUniqueID).ToList();
                    var validationResult = Context.BoxService.ValidateFiles3(files, deletedFiles, Options.BuildingBaseID);

                    // Errors block the commit; warnings are only shown, and the commit continues.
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
                } catch (Exception e)
                {
                    Logger.Instance.Log("Could not validate Box files " + e.Message, e);
                    if(e is BoxService.InvalidUserInputException)
                    {
                        MessageBox.Show(e.Message);
                    }
                    else if(e is BoxService.MFARequiredException)
                    {
                        MessageBox.Show("Project unavailable. Multifactor authentication required (2FA/MFA).");
                    }
                    else
                    {
                        MessageBox.Show("An error occurred while validating files for Box.");
                        
                    }
                    return;
                }


                foreach (var file in Context.List)
                {
                    foreach (var prop in file.Properties)
                    {
                        // A property that offers dropdown choices but has no DisplayValue blocks
                        // the commit; this runs after server validation has passed.
                        if (prop.DropdownValues.Count > 0 && prop.DisplayValue == null)
                        {
                            MessageBox.Show("Some files are missing the '" + prop.BaseProperty.PropertyName + "' property value.");
                            return;
                        }
                    }
                }

                // Saved selections are cleared, the upload log ID is reset, and the packed files,
                // log message and chosen package are stored before the wizard is notified.
                Options.PackedBoxSelections.Clear();
                Context.Options.BoxFiles = files;
                Context.Options.BoxUploadLogID = null;
                Context.Options.BoxUploadLogMessage = Context.LogMessage;
                Context.Options.BoxPackageSelectedID = Context.SelectedPackage?.PackageId;

                CommitComplete();
            }
        }

        /// <summary>
        /// Rules run in order, and the first one that fails shows its message and returns false.
        /// </summary>
        private bool PreValidation(List<BoxCADFile> files)
        {
            if (files.Any(f => string.IsNullOrWhiteSpace(f.Name)))
            {
                MessageBox.Show("All files must have a name");
                return false;
            }
            foreach (var file in files)
            {
                if (TextHelper.ContainsIllegalCharacter(file.Name))
                {
                    MessageBox.Show($"The filename '{file.Name}' contains an illegal character. Please rename the file.",
                        "Illegal character in filename");
                    return false;
                }
            }

            if (Context.PackagesRequired && Context.SelectedPackage == null)
            {
                MessageBox.Show("You need to select a package.");
                return false;
            }

            if (files.Any(l => !l.FolderID.HasValue))
            {
                MessageBox.Show("All files needs to have a folder selected.");
                return false;
            }

            // EndsWith is case-sensitive here, so with ".pdf" allowed, "plan.PDF" fails.
            if (files.Any(f => f.ModelFile && !Context.Options.BoxSettings.AllowedModelExtension.Any(e => f.Name.EndsWith(e))))
            {
                MessageBox.Show(Context.Options.BoxSettings.AllowedModelExtension.Count == 1 ?
                    "All model files must have the extension: " + Context.Options.BoxSettings.AllowedModelExtension.Single() :
                    "All model files must use one of these extensions: " + string.Join(", ", Context.Options.BoxSettings.AllowedModelExtension));
                return false;
            }

            if(files.Any(f => !f.ModelFile && !Context.Options.BoxSettings.AllowedDrawingExtension.Any(e => f.Name.EndsWith(e))))
            {
                MessageBox.Show(Context.Options.BoxSettings.AllowedDrawingExtension.Count() == 1 ?
                    "All drawings must have the extension: " + Context.Options.BoxSettings.AllowedDrawingExtension.Single() :
                    "All drawings must use one of these extensions: " + string.Join(", ", Context.Options.BoxSettings.AllowedDrawingExtension));
                return false;
            }

            // Rejects a name that is exactly an allowed extension, such as ".pdf" alone, because
            // such a file has no name before the extension.
            if (files.Any(f => Context.Options.BoxSettings.AllowedDrawingExtension.Contains(f.Name) || Context.Options.BoxSettings.AllowedModelExtension.Contains(f.Name)))
            {
                MessageBox.Show("All files must have a name");
                return false;
            }

            return true;
        }

        #endregion IPublishingOption

        /// <summary>
        /// The name gets the "_{no3D}" suffix when Export3D is off. The Dispatcher is passed as the
        /// work item's state, and ViewModel.Activate casts it back to marshal updates to List.
        /// </summary>
        public void Activate()
        {
            string modelName = TeklaShared.Common.ModelHelper.GetTeklaBaseName(Context.Options.Model);
            Context.TeklaFileName = Options.Export3D ? modelName : modelName + "_{no3D}";

            Context.List = null;
            _itemsLoaded = false;
            System.Threading.ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }


        /// <summary>
        /// After the modal folder dialog closes, only selected rows that are new to Box get the
        /// folder. With no path or no folder ID, every row stays unchanged. FolderId is a field, so
        /// only the Path change notifies the grid.
        /// </summary>
        private void Path_Button_Click(object sender, RoutedEventArgs e)
        {
            var form = new FormBoxFolderTree(Context.Folders);
            ModalWindowHelper.Instance.ShowDialogCentered(form);

            var path = form.GetSelectedFolderPath();
            var folderId = form.SelectedFolderItem?.ID;

            foreach (var item in SelectedElements.Where(se => se.NewToBox))
            {
                if (string.IsNullOrWhiteSpace(path) || !folderId.HasValue)
                    continue;

                item.FolderId = folderId;
                item.Path = path;
            }
        }

        /// <summary>
        /// Each active combo box gets its saved selection from UnpackedBoxSelections, or index 0 if
        /// that item is missing. With nothing saved, "Filename" defaults to index 2 and the others
        /// to 0.
        /// </summary>
        private void BoxDataGrid_OnTargetUpdated(object sender, DataTransferEventArgs e)
        {
            DataGrid grid = sender as DataGrid;

            if (grid?.Items.Count < 1) return;

            if (_activeComboBoxes != null)
            {
                foreach (var comboBox in _activeComboBoxes)
                {
                    if (Options.UnpackedBoxSelections.ContainsKey(comboBox.Name))
                    {
                        var index = comboBox.Items.IndexOf(Options.UnpackedBoxSelections[comboBox.Name]);
                        comboBox.SelectedIndex = index != -1 ? index : 0;
                    }
                    else
                    {
                        if (comboBox.Name.Equals("Filename"))
                        {
                            comboBox.SelectedIndex = 2;
                        }
                        else
                        {
                            comboBox.SelectedIndex = 0;
                        }
                    }
                }
            }

            _errorComboBoxes.Clear();
            _itemsLoaded = true;
        }

        private void BoxDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so selectors inside the grid's cells also raise
            // it here; only the grid's own events rebuild SelectedElements.
            if (e.OriginalSource != sender)
                return;

            var items = BoxDataGrid.SelectedItems;
            SelectedElements.Clear();

            foreach (var item in items)
                SelectedElements.Add(item as ViewModel.ListElement);
        }
    }
}
