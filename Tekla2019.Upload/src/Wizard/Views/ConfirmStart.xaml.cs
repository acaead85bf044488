/*
 * Builds the summary page of a publishing wizard, listing what a run will add, update or delete.
 * The page's Activate hands its three TextBlocks to the nested view model, resets
 * ExcludeUnchangedDrawings to true and queues the view model's Activate on the thread pool with
 * the control's Dispatcher. That method rebuilds the blocks through UpdateUI and then raises the
 * visibility flags. The Publish button only raises CommitComplete, and the checkbox writes
 * ExcludeUnchangedDrawings into the shared PublishingOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using TeklaShared.Common;
using Tekla2019.Upload.Wizard.Models;

namespace Tekla2019.Upload.Wizard.Views;


public partial class ConfirmStart : UserControl, IPage, IPublishingOption
{
    public ConfirmStart()
    {
        // The view model is set before InitializeComponent so bindings created from the markup
        // already find their DataContext.
        Context = new ViewModel();
        this.InitializeComponent();
    }

    #region IPage interface
    public new event RoutedEventHandler PreviousClicked;
    public event VoidEventHandler PublishClicked;
    public event VoidEventHandler CommitComplete;
    public event EventHandler ReadyChanged;
    public string Title => "Summary";
    public bool SkipPage => false;

    public PublishingOptions Options
    {
        get => Context.Options;
        set => Context.Options = value;
    }

    public ViewModel Context
    {
        // The cast throws if DataContext is replaced by an object of another type; a null
        // DataContext yields null.
        get { return (ViewModel)DataContext; }
        set => DataContext = value;
    }
    public bool NextEnabled => false;

    public void Activate()
    {
        Context.AddTb = AddTb;
        Context.DeleteTb = DeleteTb;
        Context.UpdateTb = UpdateTb;
        // Each activation overrides whatever the checkbox held before, so the page always starts
        // by excluding unchanged drawings.
        Options.ExcludeUnchangedDrawings = true;
        // The Dispatcher travels as the work item's state object and arrives as the object
        // parameter of the view model's Activate.
        ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
    }

    public void Commit() => CommitComplete?.Invoke();
    public void Update() { }
    public void Back() { }
    #endregion

    #region LogicMethods
    private void PreviousClick(object sender, RoutedEventArgs e) => PreviousClicked?.Invoke(sender, e);

    private void PublishClick(object sender, RoutedEventArgs e) => Commit();

    private void CheckBoxChangedClick(object sender, RoutedEventArgs e)
    {
        var s = sender as CheckBox;
        if (Options is not null)
        {
            // An indeterminate checkbox has no value and is treated like a checked one.
            if (s.IsChecked.HasValue)
            {
                Options.ExcludeUnchangedDrawings = s.IsChecked.Value;
            }
            else
            {
                Options.ExcludeUnchangedDrawings = true;
            }
        }
    }

    #endregion LogicMethods
    #region ViewModel
    public class ViewModel : ViewModelBase, IPublishingOption
    {
        private TextBlock _addTb;
        private TextBlock _updateTb;
        private TextBlock _deleteTb;


        #region Properties
        /// <summary>
        /// A null block makes the lifted comparison false, so a missing block counts as hidden.
        /// </summary>
        public bool UpdateVisible => UpdateTb is not null && UpdateTb?.Inlines.Count > 0;

        public bool DeleteVisible => DeleteTb?.Inlines.Count > 0;

        public bool AddVisible => AddTb?.Inlines.Count > 0;

        public TextBlock AddTb
        {
            get { return _addTb; }
            set
            {
                // Returning early on the same instance avoids raising notifications when nothing
                // changed.
                if (_addTb == value) { return; }
                _addTb = value;
                OnPropertyChanged(nameof(AddTb));
                // The visibility flag depends on this block, so its binding must be told to
                // re-read it as well.
                OnPropertyChanged(nameof(AddVisible));
            }
        }

        public TextBlock UpdateTb
        {
            get { return _updateTb; }
            set
            {
                if (_updateTb == value) { return; }
                _updateTb = value;
                OnPropertyChanged(nameof(UpdateTb));
                OnPropertyChanged(nameof(UpdateVisible));
            }
        }

        public TextBlock DeleteTb
        {
            get { return _deleteTb; }
            set
            {
                if (_deleteTb == value) { return; }
                _deleteTb = value;
                OnPropertyChanged(nameof(DeleteTb));
                OnPropertyChanged(nameof(DeleteVisible));
            }
        }


        /// <summary>
        /// The page forwards its own Options here, so both read and write the same object.
        /// </summary>
        public PublishingOptions Options { get; set; }
        #endregion

        #region Logic methods
        internal override void Activate(object dispatcher)
        {
            this.UpdateUI((Dispatcher)dispatcher, () =>
            {
                // Clearing first keeps a repeated activation from appending the summary twice.
                AddTb.Inlines.Clear();
                UpdateTb.Inlines.Clear();
                DeleteTb.Inlines.Clear();

                // Box paths are shown only when box settings exist, the box page is enabled and at
                // least one box file is present.
                var export3DBox = this.Options.BoxSettings != null && this.Options.BoxSettings.HasBoxPage && Options.BoxFiles.Any();
                var boxFiles = new Dictionary<string, string>();
                if (export3DBox)
                {
                    // ToDictionary throws if two box files share an ExternalID; the value joins
                    // folder and name with a backslash, so Path "dir" and Name "f" give "dir\f".
                    boxFiles = Options.BoxFiles.ToDictionary(
                        f => f.ExternalID,
                        f => f.Path + "\\" + f.Name
                    );
                }

                if (Options.ExportMainDBE)
                {
                    var previousGuid = Options.GetPreviousGuid();
                    // boxText is an arrow plus a box path when the 3D box export is on and the
                    // dictionary holds that key; otherwise it is empty.
                    var boxText = (export3DBox && boxFiles.ContainsKey("")) ? " ➟ " + boxFiles[""] : "";
                    if (Options.View3DID.HasValue)
                    {
                        var view3DName = ModelHelper.GetViewById(Options.Model, Options.View3DID)?.Name;
                        // With a chosen 3D view the entry goes to the add list when there is no
                        // previous GUID and to the update list when there is one.
                        AddText(previousGuid == null ? AddTb : UpdateTb, "3D:", bold: true);
                        // If no view matches the ID the name is null and only boxText is shown.
                        AddText(previousGuid == null ? AddTb : UpdateTb, view3DName + boxText);
                    }
                    else if (previousGuid != null)
                    {
                        AddText(DeleteTb, "3D", bold: true);
                        if (!string.IsNullOrEmpty(boxText))
                        {
                            AddText(DeleteTb, boxText);
                        }
                    }
                }

                var levelListAdd = new StringBuilder();
                foreach (var level in Options.LevelMappings)
                {
                    // Levels without an external ID are listed as additions.
                    if (level.CalbedexExternalID is null)
                    {
                        levelListAdd.Append(level.NewName + ", ");
                    }
                }
                if (levelListAdd.Length > 0)
                {
                    AddText(AddTb, "Levels:", bold: true);
                    // Each name is followed by ", ", so the last two characters are cut: "A, B, "
                    // becomes "A, B".
                    AddText(AddTb, levelListAdd.ToString(0, levelListAdd.Length - 2));
                }

                var sheetTitle = "Sheets:";
                var sheetListUpdate = new StringBuilder();
                var sheetListAdd = new StringBuilder();
                var sheetListDel = new StringBuilder();
                foreach (var sheet in Options.Sheets)
                {
                    // Entries with a box file end in " \n" and the rest in ", "; both suffixes are
                    // two characters, so the trim below removes whichever one the last entry
                    // carries.
                    var add = (export3DBox && boxFiles.ContainsKey(sheet.DrawingUniqueID)) ? sheet.Name + " ➟ " + boxFiles[sheet.DrawingUniqueID] + " \n" : sheet.Name + ", ";
                    switch (sheet.Operation)
                    {

                        case PublishingOptions.SheetSelectionObject.UpdateOperation.New:
                            sheetListAdd.Append(add);
                            break;
                        case PublishingOptions.SheetSelectionObject.UpdateOperation.Update:
                            sheetListUpdate.Append(add);
                            break;
                        case PublishingOptions.SheetSelectionObject.UpdateOperation.Delete:
                            sheetListDel.Append(add);
                            break;
                        // Operations other than New, Update and Delete are left out of the
                        // summary.
                        default:
                            break;
                    }
                }
                if (sheetListAdd.Length > 0)
                {
                    AddText(AddTb, sheetTitle, bold: true);
                    AddText(AddTb, sheetListAdd.ToString(0, sheetListAdd.Length - 2));
                }
                if (sheetListUpdate.Length > 0)
                {
                    AddText(UpdateTb, sheetTitle, bold: true);
                    AddText(UpdateTb, sheetListUpdate.ToString(0, sheetListUpdate.Length - 2));
                }
                if (sheetListDel.Length > 0)
                {
                    AddText(DeleteTb, sheetTitle, bold: true);
                    AddText(DeleteTb, sheetListDel.ToString(0, sheetListDel.Length - 2));
                }
            });
            // Changing Inlines raises no notification on the view model, so the flags are raised
            // explicitly for their bindings.
            OnPropertyChanged(nameof(AddVisible));
            OnPropertyChanged(nameof(DeleteVisible));
            OnPropertyChanged(nameof(UpdateVisible));
        }

        /// <summary>
        /// Adds text to a <see cref="TextBlock"/> with optional formatting
        /// </summary>
        /// <param name="tb">the <see cref="TextBlock"/></param>
        /// <param name="text">the text string added</param>
        /// <param name="linebreak">true, to add a linebreak\n</param>
        /// <param name="bold">true, to make the text bold</param>
        private void AddText(TextBlock tb, string text, bool linebreak = true, bool bold = false)
        {
            if (bold)
            {
                tb.Inlines.Add(new Bold(new Run(text)));
            }
            else
            {
                tb.Inlines.Add(new Run(text));
            }

            // Because linebreak defaults to true, each title and each list sits on its own line.
            if (linebreak)
            {
                tb.Inlines.Add(new LineBreak());
            }
        }
        #endregion


    }
    #endregion


}
