/*
 * Wraps a CriteriaBuilder so that an input holding a list produces one criteria per item, combined
 * with the given operator. Any other input value goes to the wrapped builder as a single criteria.
 * For example, a list of two values with OR gives two criteria on the same column, joined by OR.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class ListCriteriaBuilder : ICriteriaBuilder
    {
        private CriteriaBuilder _builder;
        private CriteriaCollection.Op _operator;

        public ListCriteriaBuilder(CriteriaBuilder builder, CriteriaCollection.Op op)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }
            _operator = op;
            _builder = builder;
        }

        public override string ToString()
        {
            return _builder + "...";
        }

        public ICriteria Build(IPropertyAccessor inputs)
        {
            object value;
            if (!inputs.TryGetValue(_builder.InputName, out value))
            {
                return null;
            }

            // A string does not implement IList, so a string value takes the single-criteria path.
            var list = value as IList;
            if (list != null)
            {
                // build CriteriaCollection
                CriteriaCollection col = new CriteriaCollection();
                col.Operator = _operator;
                foreach (object item in list)
                {
                    // Each item goes through the wrapped builder's blank-text and SkipEmpty rules,
                    // and items that produce nothing are dropped.
                    ICriteria criteria = _builder.Build(item);
                    if (criteria != null && !criteria.IsEmpty)
                    {
                        col.Add(criteria);
                    }
                }
                // Returns null for an empty list or when every item was dropped.
                return col.Count > 0 ? col : null;
            }
            // build Criteria
            return _builder.Build(value);
        }
    }
}
