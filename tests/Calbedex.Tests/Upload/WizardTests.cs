/*
 * Tests the wizard's collection and folder rules without opening any window. An item type raises a
 * change notification when its name changes. ObservableItemCollection relays such changes only for
 * items it still holds and signals when it is cleared. A folder path is built by following parent
 * ids from a folder up to the root, whatever order the folders are listed in.
 */
using System;
using System.Collections.Generic;
using PluginCore.RPC;
using Tekla2019.Upload.Wizard.Models;
using Xunit;

namespace Calbedex.Tests.Upload
{
    // The wizard's WPF-free rules (its windows and pages need WPF, which Mono lacks).
    public class WizardTests
    {
        /// <summary>
        /// Item exists so the collection has a property-change notification to observe. The setter
        /// raises it on every assignment.
        /// </summary>
        private class Item : SelectionObject
        {
            private string name;

            public override string Name
            {
                get { return name; }
                set { name = value; OnPropertyChanged(nameof(Name)); }
            }
        }

        [Fact]
        public void CollectionRelaysItemChangesOnlyWhileItHoldsTheItem()
        {
            var first = new Item();
            var second = new Item();
            var collection = new ObservableItemCollection<Item>(new List<Item> { first, second });
            var changes = new List<(object, string)>();
            int cleared = 0;
            collection.ItemPropertyChanged += (sender, e) => changes.Add((e.Item, e.PropertyName));
            collection.CollectionCleared += (sender, e) => cleared++;

            // This is the only change relayed. It also makes second the collection's Current item.
            second.Name = "B";
            Assert.Same(second, collection.Current);
            collection.Remove(second);
            // second has been removed, so this change is not relayed.
            second.Name = "C";
            collection.Clear();
            // After Clear, first is no longer held, so this change is not relayed either.
            first.Name = "A";

            Assert.Equal(new[] { ((object)second, "Name") }, changes);
            Assert.Equal(1, cleared);
        }

        [Fact]
        public void FolderPathRunsFromTheRootFolder()
        {
            var root = new BoxCADFolder { ID = 1, Name = "Project" };
            var drawings = new BoxCADFolder { ID = 2, ParentID = 1, Name = "Drawings" };
            var plans = new BoxCADFolder { ID = 3, ParentID = 2, Name = "Plans" };
            // The folders are deliberately out of order, so the path is found through ParentID
            // rather than by list position.
            var all = new[] { plans, root, drawings };

            Assert.Equal("Project\\Drawings\\Plans", Tekla2019.Upload.Wizard.Views.BoxFolderExtensions.GetFolderPath(plans, all));
            // Both extension classes must give the same path.
            Assert.Equal("Project\\Drawings\\Plans", Tekla2019.Upload.Wizard.Controls.BoxFolderExtensions.GetFolderPath(plans, all));
        }
    }
}
