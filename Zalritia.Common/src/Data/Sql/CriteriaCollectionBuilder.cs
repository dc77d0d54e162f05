/*
 * Combines child criteria builders under one AND or OR operator. Build runs each child against the
 * same inputs, keeps the non-null and non-empty results in a new CriteriaCollection, and returns
 * null when none remain, so a group with no values drops out of the enclosing condition.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class CriteriaCollectionBuilder : ICriteriaBuilder
    {
        /// <summary>
        /// Children are kept in the order they were added, and that order carries into the rendered
        /// condition.
        /// </summary>
        private IList<ICriteriaBuilder> _list = new List<ICriteriaBuilder>();

        public CriteriaCollectionBuilder(CriteriaCollection.Op op)
        {
            Operator = op;
        }

        public CriteriaCollection.Op Operator
        {
            get; set;
        }

        /// <summary>
        /// Returns this so that calls can be chained.
        /// </summary>
        public CriteriaCollectionBuilder Add(ICriteriaBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }
            _list.Add(builder);
            return this;
        }

        public override string ToString()
        {
            StringBuilder buff = new StringBuilder();
            foreach (ICriteriaBuilder builder in _list)
            {
                if (buff.Length > 0)
                {
                    buff.Append(Operator == CriteriaCollection.Op.Or ? " OR " : " AND ");
                }
                buff.Append(builder);
            }
            return buff.ToString();
        }

        public ICriteria Build(IPropertyAccessor inputs)
        {
            CriteriaCollection c = new CriteriaCollection();
            c.Operator = Operator;
            foreach (ICriteriaBuilder builder in _list)
            {
                ICriteria crit = builder.Build(inputs);
                if (crit != null && !crit.IsEmpty)
                {
                    c.Add(crit);
                }
            }
            // Returns null instead of an empty collection, so that parent builders can skip the
            // group.
            return c.Count > 0 ? c : null;
        }
    }
}
