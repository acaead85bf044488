/*
 * Shows the outcome of an export step by step, then polls the server until the uploaded building's
 * processing settles. SetStatus stores the ExportResult and turns each step it reached into an
 * IconLabelContent row, replacing Statuses. A five-second DispatcherTimer ticks on the UI thread
 * and does nothing until a result exists. After a successful export each tick calls
 * GetBuildingStatus until the building leaves the import and convert states or the call throws;
 * then the preview and exit are enabled. A failed export only enables exit, and the second button
 * opens the redirection address with the building and site rights IDs.
 */
using PluginCore.Common;
using PluginCore.Interoperability;
using PluginCore.RPC;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Tekla2019.Upload.Wizard.Models;

namespace Tekla2019.Upload.Wizard.Views
{
    /// <summary>
    /// Bound state of the result window. Each setter skips equal values and otherwise raises
    /// PropertyChanged with the property name.
    /// </summary>
    public class ViewModel : ViewModelBase
    {
        private ImageSource _CalbedexLogo;
        public ImageSource CalbedexLogo
        {
            get { return _CalbedexLogo; }
            set
            {
                if (_CalbedexLogo == value)
                {
                    return;
                }
                _CalbedexLogo = value;
                OnPropertyChanged("CalbedexLogo");
            }
        }

        private bool _Success;
        public bool Success
        {
            get { return _Success; }
            set
            {
                if (_Success == value)
                {
                    return;
                }
                _Success = value;
                OnPropertyChanged("Success");
            }
        }

        private bool _Processing;
        public bool Processing
        {
            get { return _Processing; }
            set
            {
                if (_Processing == value)
                {
                    return;
                }
                _Processing = value;
                OnPropertyChanged("Processing");
            }
        }

        /// <summary>
        /// PreviewReady set to true stops further status polling in Timer_Tick, and EnableExit is
        /// switched on at the same points.
        /// </summary>
        private bool _PreviewReady; public bool PreviewReady { get { return _PreviewReady; } set { if (_PreviewReady == value) { return; } _PreviewReady = value; OnPropertyChanged("PreviewReady"); } }
        private bool _EnableExit; public bool EnableExit { get { return _EnableExit; } set { if (_EnableExit == value) { return; } _EnableExit = value; OnPropertyChanged("EnableExit"); } }
        private string _ProcessingText; public string ProcessingText { get { return _ProcessingText; } set { if (_ProcessingText == value) { return; } _ProcessingText = value; OnPropertyChanged("ProcessingText"); } }
        private string _NotReadyText; public string NotReadyText { get { return _NotReadyText; } set { if (_NotReadyText == value) { return; } _NotReadyText = value; OnPropertyChanged("NotReadyText"); } }
        /// <summary>
        /// The collection is replaced as a whole on each SetStatus rather than edited in place.
        /// </summary>
        private ObservableCollection<IconLabelContent> _Statuses; public ObservableCollection<IconLabelContent> Statuses { get { return _Statuses; } set { if (_Statuses == value) { return; } _Statuses = value; OnPropertyChanged("Statuses"); } }
        /// <summary>
        /// Nothing to load, because all of this model's state is pushed in by the window.
        /// </summary>
        internal override void Activate(object dispatcher) { }
    }

    /// <summary>
    /// One row in the step list: an icon, a step label, and detail text that is shown only when
    /// ShowDetail is true.
    /// </summary>
    public class IconLabelContent : ObservableObject
    {
        private ImageSource _IconPath; public ImageSource IconPath { get { return _IconPath; } set { if (_IconPath == value) { return; } _IconPath = value; OnPropertyChanged("IconPath"); } }
        private string _Status; public string Status { get { return _Status; } set { if (_Status == value) { return; } _Status = value; OnPropertyChanged("Status"); } }
        private bool _ShowDetail; public bool ShowDetail { get { return _ShowDetail; } set { if (_ShowDetail == value) { return; } _ShowDetail = value; OnPropertyChanged("ShowDetail"); } }
        private string _Detail; public string Detail { get { return _Detail; } set { if (_Detail == value) { return; } _Detail = value; OnPropertyChanged("Detail"); } }
    }

    public partial class ResultWindow : Window
    {
        private DispatcherTimer Timer = new DispatcherTimer();
        private readonly string _auth;
        private readonly int _buildingid;
        private readonly Endpoints _endPoints;
        private readonly PublishingOptions _options;
        /// <summary>
        /// Stays null until SetStatus runs, so the timer's ticks do nothing before then.
        /// </summary>
        private ExportResult exportResult;
        /// <summary>
        /// Remains 0 until a status call succeeds; it is sent in the redirection query.
        /// </summary>
        private int _siteRightId;

