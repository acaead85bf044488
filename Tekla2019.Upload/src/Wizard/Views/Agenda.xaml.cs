/*
 * Runs the wizard page where the user chooses to upload the base model, the drawings or both, and
 * picks which model base point to use. The page's Activate queues ViewModel.Activate on a
 * thread-pool worker. That worker asks the service for the last uploads, sets the enabled and
 * checked flags, and lists the model's base points with one preselected. Changes to the two check
 * flags are forwarded through ReadyChanged so the wizard can re-read NextEnabled. Back and Commit
 * copy the chosen base point and export flags into the shared PublishingOptions; Commit may first
 * ask a Yes/No question, then raises CommitComplete.
 */
using RalsaRo;
using PluginCore;
using PluginCore.RPC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Tekla.Structures.Model;
using Tekla2019.Upload.Wizard.Models;
using TeklaShared;
using TeklaShared.Common;
using Grid = Tekla.Structures.Model.Grid;

namespace Tekla2019.Upload.Wizard.Views
{
    public partial class Agenda : UserControl, IPage, IPublishingOption
    {
        public class ViewModel : ViewModelBase, IPublishingOption
        {
            /// <summary>
            /// Collapsed whenever DrawingsChecked reads false, which includes the case where
            /// drawings are disabled.
            /// </summary>
            public Visibility GridsVisible
            {
                get
                {
                    if (!DrawingsChecked)
                    {
                        return Visibility.Collapsed;
                    }
                    return Visibility.Visible;
                }
            }

            public PublishingOptions Options { get; set; }

            /// <summary>
            /// True only when both collections exist, have the same length and each pair matches by
            /// BasePointObject.Equals in order. Two empty collections count as equal, and a null on
            /// either side never does, so the first assignment always goes through.
            /// </summary>
            private bool compareBasePoints(ObservableItemCollection<BasePointObject> oldPoints, ObservableItemCollection<BasePointObject> newPoints)
            {
                if (oldPoints == null || newPoints == null)
                {
                    return false;
                }

                if (oldPoints.Count != newPoints.Count)
                {
                    return false;
                }

                bool result = true;
                for (int i = 0; i < oldPoints.Count; i++)
                {
                    result = result && oldPoints[i].Equals(newPoints[i]);
                }
                return result;
            }

            private ObservableItemCollection<BasePointObject> _basePointObjects;
            public ObservableItemCollection<BasePointObject> BasePointObjects
            {
                get
                {
                    return _basePointObjects;
                }
                set
                {
                    // A new collection holding the same points in the same order is ignored and
                    // raises no change notice.
                    if (compareBasePoints(_basePointObjects, value))
                    {
                        return;
                    }

                    _basePointObjects = value;
                    OnPropertyChanged(nameof(BasePointObjects));
                }
            }

            #region BasicsText

            public string BasicsText
            {
                get
                {
                    // LastMainUpload.Value is read only when BasicsEnabled is true, and Activate
                    // enables basics only when LastMainUpload has a value. The time is shown in
                    // local time as day, short month name, four-digit year, and 24-hour hours and
                    // minutes.
                    return $"Base model - {(BasicsEnabled ? "last uploaded " + LastMainUpload.Value.ToLocalTime().ToString("d MMM yyyy HH:mm") : "required for new file")}";
                }
            }

            #endregion

            #region SelectedBasePointIndex

            private int _selectedBasePointIndex;
            public int SelectedBasePointIndex
            {
                get
                {
                    return _selectedBasePointIndex;
                }
                set
                {
                    if (_selectedBasePointIndex == value)
                    {
                        return;
                    }

                    _selectedBasePointIndex = value;
                    OnPropertyChanged(nameof(SelectedBasePointIndex));
                }
            }

            #endregion

            #region Basics checkbox

            private bool _BasicsChecked = false;
            public bool BasicsChecked
            {
                get { return _BasicsChecked; }
                set
                {
                    if (value != _BasicsChecked)
                    {
                        _BasicsChecked = value;
                        OnPropertyChanged("BasicsChecked");
                    }
                }
            }

