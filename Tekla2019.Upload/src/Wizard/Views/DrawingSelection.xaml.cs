/*
 * Builds a wizard page that lists every cached drawing of the Tekla model next to the sheets the
 * server already holds, and lets the user tick drawings, choose an action and a viewport for each,
 * and map discipline and subdiscipline to drawing properties. Loading runs in ViewModel.Activate
 * on a thread-pool thread, queued by Refresh; it merges the server's export settings with the
 * cached drawings and replaces List. Commit turns the ticked rows into SheetSelectionObject
 * entries on Options, checks site limits when sheets are exported, writes the parameter mapping
 * back and then raises CommitComplete. The page forwards ViewModel.ReadyChanged so the wizard can
 * re-read NextEnabled.
 */
using PluginCore.RPC;
using PluginCore.WindowsNative;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Tekla.Structures.DrawingInternal;
using TeklaShared.Common;

namespace Tekla2019.Upload.Wizard.Views
{
    /// <summary>
    /// Helpers that turn a folder's position in a flat folder list into a readable path.
    /// </summary>
    public static class BoxFolderExtensions
    {
        /// <summary>
        /// The recursive helper collects names from the folder up to the root, and reversing puts
        /// the root first: folder C with parent B, whose parent A has no ParentID, gives [C, B, A],
        /// which becomes "A\B\C".
        /// </summary>
        public static string GetFolderPath(this BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
        {
            List<string> folderParts = GetFolderPathRecursive(folder, allFolders);
            folderParts.Reverse();
            return string.Join("\\", folderParts);
        }

        /// <summary>
        /// Each call adds the current folder's name and then appends the names of all of its
        /// ancestors, so the list runs from the leaf up to the root.
        /// </summary>
        private static List<string> GetFolderPathRecursive(BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
        {
            List<string> path = new List<string>
            {
                folder.Name
            };

            // A folder with a null ParentID is treated as the root, and the recursion stops here.
            if (folder.ParentID == null)
            {
                return path;
            }

            // First throws InvalidOperationException when no folder in allFolders has the parent's
            // ID, so the whole path call fails rather than returning a partial path.
            BoxCADFolder parent = allFolders.First(f => f.ID == folder.ParentID);

            path.AddRange(GetFolderPathRecursive(parent, allFolders));
            return path;
        }
    }

    public partial class DrawingSelection : UserControl, IPage, IPublishingOption
    {
        private const int CustomColumnIndex = 9;

        /// <summary>
        /// The view model becomes the DataContext, so every binding in the XAML resolves against
        /// it. Its ReadyChanged is subscribed once here for the lifetime of the control.
        /// </summary>
        public DrawingSelection()
        {
            InitializeComponent();
            Context = new ViewModel();
            Context.ReadyChanged += ContextReadyChanged;
        }

        #region steup

        public event VoidEventHandler CommitComplete;
        public event EventHandler ReadyChanged;

        /// <summary>
        /// The event is re-raised with the original sender and arguments; the view model raises it
        /// with null for both.
        /// </summary>
        private void ContextReadyChanged(object sender, EventArgs e)
        {
            ReadyChanged?.Invoke(sender, e);
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Applies the clicked checkbox's state to every highlighted grid row, so ticking one box
        /// in a multi-row selection ticks all of them. An indeterminate (null) state is ignored.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkbox) || !checkbox.IsChecked.HasValue)
            {
                return;
            }

            foreach (object selectedRow in dataGrid1.SelectedItems)
            {
                if (selectedRow is ViewModel.ListElement selected)
                {
                    selected.IsSelected = checkbox.IsChecked.Value;
                }
            }
            // UpdateNextEnabled runs on the thread pool; the NextEnabled setter posts ReadyChanged
            // back through the AsyncOperation captured when the view model was built.
            System.Threading.ThreadPool.QueueUserWorkItem(Context.UpdateNextEnabled);
        }

        /// <summary>
        /// Handles both mapping combos: cbDiscipline sets the discipline parameter, and any other
        /// combo is treated as the subdiscipline one. A reload happens only when the stored
        /// parameter name actually changes.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty AddedItems list (for example when the combo is cleared) leaves the mapping
            // unchanged.
            if (!(sender is ComboBox cb) || e.AddedItems.Count < 1)
            {
                return;
            }
            bool refresh = false;

            // Index 0 is the placeholder entry ("<Constant value>" or "<Blank>") and maps to null.
            // Any other pick stores the displayed string; choosing the item at index 2 stores that
            // item's ToString.
            string selection = e.AddedItems.Count == 0 || cb.SelectedIndex == 0 ? null : e.AddedItems[0].ToString();
            var sheetMapping = Context.Options.SheetMapping;

            if (cb == cbDiscipline)
            {
                if (cb.SelectedIndex == 0 || selection == null)
                {
                    selection = null;
                }

                // Choosing the placeholder shows the constant-value entry. Choosing a real
                // property hides it and clears the constant, so a stale constant is not committed
                // alongside a property mapping.
                Context.ConstantDisciplineVisible = cb.SelectedIndex == 0;
                if (!Context.ConstantDisciplineVisible)
                {
                    Context.ConstantDisciplineValue = null;
                }

                if (sheetMapping.DisciplineParameter != selection)
                {
                    refresh = true;
                }

                sheetMapping.DisciplineParameter = selection;
            }
            else
            {
                // The subdiscipline branch also copies the current constant discipline into the
                // mapping, so that value is kept even when only the subdiscipline changes.
                if (sheetMapping.SubDisciplineParameter != selection)
                {
                    refresh = true;
                }

                sheetMapping.SubDisciplineParameter = selection;
                sheetMapping.ConstantDiscipline = Context.ConstantDisciplineValue;
            }

            if (refresh)
            {
                // Refresh reruns the whole load in the background. Because List is not cleared
                // first, the rows that are ticked now stay ticked after the reload.
                Refresh();
            }
        }

        #endregion

        #region IPage

        public PublishingOptions Options
        {
            get { return Context.Options; }
            set { Context.Options = value; }
        }

        public void Update() { }

        public string Title
        {
            get { return " Drawing Selection"; }
        }

        public bool NextEnabled => Context.NextEnabled;

        /// <summary>
        /// The page is skipped entirely when the options say sheets are not exported.
        /// </summary>
        public bool SkipPage => !Context.Options.ExportSheets;

        /// <summary>
        /// Context is just the DataContext cast to ViewModel. Assigning it changes the source of
        /// every binding on the page.
        /// </summary>
        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        public void Back() { }

        /// <summary>
        /// Does nothing unless someone listens to CommitComplete. On any failed check it returns
        /// early without raising the event, so the wizard stays on this page.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                var selectedDrawings = new List<PublishingOptions.SheetSelectionObject>();

                foreach (DrawingSelection.ViewModel.ListElement e in Context.List.Where(e => e.IsSelected))
                {
                    // A single illegal name aborts the whole commit. No rows are written, because
                    // Options.Sheets is assigned only after the loop.
                    if (PluginCore.Utilities.TextHelper.ContainsIllegalCharacter(e.Name))
                    {
                        MessageBox.Show($"The drawing name '{e.Name}' contains an illegal character. Please rename the drawing", "Illegal character in drawing name");
                        return;
                    }

                    // ActiveViewPort comes from the row's chosen viewport entry. Index 0 is the
                    // "<no mapping>" entry with a null view, and rows without a ViewPorts list
                    // give null through the ?. operator.
                    selectedDrawings.Add(new PublishingOptions.SheetSelectionObject()
                    {
                        ViewID = e.DrawingID,
                        FragmentExternalID = e.ExternalID,
                        DrawingUniqueID = ModelHelper.HashGuidIfNotHashed(e.ExternalID, Options.Salt),
                        ActiveViewPort = e.ViewPorts?[e.SelectedViewPortIndex].ActiveViewPort,
                        Operation = e.Action,
                        Name = e.Name,
                        SheetNumber = e.SheetNumber,
                        Drawing = e.Drawing
                    });
                }

                // Sheets are stored before the server checks below. A failed restriction check
                // therefore leaves the new selection on Options but does not raise CommitComplete.
                Context.Options.Sheets = selectedDrawings;

                // When the load found no existing uploads, Options keeps whatever ExistingUploads
                // value it already had.
                if (Context.ExistingUploads != null && Context.ExistingUploads.Count > 0)
                {
                    Context.Options.ExistingUploads = Context.ExistingUploads;
                }

                if (Context.Options.ExportSheets)
                {
                    // The limits are looked up for the current building and building model, and a
                    // null reply is reported as a server communication failure.
                    var restrictions = Context.Options.GetService().GetSiteRestrictions(Context.Options.BuildingID, Context.Options.BuildingModelID);
                    if (restrictions == null)
                    {
                        MessageBox.Show("Error communicating with server");
                        return;
                    }

                    // ExceededMaxDrawings compares the options against the site limits and
                    // supplies the message that is shown to the user.
                    if (BuildingExplorerExport.ExceededMaxDrawings(Context.Options, restrictions, out string msg))
                    {
                        System.Windows.Forms.MessageBox.Show(msg);
                        return;
                    }
                }

                // The mapping is written from the view model's current values immediately before
                // the event, so the next page sees the final discipline settings.
                var sheetMapping = Context.Options.SheetMapping;
                sheetMapping.ConstantDiscipline = Context.ConstantDisciplineValue;
                sheetMapping.DisciplineParameter = Context.DisciplineName;
                sheetMapping.SubDisciplineParameter = Context.SubDisciplineName;

                CommitComplete.Invoke();
            }
        }

