/*
 * An ObservableCollection that forwards each item's PropertyChanged as a single
 * ItemPropertyChanged event carrying the item and the property name. Items are subscribed when an
 * add notification arrives and unsubscribed on remove or clear. Listeners can also learn about
 * Clear through CollectionCleared, which fires before the items go.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Tekla2019.Upload.Wizard.Models
{
    public class ObservableItemCollection<T> : ObservableCollection<T> where T : ObservableObject
    {
        /// <summary>
        /// Raised with the collection as sender. The event args hold the changed item and the
        /// property name.
        /// </summary>
        public ItemPropertyChangedEventHandler ItemPropertyChanged;
        public EventHandler CollectionCleared;

        public ObservableItemCollection()
        {
        }

        public ObservableItemCollection(List<T> list)
        {
            // Items are added one at a time so each passes through OnCollectionChanged and gets
            // subscribed.
            foreach (var item in list)
            {
                this.Add(item);
            }
        }

        public T Current
        {
            get
            {
                // Last throws InvalidOperationException on an empty collection.
                return this.Items.Last();
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            // A Replace notification carries both NewItems and OldItems, so the new item is hooked
            // and the old one unhooked.
            if (e.NewItems != null)
            {
                foreach (ObservableObject item in e.NewItems)
                {
                    item.PropertyChanged += OnItemPropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (ObservableObject item in e.OldItems)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                }
            }
        }

        protected override void ClearItems()
        {
            // Clear raises a Reset notification with no OldItems, so the handlers must be detached
            // here or the removed items would keep forwarding changes.
            foreach (ObservableObject item in Items)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
            }

            // CollectionCleared fires while the items are still in the collection.
            if (CollectionCleared != null)
            {
                CollectionCleared(this, EventArgs.Empty);
            }

            base.ClearItems();
        }

        protected void AddRange(ObservableItemCollection<T> collection)
        {
            foreach (var item in collection)
            {
                this.Add(item);
            }
        }
        
        /// <summary>
        /// The sender is the item whose property changed. It is passed on as
        /// ItemPropertyChangedEventArgs.Item.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ItemPropertyChanged != null)
            {
                ItemPropertyChanged(this, new ItemPropertyChangedEventArgs(sender, e.PropertyName));
            }
        }
    }

    public class ItemPropertyChangedEventArgs
    {
        private object _item;
        private string _propertyName;

        public object Item
        {
            get { return _item; }
        }

        public string PropertyName
        {
            get { return _propertyName; }
        }

        public ItemPropertyChangedEventArgs(object item, string propertyName)
        {
            _item = item;
            _propertyName = propertyName;
        }
    }
}
