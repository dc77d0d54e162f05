/*
 * Holds a list of values rendered as one dialect parameter per value, separated by commas, with
 * every value using the same data type. Values are added through the exposed Values list, and the
 * expression counts as empty while that list holds nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class ValuesExpression : ISqlFragment
    {
        private IList<object> _array = new List<object>();
        private string _separator = ",";
        private DataType _type = DataType.String;

        public ValuesExpression()
        {
        }

        public ValuesExpression(DataType valueType, string separator)
        {
            _type = valueType;
            _separator = separator;
        }

        public bool IsEmpty
        {
            get { return _array.Count == 0; }
        }

        public string Separator
        {
            get { return _separator; }
            set { _separator = value; }
        }

        public DataType ValueType
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Returns the live list, so callers add or remove values directly.
        /// </summary>
        public IList<object> Values
        {
            get { return _array; }
        }

        #region ISqlFragment メンバ

        /// <summary>
        /// The method is virtual, so a subclass can change how the list is rendered.
        /// </summary>
        public virtual void AddSql(StringBuilder sql,
            ISqlStatement statement, ISqlDialect dialect)
        {
            // For example, [1,2,3] adds three parameters with commas between them, and an empty
            // list writes nothing, which is the case IsEmpty reports.
            for (int i = 0; i < _array.Count; i ++)
            {
                if (i > 0)
                {
                    sql.Append(',');
                }
                dialect.AddParameter(sql, statement, _array[i], _type);
            }
        }

        #endregion

        /// <summary>
        /// Gives debug text of the type and the raw values, for example String[a,b].
        /// </summary>
        public override string ToString()
        {
            StringBuilder buff = new StringBuilder();
            buff.Append(ValueType).Append('[');
            for (int i = 0; i < _array.Count; i ++)
            {
                if (i > 0)
                {
                    buff.Append(',');
                }
                buff.Append(_array[i]);
            }
            buff.Append(']');
            return buff.ToString();
        }
    }
}
