using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Tekla2019.Upload.Wizard.Views
{
    /// <summary>
    /// Hosts the wizard pages in order; moves to the next page that is not skipped when a page commits.
    /// </summary>
    public partial class PublishWindow : UserControl
    {
        public PublishWindow()
        {
            InitializeComponent();
            Options = new PublishingOptions();
            BuildingSelection = new BuildingSelection();
            GeometrySelection = new GeometrySelection();
            // The page order is the wizard order and must match the menu entries in the export
            // wizard. Every page must implement IPublishingOption or the cast below throws, and
            // all pages share one Options instance.
            Pages = new List<IPage> { BuildingSelection, new Agenda(), GeometrySelection, new DrawingSelection(), new DocumentProperties(), new ConfirmStart() };
            foreach (IPage page in Pages)
            {
                ((IPublishingOption)page).Options = Options;
                page.CommitComplete += OnPageCommitComplete;
                page.ReadyChanged += (sender, e) => ValuesChanged?.Invoke(this, EventArgs.Empty);
            }
            // SelectedIndex starts at 0 to match this page, which is shown without Activate being
            // called.
            PageHost.Content = Pages[0];
        }

        public event EventHandler ValuesChanged;
        public event EventHandler<EventArgs> CommitComplete;

        public PublishingOptions Options { get; }
        public IList<IPage> Pages { get; }
        public int SelectedIndex { get; private set; }
        public BuildingSelection BuildingSelection { get; }
        public GeometrySelection GeometrySelection { get; }

        public string Title => Pages[SelectedIndex].Title;
        /// <summary>
        /// Next is never enabled on the last page; Export takes its place there.
        /// </summary>
        public bool NextEnabled => SelectedIndex < Pages.Count - 1 && Pages[SelectedIndex].NextEnabled;
        public bool PrevEnabled => SelectedIndex > 0;
        public bool ExportEnabled => SelectedIndex == Pages.Count - 1;
        public bool CancelEnabled => true;

        public void Commit()
        {
            Pages[SelectedIndex].Commit();
        }

        public void Back()
        {
            Pages[SelectedIndex].Back();
        }

        public void PreviousPage()
        {
            int index = SelectedIndex - 1;
            // Stops at index 0 even when page 0 is skipped, so the first page is always reachable.
            // From page 0 nothing happens.
            while (index > 0 && Pages[index].SkipPage)
            {
                index--;
            }
            if (index >= 0)
            {
                ShowPage(index);
            }
        }

        private void OnPageCommitComplete()
        {
            int index = SelectedIndex + 1;
            // Skipped pages are passed over: committing page 1 with page 2 skipped shows page 3.
            // If every later page is skipped, the current page stays, but CommitComplete is still
            // raised.
            while (index < Pages.Count && Pages[index].SkipPage)
            {
                index++;
            }
            if (index < Pages.Count)
            {
                ShowPage(index);
            }
            CommitComplete?.Invoke(this, EventArgs.Empty);
        }

        private void ShowPage(int index)
        {
            SelectedIndex = index;
            PageHost.Content = Pages[index];
            // Activate runs after the page becomes the content, and ValuesChanged comes last so
            // the button states reflect the new page.
            Pages[index].Activate();
            ValuesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