        public ResultWindow(string auth, int buildingid, Endpoints endPoints, PublishingOptions options)
        {
            _auth = auth;
            _buildingid = buildingid;
            _endPoints = endPoints;
            _options = options;
            InitializeComponent();

            Context = new ViewModel();
            Context.CalbedexLogo = Common.GetEmbeddedImage("CalbedexQA_32x32.png");
            // Sample rows so the designer shows populated status lines.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                List<IconLabelContent> list = new List<IconLabelContent>();
                list.Add(new IconLabelContent() { 
                    IconPath = Common.GetEmbeddedImage("Icons.success.png"),
                    Status = "sample status",
                });
                list.Add(new IconLabelContent() { 
                    IconPath = Common.GetEmbeddedImage("Icons.success.png"),
                    Status = "sample status",
                    ShowDetail = true,
                });
                list.Add(new IconLabelContent() { 
                    IconPath = Common.GetEmbeddedImage("Icons.fail.gif"),
                    Status = "sample status" + "\n- Export exceeds account restriction by 250030 m²",
                });
                list.Add(new IconLabelContent() { 
                    IconPath = Common.GetEmbeddedImage("Icons.fail.gif"),
                    Status = "sample status" + "\n- Export exceeds account model complexity by 5%",
                });
                list.Add(new IconLabelContent() { 
                    IconPath = Common.GetEmbeddedImage("Icons.fail.gif"),
                    Status = "sample status" + "\n- Floor plan too sparse" +
                                                "\n- Floor 1" +
                                                "\n- Basement 002",
                });
                List = list;
            }
            Context.Success = false;

