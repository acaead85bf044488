using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using PluginCore.RPC;
using TeklaShared.Common;
using Tekla2019.Settings;
using Tekla2019.Upload.Wizard.Models;
using static PluginCore.RPC.BoxService;
using static Tekla2019.Models.PublishingInformation;

namespace Tekla2019.Upload.Wizard.Views
{
    public partial class ConfirmStart : UserControl, IPage, IPublishingOption
    {
        public class ViewModel : ViewModelBase, IPublishingOption
		{
            private TextBlock _addTb;
            private TextBlock _updateTb;
            private TextBlock _deleteTb;

            public bool UpdateVisible => UpdateTb != null && UpdateTb?.Inlines.Count > 0;
            public bool DeleteVisible => DeleteTb?.Inlines.Count > 0;
            public bool AddVisible => AddTb?.Inlines.Count > 0;

            public TextBlock AddTb
            {
                get => _addTb;
                set
                {
                    if (_addTb == value)
                        return;
                    _addTb = value;
                    OnPropertyChanged(nameof(AddTb));
                    OnPropertyChanged(nameof(AddVisible));
                }
            }

            public TextBlock UpdateTb
            {
                get => _updateTb;
                set
                {
                    if (_updateTb == value)
                        return;
                    _updateTb = value;
                    OnPropertyChanged(nameof(UpdateTb));
                    OnPropertyChanged(nameof(UpdateVisible));
                }
            }

            public TextBlock DeleteTb
            {
                get => _deleteTb;
                set
                {
                    if (_deleteTb == value)
                        return;
                    _deleteTb = value;
                    OnPropertyChanged(nameof(DeleteTb));
                    OnPropertyChanged(nameof(DeleteVisible));
                }
            }

            public PublishingOptions Options { get; set; }

            internal override void Activate(object dispatcher)
            {
                UpdateUI((Dispatcher)dispatcher, () =>
                {
                    AddTb.Inlines.Clear();
                    UpdateTb.Inlines.Clear();
                    DeleteTb.Inlines.Clear();

                    var hasBoxUplaod = Options.BoxSettings != null &&
                                       Options.BoxSettings.HasBoxPage &&
                                       Options.BoxFiles.Any();

                    var boxLinks = new System.Collections.Generic.Dictionary<string, string>();
                    if (hasBoxUplaod)
                        boxLinks = Options.BoxFiles.ToDictionary(f => f.ExternalID, f => f.Path + "\\" + f.Name);

                    if (Options.ExportMainDBE)
                    {
                        var oldModelID = Options.GetPreviousGuid();
                        var modelBoxLink = hasBoxUplaod && boxLinks.ContainsKey(TeklaSettings.BoxModelID)
                            ? @" ➟ " + boxLinks[TeklaSettings.BoxModelID]
                            : "";
                        // Lets see if it has a View selected
                        if (Options.View3DID.HasValue)
                        {
                            var viewName = ModelHelper.GetViewById(Options.Model, Options.View3DID.Value)?.Name;
                            AddText(oldModelID == null ? AddTb : UpdateTb, "3D:", true, true);
                            AddText(oldModelID == null ? AddTb : UpdateTb, viewName + modelBoxLink);
                        }
                        else
                        {
                            // If not - we might need to remove it if it already exists on the web
                            if (oldModelID != null)
                            {
                                AddText(DeleteTb, "3D", true, true);
                                if (!string.IsNullOrEmpty(modelBoxLink))
                                    AddText(DeleteTb, modelBoxLink);
                            }
                        }
                    }

                    var sbLevels = new StringBuilder();
                    foreach (var level in Options.LevelMappings)
                    {
                        if (level.CalbedexExternalID != null)
                            continue;

                        sbLevels.Append(level.NewName + ", ");
                    }

                    if (sbLevels.Length > 0)
                    {
                        AddText(AddTb, "Levels:", true, true);
                        AddText(AddTb, sbLevels.ToString(0, sbLevels.Length - 2));
                    }

                    var field = "Sheets:";
                    StringBuilder sbUpdateSheets = new StringBuilder(), sbNewSheets = new StringBuilder(), sbDeleteSheets = new StringBuilder();
                    foreach (var sheet in Options.Sheets)
                    {
                        //do not list sheets that are not changed
                        string idtxt;
                        if (hasBoxUplaod && boxLinks.ContainsKey(sheet.DrawingUniqueID))
                        {
                            idtxt = sheet.Name + " ➟ " + boxLinks[sheet.DrawingUniqueID] + " \n";
                        }
                        else
                        {
                            idtxt = sheet.Name + ", ";
                        }

                        switch (sheet.Operation)
                        {
                            case Models.PublishingOptions.SheetSelectionObject.UpdateOperation.New:
                                sbNewSheets.Append(idtxt);
                                break;
                            case Models.PublishingOptions.SheetSelectionObject.UpdateOperation.Update:
                                sbUpdateSheets.Append(idtxt);
                                break;
                            case Models.PublishingOptions.SheetSelectionObject.UpdateOperation.Delete:
                                sbDeleteSheets.Append(idtxt);
                                break;
                        }
                    }

                    if (sbNewSheets.Length > 0)
                    {
                        AddText(AddTb, field, true, true);
                        AddText(AddTb, sbNewSheets.ToString(0, sbNewSheets.Length - 2));
                    }

                    if (sbUpdateSheets.Length > 0)
                    {
                        AddText(UpdateTb, field, true, true);
                        AddText(UpdateTb, sbUpdateSheets.ToString(0, sbUpdateSheets.Length - 2));
                    }

                    if (sbDeleteSheets.Length > 0)
                    {
                        AddText(DeleteTb, field, true, true);
                        AddText(DeleteTb, sbDeleteSheets.ToString(0, sbDeleteSheets.Length - 2));
                    }

                });

                OnPropertyChanged(nameof(AddVisible));
                OnPropertyChanged(nameof(DeleteVisible));
                OnPropertyChanged(nameof(UpdateVisible));
            }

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

                if (linebreak)
                    tb.Inlines.Add(new LineBreak());
            }
        }

        public ConfirmStart()
        {
            Context = new ViewModel();

            InitializeComponent();
        }

        public string Title => "Summary";

        public bool SkipPage => false;
        public bool NextEnabled => false;
        public PublishingOptions Options
        {
            get { return Context.Options; }
            set { Context.Options = value; }
        }

        public ViewModel Context
        {
            get => (ViewModel)DataContext;
            set => DataContext = value;
        }

        public event RoutedEventHandler PreviousClicked;
        public event VoidEventHandler PublishClicked;

        public void Activate()
        {
            Context.AddTb = AddTb;
            Context.DeleteTb = DeleteTb;
            Context.UpdateTb = UpdateTb;
            Options.ExcludeUnchangedDrawings = true;

            System.Threading.ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }

        public void Update()
        {
        }

        private void PreviousClick(object sender, RoutedEventArgs e)
        {
            PreviousClicked?.Invoke(sender, e);
        }

        private void PublishClick(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        private void CheckBoxChangedClick(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            if (Options != null)
            {
                if (c.IsChecked.HasValue)
                    Options.ExcludeUnchangedDrawings = c.IsChecked.Value;
                else
                    Options.ExcludeUnchangedDrawings = true;
            }
        }

        public event VoidEventHandler CommitComplete;
        public event System.EventHandler ReadyChanged;

        public void Commit()
        {
            CommitComplete?.Invoke();
        }

        public void Back()
        {
        }
    }
}
