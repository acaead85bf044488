using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

using PluginCore.RPC;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla2019.Upload.Wizard.Models;
using Logger = PluginCore.Logging.Logger;
using Grid = Tekla.Structures.Model.Grid;
using TeklaShared.Common;

namespace Tekla2019.Upload.Wizard.Views
{
    public partial class Agenda : UserControl, IPage, IPublishingOption
    {
        public Agenda()
        {
            Context = new ViewModel();
            Context.PropertyChanged += Context_PropertyChanged;
            InitializeComponent();
        }

        public PublishingOptions Options { get => Context.Options; set => Context.Options = value; }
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
        public bool SkipPage => false;

        public ViewModel Context { get { return (ViewModel)DataContext; } set { DataContext = value; } }
        public event VoidEventHandler CommitComplete;
        public event EventHandler ReadyChanged;
      
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BasicsChecked" || e.PropertyName == "DrawingsChecked")
                ReadyChanged?.Invoke(sender, e);
        }



        #region Required Interfaces
        public void Back()
        {
            Options.BasePointGuid = Context.BasePointObjects?[Context.SelectedBasePointIndex]?.Guid;
            Options.OverWritten_Basepoint = true;
        }
        public void Commit()
        {
            //User choice saved
            if (CommitComplete != null)
            {
                Options.ExportMainDBE = Context.BasicsChecked;
                Options.ExportSheets = Context.DrawingsChecked;
                Options.OverWritten_Basepoint = true;

                //basepoint was selected
                var selectedBasePoint = Context.SelectedBasePointIndex >= 0 ? Context.BasePointObjects?[Context.SelectedBasePointIndex] : null;
                Context.Options.BasePoint = selectedBasePoint?.BasePoint;
                // User has selected another base point - Ask if he really wants to continue
                if (selectedBasePoint != null && !string.IsNullOrEmpty(Options.BasePointGuid) && selectedBasePoint.Guid != Options.BasePointGuid)
                {
                    var bp = ModelHelper.GetBasePoints().OfType<BasePoint>().FirstOrDefault(b => b.Guid.ToString() == Options.BasePointGuid);
                    var res = MessageBox.Show("The previous content was uploaded by another "+(((object)bp != null) ? "basepoint: ("+bp.Name+")" : "basepoint"), "Warning", MessageBoxButton.YesNo);
                    if (res == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                CommitComplete();
            }
        }
        public void Activate()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }
        #endregion

        #region View Model
        public class ViewModel : ViewModelBase, IPublishingOption
        {
            public Visibility GridsVisible => DrawingsChecked ? Visibility.Visible : Visibility.Collapsed;

            //OBS: Always use Context  (ViewModel) as ViewModel in XAML and not the public viewmodel 
            public PublishingOptions Options { get; set; }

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

                bool equals = true;

                for (int i = 0; i < oldPoints.Count; i++)
                {
                    equals = equals && oldPoints[i].Equals(newPoints[i]);
                }

                return equals;
            }

            private ObservableItemCollection<BasePointObject> _basePointObjects;

            public ObservableItemCollection<BasePointObject> BasePointObjects
            {
                get { return _basePointObjects; }
                set
                {
                    if (compareBasePoints(_basePointObjects, value))
                    {
                        return;
                    }
                    _basePointObjects = value;
                    OnPropertyChanged("BasePointObjects");
                }
            }

            #region Basepoints
            DateTime? LastMainUpload;
            public string BasicsText
            {
                get
                {
                    return "Base model - " +
                           (BasicsEnabled ?
                               $"last uploaded {LastMainUpload.Value.ToLocalTime().ToString("d MMM yyyy HH:mm")}" :
                               "required for new file");

                }
            }
            private bool _BasicsChecked, _BasicsEnabled, _DrawingsChecked, _DeleteEnabled, _DrawingsEnabled, _GridChecked, _GridEnabled;
            private List<Grid> _gridElements;
            private int _selectedBasePointIndex;

            public int SelectedBasePointIndex
            {
                get { return _selectedBasePointIndex; }
                set
                {
                    if (_selectedBasePointIndex == value)
                        return;
                    _selectedBasePointIndex = value;
                    
                    OnPropertyChanged("SelectedBasePointIndex");

                }
            }
            public bool BasicsChecked
            {
                get { return _BasicsChecked; }
                set
                {
                    if (value == _BasicsChecked)
                        return;
                    _BasicsChecked = value;
                    OnPropertyChanged("BasicsChecked");
                }
            }
            public bool BasicsEnabled
            {
                get { return _BasicsEnabled; }
                set
                {
                    if (value == _BasicsEnabled)
                        return;
                    _BasicsEnabled = value;
                    OnPropertyChanged("BasicsEnabled");
                }
            }
            #endregion
            #region Drawings
            public bool DrawingsChecked
            {
                get { return _DrawingsChecked && DrawingsEnabled; }
                set
                {
                    if (value == _DrawingsChecked)
                        return;
                    _DrawingsChecked = value;
                    OnPropertyChanged("DrawingsChecked");
                }
            }
            public bool DeleteEnabled
            {
                get { return _DeleteEnabled; }
                set
                {
                    if (value == _DeleteEnabled) return;
                    _DeleteEnabled = value;
                    OnPropertyChanged("DeleteEnabled");
                }
            }
            public bool DrawingsEnabled
            {
                get { return _DrawingsEnabled; }
                set
                {
                    if (value == _DrawingsEnabled) return;
                    _DrawingsEnabled = value;
                    OnPropertyChanged("DrawingsEnabled");
                }
            }

            #endregion

            public bool NextEnabled => DrawingsChecked || BasicsChecked;

            #region Grids
            public List<Grid> GridElements
            {
                get { return _gridElements; }
                set
                {
                    if(_gridElements == value) return;
                    _gridElements = value;
                    OnPropertyChanged("GridElements");
                }
            }

            public int SelectedGridIndex
            {
                get { return _selectedGridIndex; }
                set
                {
                    if (_selectedGridIndex == value)
                        return;
                    _selectedGridIndex = value;

                    OnPropertyChanged("SelectedGridIndex");
                }
            }

            #endregion

            #region Load data
            int _selectedGridIndex;

            internal override void Activate(object odispatcher)
            {


                DrawingsEnabled = Options.HasAnyDrawing;
                bool mainUpload = false;

                //Comparing data directly to the site model
                var service = Options.GetService();
                try
                {
                    var fragments = service.GetDrawingExportSettings(Options.BuildingID, Options.BuildingModelID);
                    LastMainUpload = fragments.BuildingModel?.MainUpload?.UploadedDate;
                    if (LastMainUpload != null)
                    {
                        mainUpload = fragments.Sheets.Count == 0 && fragments.Views.Count == 0;

                        DateTime? maxDate = fragments.Sheets.Count <= 0
                                                ? (DateTime?) null
                                                : fragments.Sheets.Max(x => x.UploadedDate);
                        var maxDateCheck = new[] {LastMainUpload.Value, maxDate}.Max();

                        if (maxDate != null) 
                            DrawingsChecked = fragments.Sheets.Count > 0 && maxDate >= maxDateCheck;
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Log("Error", e);
                }
                var guid = Options.FileGUID;

                //for new tekla models, always checked - no pervious fragment exist
                BasicsEnabled = Options.OldFileId == guid && LastMainUpload != null;
                BasicsChecked |= !BasicsEnabled || mainUpload;

                //Collect the basepoints from model
                var basePoints = new List<BasePointObject>();
                var basePointObjects = ModelHelper.GetBasePoints().OfType<BasePoint>();
                foreach (var bp in basePointObjects)
                {
                    BasePointObject bObject = new BasePointObject(bp);
                    bObject.Name = bp.Name;

                    basePoints.Add(bObject);
                }

                SelectedBasePointIndex = 0;
                BasePointObjects = new ObservableItemCollection<BasePointObject>(basePoints);
             
                for (int i = 0; i < basePoints.Count; i++ )
                {
                    if (Options.BasePointGuid == basePoints[i]?.Guid)
                    {
                        SelectedBasePointIndex = i;
                        break;
                    }
                    if (basePoints[i].BasePoint.IsCurrentBasePoint)
                    {
                        SelectedBasePointIndex = i;
                        break;
                    }
                    SelectedBasePointIndex = basePoints.Count - 1;
                }

                OnPropertyChanged("BasicsText");

    
            }

            private IEnumerable<Grid> getInternalGrids(PublishingOptions options)
            {
                //get from tekla model grids
                return options.Model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.GRID).ToList<Grid>()
                    .GroupBy(
                        g =>
                        new
                        {
                            g.CoordinateX,
                            g.CoordinateY,
                            g.CoordinateZ
                        })
                    .Select(g => g.First());
            }
            private HashSet<GridInfo> getExternalGrids(PublishingOptions options)
            {
                string fileName = options.Model.GetInfo().ModelPath;
                string path = Path.Combine(fileName, "attributes");
                const string extension = ".grd";

                List<string> files;

                try
                {
                    files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Where(s =>
                        extension.Contains(
                            Path.GetExtension(s)?
                                .TrimStart('.')
                                .ToLowerInvariant())).ToList();
                    //Ensure grid file(s) are found.
                    if (files.Count < 0) return null;


                    var externalGridInfo = new HashSet<GridInfo>();

                    foreach (var fileItem in files)
                    {
                        var linesInFile = File.ReadAllLines(fileItem);
                        GridInfo currentGrid = new GridInfo();

                        foreach (string line in linesInFile)
                        {

                            string val;
                            var name = SplitString(line, out val);
                            var cleanVal = GetRegexMatchValue(val);

                            if (coordinatePattern.IsMatch(line))
                            {
                                switch (line[0])
                                {
                                    case 'x':
                                        currentGrid.CoordinateX = cleanVal;
                                        break;
                                    case 'y':
                                        currentGrid.CoordinateY = cleanVal;
                                        break;
                                    case 'z':
                                        currentGrid.CoordinateZ = cleanVal;
                                        break;
                                }
                            }

                            else if (gridNamePattern.IsMatch(line))
                                currentGrid.Name = GetRegexMatchValue(val);
                        }

                        externalGridInfo.Add(currentGrid);
                    }

                    return externalGridInfo;

                }
                catch (Exception e)
                {
                    ModelHelper.DebugPrint(e.Message);
                    return null;
                }
                
            }
            private static string kwarg = "aOutFile";
            private static string valuePattern = "([\\d\\w *.,-:\\s]+)";
            private static Regex pattern = new Regex(valuePattern, RegexOptions.IgnoreCase);


            private static Regex coordinatePattern = new Regex("(xcoord|ycoord|zcoord)\\s.*");
            private static Regex labelPattern = new Regex("(xtext|ytext|ztext)\\s.*");
            private static Regex gridNamePattern = new Regex("("+kwarg+")\\s.*");

            private static string GetRegexMatchValue(string val)
            {
                var match = pattern.Match(val);
                return match.Success ? match.Groups[0].Value : null;
            }
            private static string SplitString(string line, out string val)
            {
                int idxSplit = line.IndexOf(" ", StringComparison.Ordinal);
                var name = line.Substring(0, idxSplit);
                val = line.Substring(idxSplit+1);

                return name;
            }
            #endregion
        }
        public class BasePointObject : SelectionObject
        {
            private BasePoint _basePoint;
            public string Guid => _basePoint?.Guid.ToString();
            private string _name;

            public BasePointObject(BasePoint teklaBasePoint)
            {
                _basePoint = teklaBasePoint;
            }

            public BasePoint BasePoint => _basePoint;
            public bool Equals(BasePointObject pointObject)
            {
                if (pointObject == null)
                {
                    return false;
                }

                if (Guid == pointObject.Guid && Name == pointObject.Name && BasePoint.Id == pointObject.BasePoint.Id)
                {
                    return true;
                }

                return false;
            }

            public override string Name { get { return !String.IsNullOrEmpty(BasePoint?.CoordinateSystem) ? _name + " <" + BasePoint.CoordinateSystem + ">" : _name; }
            set
                {
                    if (_name == value) return;
                _name = value; 
            OnPropertyChanged("Name");
                }
            }
        }

        public class GridInfo {
            public string CoordinateX, CoordinateY, CoordinateZ;
            public string Name { get; set; }
        }


        #endregion



    }
}
