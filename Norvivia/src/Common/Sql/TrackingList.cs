/*
 * Collection that records which items were added and which were removed since the tracking sets
 * were last cleared, and raises CollectionChanged for each change. Its contents are given up front
 * or come from a loader delegate that runs on first access through Items. Every edit first passes
 * EnsureCanEdit, which rejects it when the list was built as not savable. Each change moves the
 * item out of the opposite tracking set into its own, so an item sits in at most one set: Add(x)
 * then Remove(x) leaves x only in the removed set.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Norvivia.Common.Sql
{
    public class TrackingList<T> : ICollection<T>, INotifyCollectionChanged
    {
        private readonly System.Func<IEnumerable<T>> _itemsLoader;
        /// <summary>
        /// Gives an empty, already-loaded, editable list.
        /// </summary>
        public TrackingList() : this((IEnumerable<T>)null, true)
        {
        }
        private readonly List<T> _items = new List<T>();
        private readonly List<T> _addedItems = new List<T>();
        private readonly List<T> _removedItems = new List<T>();
        /// <summary>
        /// Only the loader constructor sets this to false; Items sets it back to true after
        /// loading.
        /// </summary>
        private bool _itemsLoaded = true;
         

        /// <summary>
        /// The loader is not called here but deferred to the first access of Items.
        /// </summary>
        public TrackingList(System.Func<IEnumerable<T>> itemsLoader, bool isSavable)
        {
            _itemsLoaded = false;
            _itemsLoader = itemsLoader;
            IsReadOnly = !isSavable;
        }

        /// <summary>
        /// Initial items bypass OnItemAdded, so they never show up in GetAddedItems. No loader runs
        /// because _itemsLoaded keeps its initial true.
        /// </summary>
        public TrackingList(IEnumerable<T> items, bool isSavable)
        {
            if (items != null)
            {
                Items.AddRange(items);
            }

            IsReadOnly = !isSavable;
        }

        private List<T> Items
        {
            get
            {
                // Loading replaces whatever _items holds. If the loader throws, the flag stays
                // false and the next access tries again.
                if (!_itemsLoaded)
                {
                    if (_itemsLoader == null)
                    {
                        throw new System.Exception("No delegate was provided to lazy load this collection.");
                    }

                    _items.Clear();
                    _items.AddRange(_itemsLoader());
                    _itemsLoaded = true;
                }
                return _items;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        #region ICollection<T> Members

        /// <summary>
        /// Duplicates are rejected by equality, but initial or loaded items are not checked and may
        /// already repeat.
        /// </summary>
        public void Add(T item)
        {
            EnsureCanEdit();

            if (Items.Contains(item))
            {
                throw new System.ArgumentException("Item was already added.");
            }
            Items.Add(item);
            OnItemAdded(item);
        }

        public void Clear()
        {
            EnsureCanEdit();

            // Snapshot taken first so that each former item can still be reported as removed after
            // the list is emptied.
            var removedItems = new List<T>(Items);
            Items.Clear();
            foreach (var i in removedItems)
            {
                OnItemRemoved(i);
            }
        }

        public bool Contains(T item)
        {
            return Items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            Items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes only the first equal occurrence; a missing item returns false and raises no
        /// event.
        /// </summary>
        public bool Remove(T item)
        {
            EnsureCanEdit();
            if (Items.Remove(item))
            {
                OnItemRemoved(item);
                return true;
            }
            return false;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Fixed at construction as the inverse of isSavable.
        /// </summary>
        public bool IsReadOnly { get; }

        #endregion

        #region INotifyCollectionChanged Members

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Only the tracking set is reset; list contents stay as they are.
        /// </summary>
        public void ClearAddedItems()
        {
            _addedItems.Clear();
        }

        public void ClearRemovedItems()
        {
            _removedItems.Clear();
        }

        public IEnumerable<T> GetAddedItems()
        {
            return _addedItems.AsEnumerable();
        }

        public IEnumerable<T> GetRemovedItems()
        {
            return _removedItems.AsEnumerable();
        }

        protected void OnItemAdded(T item)
        {
            _removedItems.Remove(item);
            if (!_addedItems.Contains(item))  // avoid adding same item more than once.
            {
                _addedItems.Add(item);
            }

            if (CollectionChanged != null)
            {
                CollectionChanged.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
            }
        }

        protected void OnItemRemoved(T item)
        {
            _addedItems.Remove(item);
            if (!_removedItems.Contains(item))  // avoid adding same item more than once.
            {
                _removedItems.Add(item);
            }

            if (CollectionChanged != null)
            {
                CollectionChanged.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }
        }

        #endregion

        #region Private Methods

        private void EnsureCanEdit()
        {
            if (IsReadOnly)
            {
                throw new System.NotSupportedException("The collection is read-only.");
            }
        }

        #endregion
    }
}