            private bool _BasicsEnabled = false;
            public bool BasicsEnabled
            {
                get { return _BasicsEnabled; }
                set
                {
                    if (value != _BasicsEnabled)
                    {
                        _BasicsEnabled = value;
                        OnPropertyChanged("BasicsEnabled");
                    }
                }
            }

            #endregion

            #region Drawings checkbox

            private bool _DrawingsChecked = false;
            public bool DrawingsChecked
            {
                get
                {
                    // Returns the stored flag ANDed with DrawingsEnabled, so a checked box reads
                    // false while drawings are disabled and checked again once they are enabled.
                    // The setter compares against the stored flag, not this result.
                    return _DrawingsChecked && DrawingsEnabled;
                }

                set
                {
                    if (value != _DrawingsChecked)
                    {
                        _DrawingsChecked = value;
                        OnPropertyChanged("DrawingsChecked");
                    }
                }
            }

            private bool _DeleteEnabled = false;
            public bool DeleteEnabled
            {
                get
                {
                    return _DeleteEnabled;
                }
                set
                {
                    if (value != _DeleteEnabled)
                    {
                        _DeleteEnabled = value;
                        OnPropertyChanged("DeleteEnabled");
                    }
                }
            }

            private bool _DrawingsEnabled = false;
            public bool DrawingsEnabled
            {
                get { return _DrawingsEnabled; }
                set
                {
                    if (value != _DrawingsEnabled)
                    {
                        _DrawingsEnabled = value;
                        OnPropertyChanged("DrawingsEnabled");
                    }
                }
            }

            private bool _GridChecked = false;
            private bool _GridEnabled = false;
            /// <summary>
            /// Time of the last base model upload reported by the service, or null when there is
            /// none; it is not reset when the service call fails.
            /// </summary>
            private DateTime? LastMainUpload;

            /// <summary>
            /// Runs on a thread-pool worker started by the page's Activate. A failing service call
            /// is logged and the method goes on with whatever LastMainUpload already holds. When a
            /// main upload exists, forceBasics is set if the service holds neither sheets nor
            /// views.
            /// </summary>
            internal override void Activate(object odispatcher)
            {
                this.DrawingsEnabled = this.Options.HasAnyDrawing;

                var forceBasics = false;
                var client = Options.GetService();
                try
                {
                    var drawingExportSettings = client.GetDrawingExportSettings(this.Options.BuildingID, this.Options.BuildingModelID);
                    this.LastMainUpload = drawingExportSettings.BuildingModel?.MainUpload?.UploadedDate;
                    if (this.LastMainUpload.HasValue)
                    {
                        forceBasics = drawingExportSettings.Sheets.Count == 0 && drawingExportSettings.Views.Count == 0;

                        // lastupdate ends as the later of the main upload and the newest sheet
                        // upload. Main at 10:00 and newest sheet at 11:00 give 11:00, so the test
                        // below passes and drawings are checked; a newest sheet at 09:00 leaves
                        // 10:00, and drawings are set unchecked.
                        var lastupdate = LastMainUpload.Value;
                        var lastSheetUpload = drawingExportSettings.Sheets.Count > 0 ? drawingExportSettings.Sheets.Max(x => x.UploadedDate) : (DateTime?)null;
                        if (lastSheetUpload > lastupdate)
                        {
                            lastupdate = lastSheetUpload.Value;
                        }

                        // With no sheets on the service, DrawingsChecked keeps its previous value.
                        if (lastSheetUpload != null)
                        {
                            this.DrawingsChecked = drawingExportSettings.Sheets.Count > 0 && lastSheetUpload.Value >= lastupdate;
                        }
                    }
                }
                catch (Exception e)
                {
                    PluginCore.Logging.Logger.Instance.Log("Error", e, false);
                }

                var fileId = this.Options.FileGUID;
                // Basics can be left unchecked only for the same file that was uploaded before,
                // and only once a base model upload exists.
                this.BasicsEnabled = this.Options.OldFileId == fileId && (this.LastMainUpload).HasValue;

                // Forces basics on for a new file or when the service holds no sheets or views;
                // otherwise the earlier choice stays, since this OR never clears it.
                this.BasicsChecked |= !this.BasicsEnabled || forceBasics;

                List<BasePointObject> newBasePointObjects = new List<BasePointObject>();

                // Only BasePoint instances from ModelHelper.GetBasePoints are listed; the Name
                // getter adds the coordinate system to each name.
                foreach (BasePoint basePoint in ModelHelper.GetBasePoints().OfType<BasePoint>())
                {
                    BasePointObject bpObject = new BasePointObject(basePoint) { Name = basePoint.Name };
                    newBasePointObjects.Add(bpObject);
                }

                this.SelectedBasePointIndex = 0;
                BasePointObjects = new ObservableItemCollection<BasePointObject>(newBasePointObjects);

                // Picks the first point that matches Options.BasePointGuid or is the model's
                // current base point, whichever comes first in the list; if none does, the last
                // point is chosen. With points A, B (current) and C, and a stored guid of C, B
                // wins. An empty list leaves index 0 with no items, which Back and Commit treat as
                // no base point.
                for (int i = 0; i < newBasePointObjects.Count; i++)
                {
                    if (Options.BasePointGuid == newBasePointObjects[i]?.Guid)
                    {
                        this.SelectedBasePointIndex = i;
                        break;
                    }
                    else if (newBasePointObjects[i].BasePoint.IsCurrentBasePoint)
                    {
                        this.SelectedBasePointIndex = i;
                        break;
                    }
                    else
                    {
                        this.SelectedBasePointIndex = newBasePointObjects.Count - 1;
                    }
                }

                // BasicsText has no backing field, so its change is announced here, after
                // BasicsEnabled and LastMainUpload are final.
                this.OnPropertyChanged(nameof(this.BasicsText));
            }