            // Stopping the timer on Closed prevents ticks and server calls after the window is
            // gone.
            Timer.Interval = new TimeSpan(0, 0, 5);
            Timer.Tick += Timer_Tick;
            Timer.Start();
            Closed += (sender, e) => Timer.Stop();
            // Initial state: busy, with no preview and exit disabled until polling or failure
            // handling enables it.
            Context.PreviewReady = false;
            Context.Processing = true;
            Context.EnableExit = false;
            Context.ProcessingText = "";
        }

        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        public List<IconLabelContent> List
        {
            set
            {
                // Write-only. It wraps the list in a new ObservableCollection, and setting
                // Statuses refreshes the binding.
                Context.Statuses = new ObservableCollection<IconLabelContent>(value);
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (exportResult != null)
            {
                // Success is recomputed and Processing reset on every tick once a result exists.
                Context.Success = exportResult.Status == ExportStatus.SUCCESS;
                Context.Processing = false;
                // PreviewReady ending as true is what stops the polling, so later ticks only
                // reassign Success and Processing.
                if (exportResult.Status == ExportStatus.SUCCESS && !Context.PreviewReady)
                {
                    // The busy state is shown again for the span of the status request.
                    Context.Processing = true;
                    try
                    {
                        // A new client is created on each poll, using the stored auth token and
                        // the CAD endpoint.
                        CADClient cad = new TeklaClient(_auth, _options.CadEndpoint);
                        BuildingStatus status = cad.GetBuildingStatus(_buildingid);
                        _siteRightId = status.SiteRightsID;
                        switch (status.Status)
                        {
                            case BuildingStatusEnum.ImportingBIM:
                                Context.ProcessingText = "Processing models";
                                break;
                            case BuildingStatusEnum.Converting:
                                Context.ProcessingText = "Processing preview";
                                break;
                            case BuildingStatusEnum.Finished:
                                Context.ProcessingText = "Processing full";
                                break;
                            case BuildingStatusEnum.Failed:
                                Context.ProcessingText = "Failed: " + status.StatusDetail;
                                break;
                            default:
                                Context.ProcessingText = "";
                                break;
                        }
                        // ImportingBIM and Converting leave Processing true and PreviewReady
                        // false, so the next tick polls again. Any other status ends polling; for
                        // example Finished sets Processing false and PreviewReady and EnableExit
                        // true.
                        if (status.Status == BuildingStatusEnum.ImportingBIM
                            || status.Status == BuildingStatusEnum.Converting)
                        {

                        }
                        else
                        {
                            Context.Processing = false;
                            Context.PreviewReady = true;
                            Context.EnableExit = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Any error from the status call ends polling just like a final status,
                        // and ProcessingText keeps its last value.
                        Context.Processing = false;
                        Context.PreviewReady = true;
                        Context.EnableExit = true;
                    }
                }
                else if (exportResult.Status == ExportStatus.FAILED)
                {
                    // Only a failed export enables exit here. Other non-success statuses leave it
                    // as it was.
                    Context.EnableExit = true;
                }
            }
        }


        /// <summary>
        /// Builds one row per entry in exportResult.Steps, in order, and replaces Statuses. The
        /// timer reads the stored result on its next tick, so Steps must not be null.
        /// </summary>
        internal void SetStatus(ExportResult exportResult)
        {
            this.exportResult = exportResult;
            List<IconLabelContent> list = new List<IconLabelContent>();
            foreach (ExportSteps currentStep in exportResult.Steps)
            {
                list.Add(getIconLabel(currentStep, exportResult));
            }
            List = list;

        }

        /// <summary>
        /// The icon and ShowDetail both depend on getDetailText, so a row's icon, badge and detail
        /// stay consistent.
        /// </summary>
        private IconLabelContent getIconLabel(ExportSteps currentStep, ExportResult exportResult)
        {
            IconLabelContent ret = new IconLabelContent();
            ret.IconPath = getIcon(currentStep, exportResult);
            ret.Status = getStatusText(currentStep, exportResult);
            ret.ShowDetail = getShowDetail(currentStep, exportResult);
            ret.Detail = getDetailText(currentStep, exportResult);
            return ret;
        }

        /// <summary>
        /// Every step gets the export message after a successful export; otherwise only the last
        /// step reached gets it. Example: FAILED with Steps [PROPERTIES, EXPORT3D] gives EXPORT3D
        /// the Message and PROPERTIES "".
        /// </summary>
        private static string getDetailText(ExportSteps currentStep, ExportResult exportResult)
        { 
            if (exportResult.Status == ExportStatus.SUCCESS || ( exportResult.Steps != null && exportResult.Steps.LastOrDefault() == currentStep) )
            {
                return exportResult.Message;
            }
            // Each case returns an empty string, so outside the case above no step has detail
            // text.
            switch (currentStep)
            {
                case ExportSteps.PROPERTIES:
                    return "";
                case ExportSteps.EXPORTSHEETS:
                    return "";
                case ExportSteps.EXPORT3D:
                    return "";
                case ExportSteps.VALIDATION_COMPLEXITY:
                    return "";
                case ExportSteps.UPLOADING:
                    return "";
                case ExportSteps.PACKAGING:
                    return "";
                case ExportSteps.BOXUPLOADING:
                case ExportSteps.APPLYING_LEVELS:
                default:
                    return "";
            }
        }

        private string getStatusText(ExportSteps currentStep, ExportResult exportResult)
        {
            // Maps each step to its display label. An unlisted value falls through to a label that
            // includes the enum name.
            switch (currentStep)
            {
                case ExportSteps.PROPERTIES:
                    return "Element Properties";
                case ExportSteps.EXPORTSHEETS:
                    return "Sheets";
                case ExportSteps.EXPORT3D:
                    return "3D";
                case ExportSteps.VALIDATION_COMPLEXITY:
                    return "3D Complexity Check";
                case ExportSteps.UPLOADING:
                    return "Upload To Cloud";
                case ExportSteps.BOXUPLOADING:
                    return "Uploading To Box";
                case ExportSteps.PACKAGING:
                    return "Packing Resources";
                case ExportSteps.VALIDATING:
                    return "Validating data";
                case ExportSteps.COMPLETE:
                    return "Finished";
                case ExportSteps.APPLYING_LEVELS:
                    return "Applying Levels";
                default:
                    return "Undefined Behaviour " + currentStep.ToString();
            }

        }

        private static ImageSource getIcon(ExportSteps currentStep, ExportResult exportResult)
        {
            // A step counts as succeeded when the whole export succeeded, or when it was reached
            // and is not the last step.
            bool detailFound = getDetailText(currentStep, exportResult) != "";
            bool success = exportResult.Status == ExportStatus.SUCCESS || (
                        exportResult.Steps.Contains(currentStep) && exportResult.Steps.LastOrDefault() != currentStep);
            if (!detailFound && success)
            {
                // Example: FAILED with Steps [A, B] and Message "x". A has no detail and is not
                // last, so it gets the success icon; B is last, so it gets the fail icon.
                return Common.GetEmbeddedImage("Icons.success.png");
            }
            else if (exportResult.Steps != null && exportResult.Steps.LastOrDefault() == currentStep)
            {
                // After a successful export with a non-empty Message, every step has detail, so
                // the last step reaches this fail icon and earlier steps get the warning icon.
                return Common.GetEmbeddedImage("Icons.fail.gif");
            }
            else if (detailFound)
            {
                return Common.GetEmbeddedImage("Icons.warning.png");
            }
            
            
            return Common.GetEmbeddedImage("Icons.blank.gif");
        }

        private static bool getShowDetail(ExportSteps currentStep, ExportResult exportResult)
        {
            // The detail line is shown only when getDetailText returns non-empty text.
            return getDetailText(currentStep, exportResult) != "";
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            if (hyperlink is null)
            {
                return;
            }
            // The clicked link's Tag holds the text for a modal details window with the mail-to
            // option shown.
            ResultDetails detailsWindow = new ResultDetails();
            detailsWindow.Text = hyperlink.Tag as string;
            detailsWindow.MailToVisible = true;

            ModalWindowHelper.Instance.ShowDialogCentered(detailsWindow);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // The query is built by string concatenation, so siterights is 0 if no status call has
            // succeeded yet.
            System.Diagnostics.Process.Start(_endPoints.Redirection + "?building=" + _buildingid.ToString() + "&siterights=" + _siteRightId.ToString());
        }
    }
}
