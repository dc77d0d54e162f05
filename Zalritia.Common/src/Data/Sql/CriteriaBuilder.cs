/*
 * Builds a Criteria from one input value, or returns null when that value should produce no
 * condition. Build(inputs) looks up InputName and passes the value on, and Build(value) normalises
 * blank text and applies SkipEmpty. The defaults are the Equal operator, the String data type,
 * millisecond precision and skipping empty values.
 */
using System;
using Zalritia.Common.Util;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class CriteriaBuilder : ICriteriaBuilder
    {
        public CriteriaBuilder()
        {
            Operator = Criteria.Op.Equal;
            DataType = DataType.String;
            DatePrecision = DatePrecision.Millisecond;
            SkipEmpty = true;
        }

        public string InputName { get; set; }

        public Criteria.Op Operator { get; set; }

        public string Column { get; set; }

        public DataType DataType { get; set; }

        public DatePrecision DatePrecision { get; set; }

        public bool SkipEmpty { get; set; }

        public override string ToString()
        {
            return Column + " " + Operator + " " + InputName;
        }

        public ICriteria Build(IPropertyAccessor inputs)
        {
            if (string.IsNullOrEmpty(InputName))
            {
                // InputName is required, and the check runs before any lookup.
                throw RxTypeUtil.GetNoPropertyException("InputName");
            }
            object value;
            // An input that is absent altogether gives null, even when SkipEmpty is false.
            if (!inputs.TryGetValue(InputName, out value))
            {
                return null;
            }
            return Build(value);
        }

        internal ICriteria Build(object value)
        {
            if (string.IsNullOrEmpty(Column))
            {
                throw RxTypeUtil.GetNoPropertyException("Column");
            }

            // Only non-string data types treat whitespace-only text as null: "  " for a numeric
            // column becomes null and, with SkipEmpty, yields no criteria. For a String column, ""
            // is not null, so it still produces a criteria.
            var text = value as string;
            if (text != null && !DataUtil.IsString(DataType))
            {
                text = text.Trim();
                if (text.Length == 0)
                {
                    value = null;
                }
            }

            // With SkipEmpty off, a null or DBNull value still yields a Criteria whose Value is
            // that null.
            if (SkipEmpty && RxTypeUtil.IsNullOrDbNull(value))
            {
                return null;
            }

            return new Criteria
            {
                Column = Column,
                DataType = DataType,
                Operator = Operator,
                Value = value,
                DatePrecision = DatePrecision
            };
        }
    }
}
