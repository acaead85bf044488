/*
 * Lets the user choose which geometry to upload: none, all objects, or the objects currently
 * selected in the model. Activate queues the view model's Activate on the thread pool. That call
 * defaults to "All objects", finds the active view, checks for reference models and builds the
 * three-entry list through UpdateUI. List selection changes and model selection events both queue
 * Update, which counts the selected non-reference objects for the third entry and sets
 * NextEnabled. Each NextEnabled change is posted back as ReadyChanged and forwarded to the wizard.
 * Commit copies the choice, elements and view into the shared options, and UnRegisterEvents
 * detaches the static model event source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using Tekla2019.Upload.Wizard.Models;
using TeklaShared.Common;
using PluginCore.Interoperability;
using System.Windows.Threading;
using Tekla.Structures.Dialog;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectEnumerator = Tekla.Structures.Model.ModelObjectEnumerator;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;


namespace Tekla2019.Upload.Wizard.Views
{
  public partial class GeometrySelection : IPage, IPublishingOption
  {
    #region Constructors
    public GeometrySelection()
    {
      InitializeComponent();

      if (!DesignerProperties.GetIsInDesignMode(this))
      {
        Context = new ViewModel();
        Context.ReadyChanged += ContextReadyChanged;
      }
    }
    #endregion

    #region Events
    public event VoidEventHandler CommitComplete;
    public event EventHandler ReadyChanged;
    #endregion

    #region Properties
    public new ViewModel Context
    {
      get => (ViewModel)DataContext;
      set => DataContext = value;
    }
    #endregion

    #region Methods
    private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Delegate update task to background
      ThreadPool.QueueUserWorkItem(Context.Update, Dispatcher);
    }

    private void ContextReadyChanged(object sender, EventArgs e)
    {
      ReadyChanged?.Invoke(sender, e);
    }
    #endregion

    #region IPage Members

    public PublishingOptions Options
    {
      get { return Context.Options; }
      set { Context.Options = value; }
    }

    public string Title
    {
      get { return "Geometry Selection"; }
    }

    public bool NextEnabled
    {
      get { return Context.NextEnabled; }
    }

    public bool SkipPage
    {
      get { return !Context.Options.ExportMainDBE; }
    }

    public void Back()
    {
    }

    /// <summary>
    /// With no CommitComplete subscriber nothing is written. Example: index 0 sets Export3D false
    /// and View3DID null; index 1 or 2 sets it true and stores the active view's ID.
    /// </summary>
    public void Commit()
    {
      if (CommitComplete != null)
      {
        Options.Export3D = Context.SelectedIndex > 0;
        Options.ExportElements = Context.ExportElements;
        Context.Options.View3DID = Options.Export3D ? Context.ActiveView?.Identifier.ID : null;
        // The view name is stored even when no 3D upload is chosen.
        Context.Options.View3DName = Context.ActiveView?.Name;
        CommitComplete.Invoke();
      }
    }

    public void Activate()
    {
      // The IsSubscribed guard keeps repeated activations from adding the handler twice to the
      // shared static event source.
      if (!Context.IsSubscribed) Context.RegisterEventHandler();
      // Clears the old entries before the background Activate builds a new list.
      Context.List = null;
      ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
    }

    public void Update()
    {
      Context.Update(null);
    }
    #endregion

    #region IPublishingOption Interface Implementation

    public void UnRegisterEvents()
    {
      Context.UnRegisterEventHandler();
    }

    #endregion

    #region View Model
    public class ViewModel : ViewModelBase, IPublishingOption
    {
      #region Fields
      /// <summary>
      /// Created when the view model is constructed, so Post delivers ReadyChanged through that
      /// thread's synchronization context.
      /// </summary>
      private readonly AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);

      /// <summary>
      /// Static, so every instance of this view model shares one model event source.
      /// </summary>
      private static Events _events = new Events();

      private ObservableItemCollection<GeometrySelectionObject> _list;

      private bool _nextEnabled;

      private bool _LinkWarningVisible;

      private bool _noSelectedObjectsVisible;

      private int _selectedIndex;

      /// <summary>
      /// Only the first dispatcher is kept; model selection events pass it on to Update.
      /// </summary>
      private Dispatcher currentDispatcher;

      public bool IsSubscribed;

      public View ActiveView;
      #endregion

      #region Properties

      public PublishingOptions Options { get; set; }

      public ObservableItemCollection<GeometrySelectionObject> List
      {
        get { return _list; }
        set
        {
          if (_list == value) return;
          _list = value;
          OnPropertyChanged(nameof(List));
        }
      }

      public List<ModelObject> ExportElements { get; set; }
      public event EventHandler ReadyChanged;
      public bool LinkWarningVisible
      {
        get => _LinkWarningVisible;
        set
        {
          if (value == _LinkWarningVisible) return;

          _LinkWarningVisible = value;
          OnPropertyChanged(nameof(LinkWarningVisible));
        }
      }
      public bool NoSelectedObjectsVisible
      {
        get => _noSelectedObjectsVisible;
        set
        {
          if (_noSelectedObjectsVisible == value) return;

          _noSelectedObjectsVisible = value;
          OnPropertyChanged(nameof(NoSelectedObjectsVisible));
        }
      }
      public int SelectedIndex
      {
        get => _selectedIndex;
        set
        {
          if (_selectedIndex == value) return;

          _selectedIndex = value;
          OnPropertyChanged(nameof(SelectedIndex));

          // Indices 0 and 1 need no selection, so Next is enabled at once; index 2 waits for
          // Update to find objects.
          if (_selectedIndex < 2) NextEnabled = true;
        }
      }

      public bool NextEnabled
      {
        get => _nextEnabled;
        set
        {
          if(_nextEnabled == value) return;

          _nextEnabled = value;
          OnPropertyChanged(nameof(NextEnabled));
          // Post rather than a direct invoke, so the setter returns at once even on a pool thread
          // and the handler runs asynchronously.
          _asyncOperation.Post(
            _ => ReadyChanged?.Invoke(null, null), null);
        }
      }

      #endregion

      #region Methods
      internal override void Activate(object odispatcher)
      {
        var dispatcher = odispatcher as Dispatcher;
        if (dispatcher == null) return;

        // Setting this index runs the setter, which enables Next for the "All objects" default.
        SelectedIndex = 1;

        IEnumerable<View> allViews = ModelHelper.GetAllViews(Options.Model);
        nint hwnd = ModalWindowHelper.Instance.GetChildWindow(MainWindow.Frame.Handle);
        string activeViewTitle = ModalWindowHelper.Instance.GetWindowTitle(hwnd);
        // The first view whose name ends the active window title wins. Example: a title ending "3D
        // Plan" matches both "Plan" and "3D Plan", and enumeration order decides which is used.
        ActiveView = allViews?.FirstOrDefault(v => activeViewTitle.EndsWith(v.Name));
        
        // A single reference model object anywhere in the model is enough to show the link
        // warning.
        bool linkVisible = Options.Model.GetModelObjectSelector()
          .GetAllObjectsWithType(typeof(ReferenceModelObject), typeof(ReferenceModel))
          .ToList<ModelObject>().Count > 0;
        currentDispatcher = currentDispatcher ?? dispatcher;
        UpdateUI(dispatcher,
          () =>
          {
            var temp = new List<GeometrySelectionObject>
            {
              new GeometrySelectionObject() { Name = "<No 3D upload>" },
              new GeometrySelectionObject() { Name = "All objects" },
              new GeometrySelectionObject() { Name = "Selected objects" }
            };

            List = new ObservableItemCollection<GeometrySelectionObject>(temp);
            LinkWarningVisible = linkVisible;
          });
      }
      #endregion

      #region Event Handling
      public void RegisterEventHandler()
      {
        IsSubscribed = true;
        _events.SelectionChange += Events_SelectionChangeEvent;
        _events.Register();
      }

      public void UnRegisterEventHandler()
      {
        IsSubscribed = false;
        _events.SelectionChange -= Events_SelectionChangeEvent;
        _events.UnRegister();
      }

      public void Events_SelectionChangeEvent()
      {
        // The recount is queued on the pool. If another window is in front, the wizard is then
        // raised, so selecting in the model returns the user to it.
        ThreadPool.QueueUserWorkItem(Update, currentDispatcher);
        if (ModalWindowHelper.GetForegroundWindow() != ExportWizard.WindowHandle)
        {
          ModalWindowHelper.Instance.BringToFront(ExportWizard.WindowHandle);
        }
      }

      public void Update(object state)
      {
        // A negative index means no entry is chosen, so the state is left as it is.
        if (SelectedIndex < 0) return;

        if (SelectedIndex == 0 || SelectedIndex == 1)
        {
          NextEnabled = true;
          NoSelectedObjectsVisible = false;
          return;
        }

        if (SelectedIndex > 1)
        {
          var selector = new ModelObjectSelector();
          ModelObjectEnumerator.AutoFetch = true;
          // Reference objects are excluded. Example: three selected beams plus one reference model
          // give a count of 3 and the label "Selected objects: {3}".
          var modelObjects = selector.GetSelectedObjects().Exclude<ModelObject>(typeof(ReferenceModelObject), typeof(ReferenceModel)).ToList();

          if (!modelObjects.Any())
          {
            // The list always has three entries, so index 2 is the "Selected objects" entry.
            List[SelectedIndex].ElementCount = 0;
            NoSelectedObjectsVisible = true;
            NextEnabled = false;
            // A null element list is committed when nothing is selected, even though Next is
            // disabled in that case.
            ExportElements = null;
            return;
          }

          List[SelectedIndex].ElementCount = modelObjects.Count();
          NoSelectedObjectsVisible = false;
          ExportElements = modelObjects;
          NextEnabled = true;
        }
      }
      #endregion

      #region View Model Object
      /// <summary>
      /// A list entry whose displayed name carries its element count; setting ElementCount also
      /// raises Name so the bound text refreshes.
      /// </summary>
      public class GeometrySelectionObject : SelectionObject
      {
        #region Fields
        private int _elementCount;
        private string _name;
        #endregion

        #region Properties
        public int ElementCount
        {
          get { return _elementCount; }
          set
          {
            if (_elementCount == value) return;
            _elementCount = value;
            OnPropertyChanged("ElementCount");
            OnPropertyChanged(nameof(Name));
          }
        }

        public override string Name
        {
          get
          {
            if (_elementCount <= 0) return _name;
            // Doubled braces are literal braces, so "Selected objects" with 5 renders "Selected
            // objects: {5}", while a count of 0 or less shows the bare name.
            return $"{_name}: {{{_elementCount}}}";
          }
          set
          {
            _name = value;
          }
        }
        #endregion
      }
      #endregion
    }
    #endregion
  }
}
