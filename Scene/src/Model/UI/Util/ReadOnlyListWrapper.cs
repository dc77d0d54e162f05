using System;
using System.Collections;
using System.Collections.Generic;

namespace Scene.Model.UI.Util {
    /// <summary>
    /// A read-only view of a list of TIn as a list of TOut. It reads through to the wrapped list,
    /// so it always shows the list's current items; edits go to the wrapped list.
    /// </summary>
    public class ReadOnlyListWrapper<TIn, TOut> : IList<TOut> where TIn : TOut {
        private readonly IList<TIn> _list;

        public ReadOnlyListWrapper(IList<TIn> list) {
            if (list == null)
                throw new ArgumentNullException("list");
            _list = list;
        }

        public TOut this[int index] {
            get { return _list[index]; }
            set { throw readOnly(); }
        }

        public int Count {
            get { return _list.Count; }
        }

        public bool IsReadOnly {
            get { return true; }
        }

        /// <summary>
        /// An item that is not a TIn (or null) is not in the list.
        /// </summary>
        public int IndexOf(TOut item) {
            return item is TIn inner ? _list.IndexOf(inner) : -1;
        }

        public bool Contains(TOut item) {
            return IndexOf(item) >= 0;
        }

        public virtual void CopyTo(TOut[] array, int arrayIndex) {
            if (array == null)
                throw new ArgumentNullException("array");
            if (arrayIndex < 0 || arrayIndex + _list.Count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");
            for (int i = 0; i < _list.Count; i++)
                array[arrayIndex + i] = _list[i];
        }

        public IEnumerator<TOut> GetEnumerator() {
            foreach (var item in _list)
                yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public void Add(TOut item) { throw readOnly(); }
        public void Insert(int index, TOut item) { throw readOnly(); }
        public bool Remove(TOut item) { throw readOnly(); }
        public void RemoveAt(int index) { throw readOnly(); }
        public void Clear() { throw readOnly(); }

        private static NotSupportedException readOnly() {
            return new NotSupportedException("The list is read-only.");
        }

        public override string ToString() {
            return "ReadOnlyListWrapper[count=" + _list.Count + "]";
        }
    }
}