            public bool NextEnabled
            {
                get
                {
                    return this.DrawingsChecked || this.BasicsChecked;
                }
            }

            #endregion

            List<Grid> _gridElements;
            public List<Grid> GridElements
            {
                get
                {
                    return _gridElements;
                }
                set
                {
                    if (_gridElements == value)
                    {
                        return;
                    }

                    _gridElements = value;
                    this.OnPropertyChanged(nameof(GridElements));
                }
            }

            /// <summary>
            /// Reads every grid in the model and keeps the first of each group with identical
            /// CoordinateX, CoordinateY and CoordinateZ strings. The anonymous key compares by
            /// value, so grids at the same coordinates collapse to one. Grouping runs only when the
            /// result is enumerated.
            /// </summary>
            private IEnumerable<Grid> getInternalGrids(PublishingOptions options)
            {
                return options.Model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.GRID).ToList<Grid>().GroupBy((g) => (new { CoordinateX = g.CoordinateX, CoordinateY = g.CoordinateY, CoordinateZ = g.CoordinateZ })).Select(g => g.First());
            }

            private static string kwarg = "aOutFile";

            private static string valuePattern = @"([\d\w *.,-:\s]+)";

            /// <summary>
            /// The patterns have no anchors: IsMatch succeeds when the keyword followed by
            /// whitespace appears anywhere in the line.
            /// </summary>
            static Regex coordinatePattern = new Regex(@"(xcoord|ycoord|zcoord)\s.*");
            static Regex labelPattern = new Regex(@"(xtext|ytext|ztext)\s.*");
            static Regex gridNamePattern = new Regex($"({kwarg})\\s.*");
            static Regex pattern = new Regex(valuePattern, RegexOptions.IgnoreCase);

