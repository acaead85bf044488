/*
 * Shows a window that lists Box folders as an expandable tree and records which folder the user
 * picks. The constructor wraps the flat folder list in a ViewModel and queues its Activate on a
 * thread-pool thread. Activate groups the folders by ParentID and builds nested ListElement
 * collections, starting from folders with no parent. A selection is kept only when the folder has
 * write permission, and double-clicking that selected item closes the window. Afterwards callers
 * read SelectedFolderItem or GetSelectedFolderPath, which turns the folder into a backslash path
 * through BoxFolderExtensions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PluginCore.RPC;
using Tekla2019.Upload.Wizard.Models;

namespace Tekla2019.Upload.Wizard.Controls
{
    /// <summary>
    /// Interaction logic for FormBoxFolderTree.xaml
    /// </summary>
    public partial class FormBoxFolderTree : Window
    {
        public FormBoxFolderTree(IEnumerable<BoxCADFolder> folders)
        {
            InitializeComponent();
            Context = new ViewModel(folders);
            // The image is set before Activate is queued because each ListElement copies
            // FolderImage when the tree is built.
            Context.FolderImage = PluginCore.Common.Common.GetEmbeddedImage("folder16.png");
            // The window's Dispatcher is passed as state, but this Activate ignores it. The tree
            // is built off the UI thread and then assigned to List, which raises the property
            // change for the binding.
            System.Threading.ThreadPool.QueueUserWorkItem(Context.Activate, this.Dispatcher);
        }

        /// <summary>
        /// Null when nothing is selected, or when the selected node's folder lacks write
        /// permission.
        /// </summary>
        private BoxCADFolder _selectedFolderItem;
        public BoxCADFolder SelectedFolderItem { get { return _selectedFolderItem; } }

        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TreeView_SelectionItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is the bound ListElement. Any other object, or null, yields a null folder.
            var item = (e.NewValue as ViewModel.ListElement)?.Folder;
            if (item != null && item.HasWritePermission)
            {
                _selectedFolderItem = item;
            }
            else
            {
                // Picking a read-only folder clears the earlier choice rather than keeping it.
                _selectedFolderItem = null;
            }
        }

        public string GetSelectedFolderPath()
        {
            if(_selectedFolderItem == null)
            {
                // No writable folder is selected, so there is no path.
                return null;
            }
            // The path is resolved against the full flat list, so the folder's ancestors must all
            // be present there.
            return _selectedFolderItem.GetFolderPath(Context.Folders);
        }

        private void OnItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click whose source is a TreeViewItem that is already selected is
            // handled.
            if (!(e.Source is TreeViewItem tvItem) || !tvItem.IsSelected)
            {
                return;
            }
            // Closes only when the clicked node's folder is the stored writable selection, so
            // double-clicking a read-only folder leaves the window open.
            if((tvItem.DataContext as FormBoxFolderTree.ViewModel.ListElement)?.Folder == _selectedFolderItem)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Tree data for the window. It holds the flat folder list, the nested ListElement tree
        /// built from it, and the shared folder icon.
        /// </summary>
        public class ViewModel : ViewModelBase
        {
            private readonly IEnumerable<BoxCADFolder> _folders;

            public ViewModel(IEnumerable<BoxCADFolder> folders)
            {
                this._folders = folders;
            }

            private ObservableItemCollection<ListElement> _list;

            public ObservableItemCollection<ListElement> List
            {
                get { return _list; }
                set
                {
                    if (_list == value)
                    {
                        return;
                    }
                    _list = value;
                    OnPropertyChanged("List");
                }
            }

            public IEnumerable<BoxCADFolder> Folders { get { return _folders; } }

            private System.Windows.Media.ImageSource _folderImage;
            public System.Windows.Media.ImageSource FolderImage
            {
                get { return _folderImage; }
                set
                {
                    if (_folderImage == value)
                    {
                        return;
                    }
                    _folderImage = value;
                    OnPropertyChanged("FolderImage");
                }
            }

            internal override void Activate(object dispatcher)
            {
                // Root folders have a null ParentID, so they fall under the null key. For A(ID 1,
                // no parent) and B(ID 2, parent 1), the result is a root list [A], with A.Children
                // [B] and B.Children empty.
                var lookup = _folders.ToLookup(f => f.ParentID);
                List = CreateFoldersRecursive<ListElement>(lookup, null);
            }

            private ObservableItemCollection<T> CreateFoldersRecursive<T>(ILookup<int?, BoxCADFolder> foldersByParentId, int? parentId) where T : ListElement
            {
                // Indexing an ILookup with a key it lacks returns an empty sequence, so leaf
                // folders get an empty Children collection instead of null.
                var folders = foldersByParentId[parentId];

                var list = new ObservableItemCollection<T>();
                foreach (var folder in folders)
                {
                    // The object created is a plain ListElement, so the cast to T succeeds only
                    // when T is ListElement, as in every call here.
                    list.Add((T)new ListElement()
                    {
                        // Children are built before the element is added, so the whole subtree
                        // exists when the root List is assigned.
                        Name = folder.Name,
                        Selectable = folder.HasWritePermission,
                        Folder = folder,
                        Children = CreateFoldersRecursive<ListElement>(foldersByParentId, folder.ID),
                        FolderImage = FolderImage,
                    });
                }
                return list;
            }

            /// <summary>
            /// One tree node, wrapping a BoxCADFolder together with its display name,
            /// selectability, icon and child nodes.
            /// </summary>
            public class ListElement : SelectionObject
            {
                public BoxCADFolder Folder;

                public System.Windows.Media.ImageSource FolderImage { get; set; }

                private bool _selectable;

                private ObservableItemCollection<ListElement> _Children;

                /// <summary>
                /// Every node starts expanded, and this property raises no change notification.
                /// </summary>
                public bool IsExpanded { get; set; } = true;

                private string _name;
                public override string Name
                {
                    get { return _name; }
                    set
                    {
                        if (_name == value)
                        {
                            return;
                        }

                        _name = value;
                        OnPropertyChanged("Name");
                    }
                }

                public bool Selectable
                {
                    get { return _selectable; }
                    set
                    {
                        if (_selectable == value)
                        {
                            return;
                        }

                        _selectable = value;
                        OnPropertyChanged("Selectable");
                        // StackPanelOpacity is derived from Selectable, so both notifications are
                        // raised.
                        OnPropertyChanged("StackPanelOpacity");
                    }
                }

                public bool _IsSelected { get; set; }
                public bool IsSelected
                {
                    get { return _IsSelected; }
                    set
                    {
                        if (_IsSelected != value)
                        {
                            // Setting true on a non-selectable node stores false but still raises
                            // IsSelected, so the bound item falls back to unselected. Example:
                            // with Selectable false and value true, _IsSelected stays false and
                            // the event fires.
                            _IsSelected = (value == true) && Selectable;
                            OnPropertyChanged("IsSelected");
                        }
                    }
                }

                public double StackPanelOpacity
                {
                    get
                    {
                        if (!Selectable)
                        {
                            // Folders without write permission are drawn at half opacity.
                            return 0.5;
                        }
                        else
                        {
                            return 1.0;
                        }
                    }
                }

                public ObservableItemCollection<ListElement> Children
                {
                    get { return _Children; }
                    set
                    {
                        // There is no equality check, so assigning the same collection still
                        // raises Children.
                        _Children = value;
                        OnPropertyChanged("Children");
                    }
                }
            }
        }
    }

}
