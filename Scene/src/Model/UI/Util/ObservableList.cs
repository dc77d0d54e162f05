using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Scene.Model.UI.Util {
    /// <summary>
    /// A list of TInner seen from outside as a read-only observable list of TOuter. The owner
    /// changes it through InnerList; each change raises a notice while events are enabled. To
    /// rebuild the list, the owner disables events, edits InnerList, enables them again and
    /// raises one NotifyCollectionReset. Reads and edits are locked, so other threads can take
    /// copies (ToArray, TryGetByIndex, enumeration works on a copy).
    /// </summary>
    public class ObservableList<TInner, TOuter> : IReadOnlyObservableList<TOuter> where TInner : TOuter {
        private const string CountPropertyName = "Count";
        private const string IndexerPropertyName = "Item[]";

        private readonly object _lock = new object();
        private readonly List<TInner> _items = new List<TInner>();
        private readonly InnerListImpl _inner;
        private volatile bool _eventsEnabled = true;

        public ObservableList() {
            _inner = new InnerListImpl(this);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The editable list behind this one.
        /// </summary>
        public IList<TInner> InnerList {
            get { return _inner; }
        }

        /// <summary>
        /// Turns the change notices of InnerList edits on or off. Turning them on raises nothing;
        /// call NotifyCollectionReset after a rebuild.
        /// </summary>
        public void EnableEvents(bool enabled) {
            _eventsEnabled = enabled;
        }

        /// <summary>
        /// Tells listeners that the whole list may have changed.
        /// </summary>
        public void NotifyCollectionReset() {
            raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
        }

        #region IReadOnlyObservableList

        public bool TryGetByIndex(int index, out TOuter value) {
            lock (_lock) {
                if (index >= 0 && index < _items.Count) {
                    value = _items[index];
                    return true;
                }
            }
            value = default(TOuter);
            return false;
        }

        public TOuter[] ToArray() {
            lock (_lock) {
                var array = new TOuter[_items.Count];
                for (int i = 0; i < array.Length; i++)
                    array[i] = _items[i];
                return array;
            }
        }

        public int Count {
            get { lock (_lock) return _items.Count; }
        }

        public bool IsReadOnly {
            get { return true; }
        }

        public TOuter this[int index] {
            get { lock (_lock) return _items[index]; }
            set { throw readOnly(); }
        }

        /// <summary>
        /// An item that is not a TInner (or null) is not in the list.
        /// </summary>
        public int IndexOf(TOuter item) {
            if (!(item is TInner inner))
                return -1;
            lock (_lock) return _items.IndexOf(inner);
        }

        public bool Contains(TOuter item) {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(TOuter[] array, int arrayIndex) {
            if (array == null)
                throw new ArgumentNullException("array");
            var items = ToArray();
            Array.Copy(items, 0, array, arrayIndex, items.Length);
        }

        public IEnumerator<TOuter> GetEnumerator() {
            return ((IEnumerable<TOuter>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public void Add(TOuter item) { throw readOnly(); }
        public void Insert(int index, TOuter item) { throw readOnly(); }
        public bool Remove(TOuter item) { throw readOnly(); }
        public void RemoveAt(int index) { throw readOnly(); }
        public void Clear() { throw readOnly(); }

        #endregion

        private static NotSupportedException readOnly() {
            return new NotSupportedException("The list is read-only; change it through InnerList.");
        }

        /// <summary>
        /// Raised outside the lock, so a handler may read the list.
        /// </summary>
        private void raise(NotifyCollectionChangedEventArgs e, bool always) {
            if (!always && !_eventsEnabled)
                return;

            var propertyChanged = PropertyChanged;
            if (propertyChanged != null) {
                // A replace keeps the count.
                if (e.Action != NotifyCollectionChangedAction.Replace)
                    propertyChanged(this, new PropertyChangedEventArgs(CountPropertyName));
                propertyChanged(this, new PropertyChangedEventArgs(IndexerPropertyName));
            }

            var collectionChanged = CollectionChanged;
            if (collectionChanged != null)
                collectionChanged(this, e);
        }

        public override string ToString() {
            return "ObservableList[count=" + Count + "]";
        }

        /// <summary>
        /// Edits the items and raises the matching notice.
        /// </summary>
        private class InnerListImpl : IList<TInner> {
            private readonly ObservableList<TInner, TOuter> _owner;

            public InnerListImpl(ObservableList<TInner, TOuter> owner) {
                _owner = owner;
            }

            private List<TInner> Items { get { return _owner._items; } }
            private object Lock { get { return _owner._lock; } }

            public TInner this[int index] {
                get { lock (Lock) return Items[index]; }
                set {
                    TInner old;
                    lock (Lock) {
                        old = Items[index];
                        Items[index] = value;
                    }
                    _owner.raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, (object)value, (object)old, index), false);
                }
            }

            public int Count {
                get { lock (Lock) return Items.Count; }
            }

            public bool IsReadOnly {
                get { return false; }
            }

            public void Add(TInner item) {
                int index;
                lock (Lock) {
                    index = Items.Count;
                    Items.Add(item);
                }
                _owner.raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, (object)item, index), false);
            }

            public void Insert(int index, TInner item) {
                lock (Lock) Items.Insert(index, item);
                _owner.raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, (object)item, index), false);
            }

            public bool Remove(TInner item) {
                int index;
                lock (Lock) {
                    index = Items.IndexOf(item);
                    if (index < 0)
                        return false;
                    Items.RemoveAt(index);
                }
                _owner.raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, (object)item, index), false);
                return true;
            }

            public void RemoveAt(int index) {
                TInner item;
                lock (Lock) {
                    item = Items[index];
                    Items.RemoveAt(index);
                }
                _owner.raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, (object)item, index), false);
            }

            public void Clear() {
                lock (Lock) Items.Clear();
                _owner.raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), false);
            }

            public int IndexOf(TInner item) {
                lock (Lock) return Items.IndexOf(item);
            }

            public bool Contains(TInner item) {
                lock (Lock) return Items.Contains(item);
            }

            public void CopyTo(TInner[] array, int arrayIndex) {
                lock (Lock) Items.CopyTo(array, arrayIndex);
            }

            /// <summary>
            /// Enumerates a copy, so the owner may edit the list inside its own loop over it.
            /// </summary>
            public IEnumerator<TInner> GetEnumerator() {
                TInner[] items;
                lock (Lock) items = Items.ToArray();
                return ((IEnumerable<TInner>)items).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }
        }
    }
}