        /// <summary>
        /// The page's Dispatcher is passed as the work-item state; ViewModel.Activate receives it
        /// as its parameter.
        /// </summary>
        public void Refresh()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }

        /// <summary>
        /// Clearing List first means the reload has no earlier ticks to keep, so every drawing
        /// starts unticked when the page is entered.
        /// </summary>
        public void Activate()
        {
            Context.List = null;
            Refresh();
        }
        #endregion
        #region Context

        /// <summary>
        /// Holds the grid rows, the property lists for the mapping combos and the current mapping.
        /// The page and its bindings share it, and Activate rebuilds it from the server and the
        /// cached model.
        /// </summary>
        public class ViewModel : Models.ViewModelBase, IPublishingOption
        {
            private Models.ObservableItemCollection<ListElement> _List;
            private string _constantDisciplineValue;
            private string _DisciplineName;
            private string _SubDisciplineName;
            private bool _constantDisciplineVisible;
            private List<string> _drawingParameters;
            private List<string> _drawingParametersMain;
            private int _DisciplineIndex;
            private int _SubDisciplineIndex;
            private bool _NextEnabled;
            /// <summary>
            /// Property signatures of the Drawing type in the same order as the combo entries after
            /// their one placeholder. A combo index minus that offset gives the position in this
            /// list.
            /// </summary>
            internal List<string> PropertySignatures = new List<string>();
            /// <summary>
            /// CreateOperation captures the SynchronizationContext that is current when the view
            /// model is built. Posts made from thread-pool work therefore run on that context.
            /// </summary>
            private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);

            /// <summary>
            /// Resetting the shared static to -1 forces the next Activate to unpack selection info,
            /// unless BuildingModelID itself is -1.
            /// </summary>
            public ViewModel()
            {
                StaticLastBuildingModelID = -1;
            }

            public event EventHandler ReadyChanged;

            /// <summary>
            /// Visible as soon as any ticked row has an empty or whitespace name. UpdateNextEnabled
            /// uses it to block the Next button.
            /// </summary>
            public Visibility WarningTextVisibility
            {
                get
                {
                    if (List == null || !List.Any(e => e.IsSelected && string.IsNullOrWhiteSpace(e.Name)))
                    {
                        return Visibility.Collapsed;
                    }
                    return Visibility.Visible;
                }
            }

            public int LastBuildingModelID { get; set; }
            /// <summary>
            /// Static, so the last loaded building model is remembered across every ViewModel
            /// instance and not per page.
            /// </summary>
            public static int? StaticLastBuildingModelID { get; set; }
            public PublishingOptions Options { get; set; }

            /// <summary>
            /// The setter does nothing when the value is unchanged. Otherwise it raises the binding
            /// notification directly and posts ReadyChanged to the captured context, because the
            /// value is often set from the thread pool.
            /// </summary>
            public bool NextEnabled
            {
                get { return _NextEnabled; }
                set
                {
                    if (_NextEnabled == value) return;
                    _NextEnabled = value;
                    OnPropertyChanged("NextEnabled");
                    _asyncOperation.Post(a =>
                    {
                        ReadyChanged?.Invoke(null, null);
                    }, null);
                }
            }

            /// <summary>
            /// DrawingNumberVisibility is computed from the rows, so its change is raised with
            /// every new list.
            /// </summary>
            public Models.ObservableItemCollection<ListElement> List
            {
                get { return _List; }
                set
                {
                    _List = value;
                    OnPropertyChanged("List");

                    OnPropertyChanged("DrawingNumberVisibility");
                }
            }

            /// <summary>
            /// DisciplineVisible is the inverse of this flag, so both notifications are raised
            /// together.
            /// </summary>
            public bool ConstantDisciplineVisible
            {
                get { return _constantDisciplineVisible; }
                set
                {
                    _constantDisciplineVisible = value;
                    OnPropertyChanged("ConstantDisciplineVisible");
                    OnPropertyChanged("DisciplineVisible");
                }
            }

            public string ConstantDisciplineValue
            {
                get { return _constantDisciplineValue; }
                set
                {
                    _constantDisciplineValue = value;
                    OnPropertyChanged("ConstantDisciplineValue");
                }
            }

            public string DisciplineName
            {
                get { return _DisciplineName; }
                set
                {
                    _DisciplineName = value;
                    OnPropertyChanged("DisciplineName");
                }
            }

            public bool DisciplineVisible
            {
                get { return !ConstantDisciplineVisible; }
            }

            /// <summary>
            /// SubDisciplineVisible depends on this name, so setting null or an empty string hides
            /// the subdiscipline column.
            /// </summary>
            public string SubDisciplineName
            {
                get { return _SubDisciplineName; }
                set
                {
                    _SubDisciplineName = value;
                    OnPropertyChanged("SubDisciplineName");
                    OnPropertyChanged("SubDisciplineColumnName");
                    OnPropertyChanged("SubDisciplineVisible");
                }
            }

            public bool SubDisciplineVisible
            {
                get { return !string.IsNullOrEmpty(_SubDisciplineName); }
            }
            public string DisciplineColumnName
            {
                get { return "Discipline"; }
            }

            public string SubDisciplineColumnName
            {
                get { return "Subdiscipline"; }
            }

            public int DisciplineIndex
            {
                get { return _DisciplineIndex; }
                set
                {
                    _DisciplineIndex = value;
                    OnPropertyChanged("DisciplineIndex");
                }
            }

            public int SubDisciplineIndex
            {
                get { return _SubDisciplineIndex; }
                set
                {
                    _SubDisciplineIndex = value;
                    OnPropertyChanged("SubDisciplineIndex");
                }
            }

            /// <summary>
            /// The drawing number column is shown only when at least one row has a sheet number;
            /// rows whose drawing type has none carry null.
            /// </summary>
            public bool DrawingNumberVisibility
            {
                get
                {
                    if (List != null)
                    {
                        return List.Any(e => !string.IsNullOrEmpty(e.SheetNumber));
                    }
                    return false;
                }
            }

            /// <summary>
            /// Subdiscipline choices: "&lt;Blank&gt;" at index 0, followed by one formatted string
            /// per property signature.
            /// </summary>
            public List<string> DrawingParameters
            {
                get { return _drawingParameters; }
                set
                {
                    _drawingParameters = value;
                    OnPropertyChanged("DrawingParameters");
                }
            }

            /// <summary>
            /// Discipline choices: "&lt;Constant value&gt;" at index 0, followed by the same
            /// formatted property strings.
            /// </summary>
            public List<string> DrawingParametersMain
            {
                get { return _drawingParametersMain; }
                set
                {
                    _drawingParametersMain = value;
                    OnPropertyChanged("DrawingParametersMain");
                }
            }

            public Dictionary<string, string> ExistingUploads { get; set; }

            /// <summary>
            /// Rebuilds the rows: it reads the server's export settings, keeps only those sheets
            /// still present in the cached model, builds one row per cached drawing with its
            /// actions and viewports, then adds rows for leftover server sheets. Any exception is
            /// handed to Export.OnException, and in that case NextEnabled stays false.
            /// </summary>
            internal override void Activate(object odispatcher)
            {
                NextEnabled = false;
                Dictionary<string, string> DatabaseDrawings = new Dictionary<string, string>();
                Dictionary<string, ViewFragment> uploadData = new Dictionary<string, ViewFragment>();
                string geometrySelection = "";

                List<Tekla.Structures.Drawing.Drawing> allCachedDrawings = Options.CachedDrawings;
                var client = Options.GetService();

                try
                {
                    // The settings are requested for the current building and building model on
                    // the options; every server sheet is read from this reply.
                    var exportSettings = client.GetDrawingExportSettings(Options.BuildingID, Options.BuildingModelID);

                    PluginCore.RPC.ViewFragment exportDrawings;

                    foreach (var sheet in exportSettings.Sheets)
                    {
                        // A server sheet whose ExternalID matches no cached drawing's GUID is
                        // logged and skipped. Add throws on a duplicate ExternalID, which ends in
                        // the catch below.
                        if (allCachedDrawings.All(d => d.GetIdentifier().GUID.ToString() != sheet.ExternalID))
                        {
                            PluginCore.Logging.Logger.Instance.Log($"Drawing: {sheet.SheetName}, ExternalId: {sheet.ExternalID}, has been deleted from the Tekla model");
                            continue;
                        }
                        DatabaseDrawings.Add(sheet.ExternalID, sheet.SheetName);
                        uploadData[sheet.ExternalID] = sheet;
                    }

                    // The geometry selection is taken from whichever is newer, the main upload or
                    // the latest sheet. For example, a main upload at 10:00 and a latest sheet at
                    // 11:00 make the sheet win.
                    exportDrawings = exportSettings.BuildingModel?.MainUpload;
                    PluginCore.RPC.ViewFragment lastSheets;
                    if (exportSettings.Sheets.Count > 0)
                    {
                        lastSheets = exportSettings.Sheets.OrderBy(x => x.UploadedDate).Last();
                        if (exportDrawings == null || lastSheets.UploadedDate > exportDrawings.UploadedDate)
                        {
                            exportDrawings = lastSheets;
                        }
                    }

                    if (exportDrawings != null)
                    {
                        geometrySelection = exportDrawings.GeometrySelection;
                    }

                    // Selection info is unpacked only when the building model differs from the one
                    // last loaded by any instance, so reloads of the same model keep the user's
                    // current selection.
                    if (StaticLastBuildingModelID != Options.BuildingModelID)
                    {
                        StaticLastBuildingModelID = Options.BuildingModelID;
                        Options.UnpackSelectionInfo(geometrySelection);
                    }

                    LastBuildingModelID = Options.BuildingModelID;

                    PublishingOptions.ParameterMapping sheetMapping = Options.SheetMapping;
                    List<ListElement> collection = new List<ListElement>();


                    // gets export drawing properties in a list of strings and prepends the first value with a blank text box
                    //reference one zero ordered list to represent a drawing number value in the case that none is selected.

                    PropertySignatures = ModelHelper.GetPropertySignatures(typeof(Tekla.Structures.Drawing.Drawing));
                    // Select is deferred, so FormatPropertyString runs again every time
                    // propertyStrings is enumerated: twice for the lists and once more for each
                    // drawing.
                    var propertyStrings = PropertySignatures.Select(Properties.FormatPropertyString);
                    var withBlank = new List<string>
                    {
                        "<Blank>"
                    };
                    withBlank.AddRange(propertyStrings);
                    DrawingParameters = withBlank;

                    // do the same for the Discipline Value
                    var offset = DrawingParameters.Count - PropertySignatures.Count;
                    withBlank = new List<string>
                    {
                        "<Constant value>"
                    };
                    withBlank.AddRange(propertyStrings);
                    DrawingParametersMain = withBlank;
                    // Both offsets equal the single placeholder count. With signatures [A, B], the
                    // lists are [placeholder, A', B'], the offset is 1, and index 2 maps to
                    // PropertySignatures[1], which is B.
                    int offsetDisciplineValue = DrawingParametersMain.Count - PropertySignatures.Count;

                    ConstantDisciplineValue = sheetMapping.ConstantDiscipline;
                    DisciplineName = sheetMapping.DisciplineParameter;
                    SubDisciplineName = sheetMapping.SubDisciplineParameter;
                    // DisciplineIndex is set through bindings; index 0 is the constant-value
                    // placeholder, which makes the constant entry visible.
                    ConstantDisciplineVisible = DisciplineIndex == 0;

                    // The ExternalIDs of ticked rows in the current list are kept, so those
                    // drawings stay ticked in the rebuilt list.
                    HashSet<string> isSelected = new HashSet<string>();
                    if (List != null)
                    {
                        foreach (ListElement item in List)
                        {
                            if (item.IsSelected)
                            {
                                isSelected.Add(item.ExternalID);
                            }
                        }
                    }

                    //collect data on all drawings in the model
                    foreach (var drawing in allCachedDrawings)
                    {
                        // The drawing's GUID string is the key that links a row to server sheets
                        // and to previously ticked rows.
                        var externalId = drawing.GetIdentifier().GUID.ToString();
                        var selected = isSelected.Contains(externalId);
                        ListElement element = new ListElement()
                        {
                            DrawingID = drawing.GetIdentifier().ID,
                            Name = drawing.Name,
                            Title1 = drawing.Title1,
                            ExternalID = externalId,
                            Discipline = null,
                            SubDiscipline = null,
                            IsSelected = selected,
                            LastUpload = "",
                            SheetNumber = GetSheetNumber(drawing),
                            Drawing = drawing
                        };

                        // A drawing counts as already uploaded when the server sheets contain
                        // either its raw GUID string or its salted hash.
                        var hashedExternalId = ModelHelper.HashGuid(element.ExternalID, Options.Salt);

                        // if they have a match in the db then add the last upload time 
                        if (uploadData.TryGetValue(element.ExternalID, out ViewFragment uploadFrag))
                        {
                            // The upload time is converted to local time and shown as "yyyy-MM-dd
                            // HH:mm".
                            element.LastUpload = uploadFrag.UploadedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                        }

                        element.ActionList = new List<PublishingOptions.SheetSelectionObject.UpdateOperation>();

                        // if they have match in the db then add additional update and delete actions
                        if (DatabaseDrawings.ContainsKey(element.ExternalID) || DatabaseDrawings.ContainsKey(hashedExternalId))
                        {
                            // Update is listed first, so it becomes the default action for
                            // drawings the server already has; Delete is the alternative.
                            element.ActionList.Add(PublishingOptions.SheetSelectionObject.UpdateOperation.Update);
                            element.ActionList.Add(PublishingOptions.SheetSelectionObject.UpdateOperation.Delete);
                        }
                        else //add new
                        {
                            // A drawing unknown to the server can only be uploaded as New.
                            element.ActionList.Add(PublishingOptions.SheetSelectionObject.UpdateOperation.New);
                        }

                        // set the enum that will be exported to the selected option
                        element.Action = element.ActionList[0];

                        if (drawing is Tekla.Structures.Drawing.AssemblyDrawing assemblyDrawing)
                        {
                            element.SheetNumber = assemblyDrawing.SheetNumber.ToString();
                        }

                        // remove drawings that have a match in the database
                        uploadData.Remove(element.ExternalID);
                        // Both key forms are removed so that uploadData ends up holding only
                        // server sheets that no cached drawing claimed.
                        uploadData.Remove(hashedExternalId);

                        // since we dont save the id's of every view port in the sheet, we need go in 
                        // and figure out which port the previous selection lives in.
                        element.ViewPorts = new List<ViewModel.ViewPortElement>()
                        {
                             new ViewModel.ViewPortElement
                             {
                                 // Index 0 is always this entry with a null view, so a drawing
                                 // without mappable views exports no viewport.
                                 Name = "<no mapping>",
                                 ActiveViewPort = null,
                                 Elevation = null
                             }
                        };
                        element.SelectedViewPortIndex = 0;
                        //foreach view port add to list of the drawing
                        foreach (Tekla.Structures.Drawing.View view in drawing.GetSheet().GetAllViews().ToList<Tekla.Structures.Drawing.View>())
                        {
                            // Each mappable view is appended and becomes the selection, so the
                            // last mappable view wins. Views V1 (not mappable), V2 and V3 give
                            // [<no mapping>, V2, V3] with index 2.
                            if (BuildingExplorerExport.IsMappable(view))
                            {
                                // The elevation is the Z coordinate of the view's
                                // coordinate-system origin.
                                double? elevation = view.ViewCoordinateSystem.Origin.Z;
                                // Unnamed views are labelled with their view type so the entry
                                // still has a readable name.
                                string vpname = !string.IsNullOrWhiteSpace(view.Name) ? view.Name : "View Type: " + view.ViewType.ToString();
                                element.ViewPorts.Add(new ViewModel.ViewPortElement()
                                {
                                    Name = vpname,
                                    Guid = view.GetIdentifier().GUID.ToString(),
                                    ActiveViewPort = view,
                                    Elevation = elevation
                                });
                                element.SelectedViewPortIndex = element.ViewPorts.Count - 1;
                            }
                        }

                        collection.Add(element);

                        foreach (string s in propertyStrings)
                        {
                            // With DisciplineIndex 2, DrawingParametersMain[2] is the second
                            // formatted property, and the matching signature is
                            // PropertySignatures[2 - 1].
                            if (s == DrawingParametersMain[DisciplineIndex])  // populate disciplines value parameters
                            {
                                var property = PropertySignatures[DisciplineIndex - offsetDisciplineValue];
                                element.Discipline = ModelHelper.GetDrawingPropertyValue(drawing, property);
                            }
                            // The subdiscipline value is found the same way, through
                            // DrawingParameters and its own offset.
                            if (s == DrawingParameters[SubDisciplineIndex]) // populate sub disciplines parameters
                            {
                                var property = PropertySignatures[SubDisciplineIndex - offset];
                                element.SubDiscipline = ModelHelper.GetDrawingPropertyValue(drawing, property);
                            }
                        }
                    }

                    //Collect the data on what is only in the database
                    foreach (var frag in uploadData.Values)
                    {
                        // Rows for sheets that exist only on the server have DrawingID 0, no
                        // viewport list and Delete as their only action.
                        ListElement element = new ListElement
                        {
                            DrawingID = 0,
                            Name = frag.SheetName,
                            IsSelected = true,
                            Discipline = null,
                            LastUpload = frag.UploadedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                            ExternalID = frag.ExternalID,
                            ActionList = new List<PublishingOptions.SheetSelectionObject.UpdateOperation>() { PublishingOptions.SheetSelectionObject.UpdateOperation.Delete },
                        };

                        element.Action = element.ActionList[0];
                        collection.Add(element);
                    }

                    // move all selected items to top of list
                    collection.Sort((x, y) => y.IsSelected.CompareTo(x.IsSelected));

                    // The list is replaced from the worker thread, and bindings are notified from
                    // there through the setter.
                    List = new Models.ObservableItemCollection<ListElement>(collection);
                    UpdateNextEnabled();

                    // Sheet names keyed by ExternalID, covering every server sheet that still
                    // matched a cached drawing; Commit copies them to Options when the dictionary
                    // is not empty.
                    ExistingUploads = DatabaseDrawings;
                }
                catch (Exception e)
                {
                    Export.OnException(e, client);
                }


            }

            /// <summary>
            /// Returns null for drawing types other than assembly, single-part and cast-unit
            /// drawings; DrawingNumberVisibility treats null as having no number.
            /// </summary>
            private string GetSheetNumber(Tekla.Structures.Drawing.Drawing drawing)
            {
                switch (drawing)
                {
                    case Tekla.Structures.Drawing.AssemblyDrawing assemblyDrawing:
                        return assemblyDrawing.SheetNumber.ToString();
                    case Tekla.Structures.Drawing.SinglePartDrawing singlePartDrawing:
                        return singlePartDrawing.SheetNumber.ToString();
                    case Tekla.Structures.Drawing.CastUnitDrawing castUnitDrawing:
                        return castUnitDrawing.SheetNumber.ToString();
                    default:
                        return null;
                }
            }

            /// <summary>
            /// The object parameter lets this be queued as a WaitCallback. Next needs at least one
            /// ticked row, and any ticked row with a blank name blocks it.
            /// </summary>
            internal void UpdateNextEnabled(object o = null)
            {
                OnPropertyChanged("WarningTextVisibility");
                if (WarningTextVisibility == Visibility.Visible)
                {
                    NextEnabled = false;
                    return;
                }
                NextEnabled = (List != null && List.Any(e => e.IsSelected));
            }

            /// <summary>
            /// One grid row: either a cached drawing with its viewports, or a server-only sheet. It
            /// carries the user's choice of action and viewport.
            /// </summary>
            public class ListElement : Models.SelectionObject
            {
                private bool _isSelected;
                public Tekla.Structures.Drawing.Drawing Drawing;
                public bool IsSelected
                {
                    get { return _isSelected; }
                    set
                    {
                        if (_isSelected != value)
                        {
                            _isSelected = value;
                            // A row with no action list and DrawingID 0 cannot be ticked. The
                            // change notification is still raised, so a bound checkbox falls back
                            // to unticked.
                            if (ActionList == null && DrawingID == 0)
                            {
                                _isSelected = false;
                            }

                            OnPropertyChanged("IsSelected");
                        }
                    }
                }
                public string Discipline { get; set; }
                public string SubDiscipline { get; set; }
                public override string Name { get; set; }
                public string Title1 { get; set; }
                public string LastUpload { get; set; }
                public string SheetNumber { get; set; }

                private int _selectedViewPortIndex;

                /// <summary>
                /// An index into ViewPorts; Commit reads the viewport at this position, so it must
                /// stay within the list's range.
                /// </summary>
                public int SelectedViewPortIndex
                {
                    get { return _selectedViewPortIndex; }
                    set
                    {
                        if (value != _selectedViewPortIndex)
                        {
                            _selectedViewPortIndex = value;
                            OnPropertyChanged("SelectedViewPortIndex");
                        }
                    }
                }
                public List<ViewModel.ViewPortElement> ViewPorts { get; set; }
                public int DrawingID { get; set; }
                public string ExternalID { get; set; }
                public List<PublishingOptions.SheetSelectionObject.UpdateOperation> ActionList { get; set; }
                public PublishingOptions.SheetSelectionObject.UpdateOperation Action { get; set; }
            }

            /// <summary>
            /// One viewport choice: the view, its name and elevation, or the "&lt;no mapping&gt;"
            /// entry with null values.
            /// </summary>
            public class ViewPortElement : Models.SelectionObject
            {
                public override string Name { get; set; }
                public double? Elevation;
                public Tekla.Structures.Drawing.View ActiveViewPort;
            }
        }

        #endregion
    }
}
