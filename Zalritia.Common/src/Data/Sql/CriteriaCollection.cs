/*
 * Groups criteria under one AND or OR operator and renders them as a single condition. When there
 * are several members, each non-empty one is wrapped in parentheses and joined with the operator,
 * so nested groups keep their precedence. Because the collection is itself an ICriteria,
 * collections can nest. Empty members stay in the list but are ignored by IsEmpty and by the
 * multi-member rendering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class CriteriaCollection : IEnumerable<ICriteria>, ISqlFragment, ICriteria
    {
        /// <summary>
        /// AND is the default combining operator.
        /// </summary>
        public CriteriaCollection()
            : this(Op.And)
        {
        }

        private IList<ICriteria> _list = new List<ICriteria>();

        public CriteriaCollection(Op op)
        {
            Operator = op;
        }

        /// <summary>
        /// Returns true when the list is empty or when every member is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (_list.Count == 0)
                {
                    return true;
                }
                foreach (ICriteria c in _list)
                {
                    if (!c.IsEmpty)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public Op Operator { get; set; }

        public int Count
        {
            get { return _list.Count; }
        }

        public ICriteria this[int index]
        {
            get { return _list[index]; }
            set
            {
                // Null members are rejected here and in Add, so the rendering loops never meet a
                // null.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _list[index] = value;
            }
        }

        public void Add(ICriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException("criteria");
            }
            _list.Add(criteria);
        }

        public void AddRange(IEnumerable<ICriteria> list)
        {
            // Unlike Add, AddRange skips null items instead of throwing.
            foreach (ICriteria criteria in list)
            {
                if (criteria != null)
                {
                    Add(criteria);
                }
            }
        }

        public void Clear()
        {
            _list.Clear();
        }

        public void RemoveAt(int index)
        {
            _list.RemoveAt(index);
        }

        /// <summary>
        /// Provides debug text only: every member is joined without parentheses, including empty
        /// ones.
        /// </summary>
        public override string ToString()
        {
            var buff = new StringBuilder();
            foreach (ICriteria c in _list)
            {
                if (buff.Length > 0)
                {
                    buff.Append(Operator == Op.Or ? " OR " : " AND ");
                }
                buff.Append(c);
            }
            return buff.ToString();
        }

        // IEnumerable<ICriteria>

        public IEnumerator<ICriteria> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // ISqlFragment

        public void AddSql(StringBuilder sql,
            ISqlStatement statement, ISqlDialect dialect)
        {
            bool prefix = true;
            // With zero members nothing is written. A single member is rendered bare, with no
            // parentheses and no emptiness check.
            switch (Count)
            {
                case 0:
                    break;
                case 1:
                    this[0].AddSql(sql, statement, dialect);
                    break;
                default:
                    // prefix stays true until the first non-empty member, so no leading operator
                    // is written: with OR, members A, empty, B give "(A) OR (B)".
                    foreach (ICriteria c in _list)
                    {
                        if (!c.IsEmpty)
                        {
                            if (prefix) prefix = false;
                            else sql.Append(Operator == Op.Or ? " OR " : " AND ");
                            sql.Append('(');
                            c.AddSql(sql, statement, dialect);
                            sql.Append(')');
                        }
                    }
                    break;
            }
        }

        public enum Op
        {
            And,
            Or
        }
    }
}
