/*
 * Hosts the export wizard: a WPF window that wraps the page host `PWindow` and drives it with
 * Prev, Next, Export and Cancel buttons. A nested view model mirrors the host's button states and
 * title for binding, and is refreshed whenever the host raises `ValuesChanged`. Next asks the
 * current page to commit, and the host's `CommitComplete` then moves the menu highlight. Callers
 * fill the shared `PublishingOptions` through the `Set*` methods. After the window goes away they
 * read `Options.Publish`, which Export sets to true and every other exit leaves false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using RalsaRo.Geometry3D;
using PluginCore.Common;
using Tekla.Structures.Model;
using Tekla2019.Upload.Wizard.Models;
using TeklaShared;
using TeklaShared.Common;
using Point = System.Drawing.Point;

namespace Tekla2019.Upload.Wizard.Views
{
  public partial class ExportWizard : Window
  {
    #region Fields
    /// <summary>
    /// Static so that page view models can check whether the wizard is the foreground window and
    /// bring it back to the front; each new wizard overwrites it.
    /// </summary>
    private static nint windowHandle;
    #endregion

    #region Constructors
    public ExportWizard()
    {
      InitializeComponent();
      Title = Title + " " + Configurations.PluginVersion;
      Context = new ViewModel();
      Context.CalbedexLogo = Common.GetEmbeddedImage("CalbedexQA_32x32.png");
      // EnsureHandle creates the Win32 handle before the window is shown, so the static handle is
      // usable right after construction.
      WindowHandle = new WindowInteropHelper(this).EnsureHandle();

      if (!DesignerProperties.GetIsInDesignMode(this))
      {
        PWindow.ValuesChanged += ValuesChanged;
        PWindow.CommitComplete += CommitComplete;
        // One direct call makes the bound button states match the host before the host raises any
        // event.
        ValuesChanged(null, null);
      }
      UpdateColors();
    }
    #endregion

    #region Properties
    public static nint WindowHandle
    {
      get { return windowHandle; }
      private set { windowHandle = value; }
    }

    /// <summary>
    /// Returns the host's own object, so the Set* methods write into the same instance that the
    /// pages read.
    /// </summary>
    public PublishingOptions Options
    {
      get { return PWindow.Options; }
    }

    public new ViewModel Context
    {
      get => (ViewModel)DataContext;
      set => DataContext = value;
    }
    #endregion

    #region Events
    public event EventHandler<EventArgs> EventArgs;


    /// <summary>
    /// Detaches the geometry page from model selection events; the null-conditional skips this when
    /// that page is absent.
    /// </summary>
    public void OnWizardClosing(object sender, EventArgs e)
    {
      PWindow.GeometrySelection?.UnRegisterEvents();
    }

    /// <summary>
    /// Takes the last space-separated token of the title. Only a title ending in "(DEBUG)" is
    /// rewritten, and only when the message differs. Example: "Export 1.0 (DEBUG)" with message
    /// "ModelA" becomes "Export 1.0 ModelA". Replace changes every occurrence of that token.
    /// </summary>
    public void OnSiteChanged(object sender, BuildingSelection.SiteChangedEventArgs e)
    {
      // if model has changed, show this in window title
      int index = Title.LastIndexOf(" ", StringComparison.Ordinal);
      string cv = Title.Substring(index).Trim();
      if (cv == e.Message || cv != "(DEBUG)")
        return;

      Title = Title.Replace(cv, e.Message);
    }
    private void NextClick(object sender, RoutedEventArgs e)
    {
      // The menu highlight is not moved here; CommitComplete updates it once the page reports that
      // its commit has finished.
      PWindow.Commit();
    }

    private void CommitComplete(object sender, EventArgs e)
    {
      Context.MenuSelectedIndex = PWindow.SelectedIndex;
      UpdateColors();
    }

    private void PrevClick(object sender, RoutedEventArgs e)
    {
      // The current page gets Back before the host moves, and the index is read only after the
      // move.
      PWindow.Back();
      PWindow.PreviousPage();
      Context.MenuSelectedIndex = PWindow.SelectedIndex;
      UpdateColors();
    }

    private void ExportClick(object sender, RoutedEventArgs e)
    {
      Options.Publish = true;
      OnWizardClosing(null, null);
      // Hide does not raise Closing, so OnClosing cannot reset Publish to false and the caller can
      // still read Options.
      Hide();

    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
      Options.Publish = false;
      OnWizardClosing(null, null);
      // Close runs OnClosing, which unregisters again and leaves Publish false.
      Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      // Every close path, including the title-bar button, ends with Publish false.
      OnWizardClosing(null, null);
      Options.Publish = false;
      base.OnClosing(e);
    }

    private void ValuesChanged(object sender, EventArgs e)
    {
      // Invoke runs the copy on the window's UI thread and blocks the raiser until it finishes, so
      // the host may raise ValuesChanged from any thread.
      Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
      {
        Context.NextEnabled = PWindow.NextEnabled;
        Context.PrevEnabled = PWindow.PrevEnabled;
        Context.ExportEnabled = PWindow.ExportEnabled;
        Context.CancelEnabled = PWindow.CancelEnabled;
        Context.Title = PWindow.Title;
      }), Array.Empty<object>());
    }

    #endregion

    #region Methods
    internal void SetSharedOrigin(Double3 origin)
    {
      Options.SharedOrigin = origin;
    }

    internal void SetBindingConfiguration(string bimEndpoint, string boxEndpoint)
    {
      Options.CadEndpoint = bimEndpoint;
      Options.BoxEndpoint = boxEndpoint;
    }

    internal void SetModelContext(Model model)
    {
      Options.Model = model;
      Options.FileGUID = model.GetProjectInfo().GUID;
      // Drawings are fetched once here and kept in the options for later pages.
      Options.CachedDrawings = ModelHelper.GetAllDrawings();
    }

    /// <summary>
    /// Assumes each listbox item is a Label at the same index as PWindow.Pages[i]. The selected
    /// item is white on dark blue, a skipped page is dark gray, and any other is black. Example:
    /// index 1 selected and page 2 skipped gives item 1 white on blue and item 2 gray.
    /// </summary>
    private void UpdateColors()
    {
      for (int i = 0; i < listbox.Items.Count; i++)
      {
        ((Label)listbox.Items[i]).Foreground = new SolidColorBrush(Context.MenuSelectedIndex == i
          ? Colors.White
          : PWindow.Pages[i].SkipPage  
            ? Colors.DarkGray
            : Colors.Black);
        ((Label)listbox.Items[i]).Background = new SolidColorBrush(Context.MenuSelectedIndex == i
          ? Color.FromRgb(8,36,107)
          : Colors.Transparent);
      }
    }

    #endregion

    #region View Model
    /// <summary>
    /// Bindable mirror of the host state; each setter raises PropertyChanged only when the value
    /// actually changes.
    /// </summary>
    public class ViewModel : ViewModelBase
    {
      #region Fields
      private ImageSource _CalbedexLogo;
      private bool _prevEnabled;

      private bool _nextEnabled;

      private bool _cancelEnabled;

      private bool _exportEnabled;

      private int _menuSelectedIndex;

      private string _Title;
      #endregion

      #region Properties
      public ImageSource CalbedexLogo
      {
        get { return _CalbedexLogo; }
        set
        {
          if (_CalbedexLogo == value) return;
          _CalbedexLogo = value;
          OnPropertyChanged(nameof(CalbedexLogo));
        }
      }

      public bool PrevEnabled
      {
        get => _prevEnabled;
        set
        {
          if (_prevEnabled == value) return;

          _prevEnabled = value;
          OnPropertyChanged(nameof(PrevEnabled));
        }
      }

      public bool NextEnabled
      {
        get => _nextEnabled;
        set
        {
          if (_nextEnabled == value) return;

          _nextEnabled = value;
          OnPropertyChanged(nameof(NextEnabled));
        }
      }

      public bool CancelEnabled
      {
        get => _cancelEnabled;
        set
        {
          if (_cancelEnabled == value) return;

          _cancelEnabled = value;
          OnPropertyChanged(nameof(CancelEnabled));
        }
      }

      public bool ExportEnabled
      {
        get => _exportEnabled;
        set
        {
          if (_exportEnabled == value) return;

          _exportEnabled = value;
          OnPropertyChanged(nameof(ExportEnabled));
        }
      }
      public int MenuSelectedIndex
      {
        get => _menuSelectedIndex;
        set
        {
          if (_menuSelectedIndex == value) return;

          _menuSelectedIndex = value;
          OnPropertyChanged(nameof(MenuSelectedIndex));
        }
      }

      public string Title
      {
        get => _Title;
        set
        {
          if (_Title == value) return;
          _Title = value;
          OnPropertyChanged(nameof(Title));
        }
      }
      #endregion  
      
      #region Methods

      /// <summary>
      /// Nothing runs on activation for this view model.
      /// </summary>
      internal override void Activate(object dispatcher)
      {
      }
      #endregion
    }
    #endregion
  }
}