            /// <summary>
            /// Reads every file with a .grd extension, in any letter case, under the model's
            /// attributes folder and its subfolders, and builds one GridInfo per file from its
            /// keyword lines. Any exception, such as a missing folder or an unreadable file, prints
            /// the message and returns null instead of a partial set. GridInfo uses reference
            /// equality, so each file adds its own entry.
            /// </summary>
            private HashSet<GridInfo> getExternalGrids(PublishingOptions options)
            {
                string attributesFolder = Path.Combine(options.Model.GetInfo().ModelPath, "attributes");
                string extension = ".grd";

                try
                {
                    List<string> files = Directory.EnumerateFiles(attributesFolder, "*.*", SearchOption.AllDirectories).Where(s => extension == Path.GetExtension(s).ToLowerInvariant()).ToList();
                    
                    if (files.Count < 0)
                    {
                        return null;
                    }

                    var gridInfo = new HashSet<GridInfo>();
                    foreach (var file in files)
                    {
                        var lines = File.ReadAllLines(file);
                        var grid = new GridInfo();

                        // Each line is split at its first space into keyword and value, and the
                        // value's first pattern match is kept; for "xcoord 0 6000" the value is "0
                        // 6000" and CoordinateX becomes "0 6000".
                        foreach (var attributeLine in lines)
                        {
                            string val;
                            var kw = SplitString(attributeLine, out val);
                            var v = GetRegexMatchValue(val);

                            if (coordinatePattern.IsMatch(attributeLine))
                            {
                                // The axis comes from the line's first character, so a coordinate
                                // keyword preceded by other text matches the pattern but falls to
                                // default and is ignored.
                                switch (attributeLine[0])
                                {
                                    case 'x':
                                        grid.CoordinateX = v;
                                        break;
                                    case 'y':
                                        grid.CoordinateY = v;
                                        break;
                                    case 'z':
                                        grid.CoordinateZ = v;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else if (gridNamePattern.IsMatch(attributeLine))
                            {
                                // A later name line in the same file overwrites an earlier one.
                                grid.Name = GetRegexMatchValue(val);
                            }
                        }
                        gridInfo.Add(grid);
                    }
                    return gridInfo;
                }
                catch (Exception e)
                {
                    ModelHelper.DebugPrint(e.Message);
                    return null;
                }
            }

            /// <summary>
            /// Returns the whole first match, or null when nothing matches, which includes an empty
            /// value.
            /// </summary>
            private static string GetRegexMatchValue(string val)
            {
                var m = pattern.Match(val);
                return !m.Success ? null : m.Groups[0].Value;
            }

            /// <summary>
            /// The keyword is the text before the first space and val is everything after it; a
            /// line with no space returns itself with val empty, so "xcoord" gives keyword "xcoord"
            /// and val "".
            /// </summary>
            private static string SplitString(string line, out string val)
            {
                int idx = line.IndexOf(" ", StringComparison.Ordinal);
                if (idx < 0)
                {
                    val = "";
                    return line;
                }
                var kw = line.Substring(0, idx);
                val = line.Substring(++idx);
                return kw;
            }

            #region SelectedGridIndex

            private int _selectedGridIndex;
            public int SelectedGridIndex
            {
                get
                {
                    return _selectedGridIndex;
                }
                set
                {
                    if (_selectedGridIndex == value)
                    {
                        return;
                    }

                    _selectedGridIndex = value;
                    OnPropertyChanged("SelectedGridIndex");
                }
            }

            #endregion
        }

        public class BasePointObject : Models.SelectionObject
        {
            public BasePointObject(BasePoint teklaBasePoint)
            {
                _basePoint = teklaBasePoint;
            }

            public string Guid
            {
                get { return _basePoint?.Guid.ToString(); }
            }

            public BasePoint BasePoint
            {
                get
                {
                    return _basePoint;
                }
            }

            /// <summary>
            /// Matches on Guid, the decorated Name and BasePoint.Id; both objects must wrap a base
            /// point, because BasePoint.Id is read on each.
            /// </summary>
            public bool Equals(BasePointObject pointObject)
            {
                if (pointObject == null) { return false; }

                if (Guid == pointObject.Guid && Name == pointObject.Name && BasePoint.Id == pointObject.BasePoint.Id)
                {
                    return true;
                }

                return false;
            }

            private BasePoint _basePoint;
            private string _name;
            public override string Name
            {
                get
                {
                    // Appends the coordinate system in angle brackets when it is set, so name
                    // "Main" with system "Local" shows "Main <Local>"; the setter compares and
                    // stores only the plain name.
                    if (this.BasePoint != null && !string.IsNullOrEmpty(this.BasePoint.CoordinateSystem))
                    {
                        return _name + " <" + this.BasePoint.CoordinateSystem + ">";

                    }

                    return _name;
                }

                set
                {
                    if (_name == value) return;

                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public class GridInfo
        {
            public string Name { get; set; }

            public string CoordinateX;
            public string CoordinateY;
            public string CoordinateZ;
        }

        /// <summary>
        /// The view model becomes the DataContext before InitializeComponent runs, and its change
        /// events are watched for the readiness signal.
        /// </summary>
        public Agenda()
        {
            Context = new ViewModel();
            Context.PropertyChanged += Context_PropertyChanged;
            InitializeComponent();
        }

        public PublishingOptions Options
        {
            get { return Context.Options; }

            set { Context.Options = value; }
        }

        public void Update()
        {
        }

        public string Title
        {
            get { return "Agenda"; }
        }

        public bool NextEnabled
        {
            get { return Context.NextEnabled; }
        }

        private void Context_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the two check flags affect NextEnabled, so only their changes raise
            // ReadyChanged, with the view model as sender.
            if (e.PropertyName == "BasicsChecked" || e.PropertyName == "DrawingsChecked")
            {
                ReadyChanged?.Invoke(sender, e);
            }
        }

        public bool SkipPage
        {
            get { return false; }
        }
        public event EventHandler ReadyChanged;

        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Saves the selected point's guid, or null when the index is outside the list, and sets
        /// OverWritten_Basepoint so that a later UnpackSelectionInfo keeps this choice.
        /// </summary>
        public void Back()
        {
            var index = Context.SelectedBasePointIndex;
            Options.BasePointGuid = index >= 0 && index < (Context.BasePointObjects?.Count ?? 0) ? Context.BasePointObjects[index]?.Guid : null;
            Options.OverWritten_Basepoint = true;            
        }

        public event VoidEventHandler CommitComplete;
        
        /// <summary>
        /// Does nothing unless a CommitComplete handler is attached. The export flags and BasePoint
        /// are written to Options before any question, so answering No keeps them but does not
        /// raise CommitComplete. BasePointGuid is not updated here, so the comparison is against
        /// the guid from the stored selection or from Back.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                Options.ExportMainDBE = Context.BasicsChecked;
                Options.ExportSheets = Context.DrawingsChecked;
              
                Options.OverWritten_Basepoint = true;
                var basepoint = Context.SelectedBasePointIndex >= 0 && Context.SelectedBasePointIndex < (Context.BasePointObjects?.Count ?? 0) ? Context.BasePointObjects[Context.SelectedBasePointIndex] : null;
                Context.Options.BasePoint = basepoint?.BasePoint;

                // Asks only when a point is selected, an earlier guid exists and the two differ;
                // the old point's name is shown when it is still in the model.
                if (basepoint != null && !string.IsNullOrEmpty(Options.BasePointGuid) && basepoint.Guid != Options.BasePointGuid)
                {

                    var basepointFromOldGuid = ModelHelper.GetBasePoints().OfType<BasePoint>().FirstOrDefault(b => b.Guid.ToString() == Options.BasePointGuid);
                    if (MessageBox.Show("The previous content was uploaded by another " + (basepointFromOldGuid != null ? $"basepoint: ({basepointFromOldGuid.Name})" : "basepoint"), "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        return;
                    }
                }
              
                CommitComplete();
            }
        }

        /// <summary>
        /// Returns at once; ViewModel.Activate runs on a pool thread with the Dispatcher passed as
        /// its state argument, so the service call and model reads happen off the UI thread.
        /// </summary>
        public void Activate()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(Context.Activate), Dispatcher);
        }
    }
}
