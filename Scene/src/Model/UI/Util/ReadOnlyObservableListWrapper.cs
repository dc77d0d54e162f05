using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Scene.Model.UI.Util {
    /// <summary>
    /// A read-only view of an observable list of TIn as one of TOut. It reads through to the
    /// wrapped list and passes its notices on with itself as sender, so the owner can hand out
    /// this view without giving access to the list it edits.
    /// </summary>
    public class ReadOnlyObservableListWrapper<TIn, TOut> : ReadOnlyListWrapper<TIn, TOut>, IReadOnlyObservableList<TOut> where TIn : TOut {
        private readonly IReadOnlyObservableList<TIn> _list;

        public ReadOnlyObservableListWrapper(IReadOnlyObservableList<TIn> list)
            : base(list) {
            _list = list;
            _list.CollectionChanged += onCollectionChanged;
            _list.PropertyChanged += onPropertyChanged;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        private void onCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            var handler = CollectionChanged;
            if (handler != null)
                handler(this, e);
        }

        private void onPropertyChanged(object sender, PropertyChangedEventArgs e) {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, e);
        }

        public bool TryGetByIndex(int index, out TOut value) {
            TIn item;
            if (_list.TryGetByIndex(index, out item)) {
                value = item;
                return true;
            }
            value = default(TOut);
            return false;
        }

        public TOut[] ToArray() {
            var items = _list.ToArray();
            var array = new TOut[items.Length];
            for (int i = 0; i < items.Length; i++)
                array[i] = items[i];
            return array;
        }

        /// <summary>
        /// Copies a snapshot, so a change made meanwhile cannot overrun the array.
        /// </summary>
        public override void CopyTo(TOut[] array, int arrayIndex) {
            if (array == null)
                throw new ArgumentNullException("array");
            var items = ToArray();
            Array.Copy(items, 0, array, arrayIndex, items.Length);
        }

        public override string ToString() {
            return "ReadOnlyObservableListWrapper[" + _list + "]";
        }
    }
}
