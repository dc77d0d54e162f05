/*
 * Represents one column comparison (column, operator, value, data type and date precision) and
 * writes no SQL itself: rendering is handed to the dialect's AddSql, which receives this object.
 */
using System.Text;

namespace Zalritia.Common.Data.Sql
{
    public class Criteria : ICriteria, ISqlFragment
    {
        public Criteria()
        {
            // Equal is the default operator, while the other properties keep their type defaults.
            Operator = Op.Equal;
        }

        public string Column { get; set; }

        public Op Operator { get; set; }

        public object Value { get; set; }

        public DataType DataType { get; set; }

        public DatePrecision DatePrecision { get; set; }

        public override string ToString()
        {
            return Column + " " + Operator + " " + Value;
        }

        // ISqlFragment

        bool ISqlFragment.IsEmpty
        {
            // A criteria with no column counts as empty, so CriteriaCollection skips it when
            // rendering.
            get { return string.IsNullOrEmpty(Column); }
        }

        void ISqlFragment.AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect)
        {
            dialect.AddSql(sql, statement, this);
        }

        public enum Op
        {
            Equal,
            NotEqual,
            GreaterThan,
            GreaterEqual,
            LessThan,
            LessEqual,
            Like
        }
    }
}
