/*
 * Holds an ordered list of SortColumn items, rendered as a comma-separated ORDER BY list. Toggle
 * either flips the direction of the leading column or moves a column to the front as ascending,
 * and can cap the list length. Equality compares the items pairwise in order. AsReadOnly wraps the
 * same underlying list, so later changes made through the original show in the wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class SortColumnCollection : IEnumerable<SortColumn>, ISqlFragment, ISqlTextFragment
    {
        /// <summary>
        /// This list may be shared with the wrapper returned by AsReadOnly.
        /// </summary>
        private readonly IList<SortColumn> _list;

        public SortColumnCollection()
        {
            _list = new List<SortColumn>();
        }

        public SortColumnCollection(SortColumnCollection src)
        {
            if (src == null)
            {
                throw new ArgumentNullException("src");
            }
            // Only the list is copied; the SortColumn objects are shared, so flipping Asc through
            // Toggle on one collection's head also changes it in the other.
            _list = new List<SortColumn>(src._list);
        }

        private SortColumnCollection(IList<SortColumn> list)
        {
            _list = list;
        }

        public SortColumnCollection AsReadOnly()
        {
            // When _list is a List, it is wrapped read-only, and insert or remove calls on the
            // result then throw NotSupportedException. A collection that is already a wrapper
            // returns itself. Toggle on the head still flips Asc, because that changes the item
            // and not the list.
            List<SortColumn> list = _list as List<SortColumn>;
            return list != null ? new SortColumnCollection(list.AsReadOnly()) : this;
        }

        public bool IsEmpty
        {
            get
            {
                if (_list.Count == 0)
                {
                    return true;
                }
                foreach (SortColumn c in _list)
                {
                    if (!c.IsEmpty)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public SortColumn this[int index]
        {
            get { return _list[index]; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _list[index] = value;
            }
        }

        /// <summary>
        /// A max of zero or less means no cap; for example, [a,b,c] with AddHead(d,3) becomes
        /// [d,a,b].
        /// </summary>
        public void AddHead(SortColumn column, int max)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }
            _list.Insert(0, column);

            if (max > 0)
            {
                while (_list.Count > max)
                {
                    _list.RemoveAt(_list.Count - 1);
                }
            }
        }

        /// <summary>
        /// This overload always adds without a cap.
        /// </summary>
        public void AddHead(string column, bool asc)
        {
            AddHead(new SortColumn(column, asc), 0);
        }

        public void AddTail(SortColumn column)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }
            _list.Add(column);
        }

        public void AddTail(string column, bool asc)
        {
            AddTail(new SortColumn(column, asc));
        }

        /// <summary>
        /// For example, with [a ASC, b DESC], Toggle("b",2) gives [b ASC, a ASC], and calling
        /// Toggle("b",2) again gives [b DESC, a ASC].
        /// </summary>
        public void Toggle(string column, int max)
        {
            // A match at the head is flipped in place, with no capping and no duplicate removal.
            if (_list.Count > 0 && string.Equals(column, _list[0].Column))
            {
                _list[0].Asc = !_list[0].Asc;
                return;
            }
            // The loop runs backwards so that RemoveAt does not skip items; every entry for the
            // column is removed.
            for (int i = Count - 1; i >= 0; -- i)
            {
                if (string.Equals(column, _list[i].Column))
                {
                    _list.RemoveAt(i);
                }
            }
            // A column moved to the front always starts ascending.
            AddHead(new SortColumn(column, true), max);
        }

        public void Clear()
        {
            _list.Clear();
        }

        public void RemoveAt(int index)
        {
            _list.RemoveAt(index);
        }

        public override string ToString()
        {
            StringBuilder buff = new StringBuilder();
            foreach (SortColumn sort in _list)
            {
                if (buff.Length > 0)
                {
                    buff.Append(',');
                }
                buff.Append(sort);
            }
            return buff.ToString();
        }

        /// <summary>
        /// The hash depends on order, which matches Equals comparing items position by position.
        /// </summary>
        public override int GetHashCode()
        {
            const int prime = 31;
            int result = 1;
            foreach (SortColumn sort in _list)
            {
                result = prime * result + (sort == null ? 0 : sort.GetHashCode());
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            SortColumnCollection other = obj as SortColumnCollection;
            if (other == null)
            {
                return false;
            }
            if (this == other)
            {
                return true;
            }
            int len = _list.Count;
            if (len != other._list.Count)
            {
                return false;
            }
            for (int i = 0; i < len; ++i)
            {
                // No item can be null here, because AddHead, AddTail and the indexer all reject
                // null.
                if (!_list[i].Equals(other._list[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public IEnumerator<SortColumn> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region ISqlFragment メンバ

        void ISqlFragment.AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect)
        {
            AddSql(sql, dialect);
        }

        #endregion

        /// <summary>
        /// Empty items are skipped, and a comma is written only between items that are actually
        /// written: [a ASC, empty, b DESC] gives a, then b, separated by one comma.
        /// </summary>
        public void AddSql(StringBuilder sql, ISqlDialect dialect)
        {
            bool prefix = true;
            foreach (SortColumn c in _list)
            {
                if (c.IsEmpty)
                {
                    continue;
                }
                if (prefix)
                {
                    prefix = false;
                }
                else 
                {
                    sql.Append(',');
                }
                c.AddSql(sql, dialect);
            }
        }
    }
}
