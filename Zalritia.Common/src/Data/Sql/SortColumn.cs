/*
 * Represents one ORDER BY item, a column name and a direction, rendered as the dialect-formatted
 * column followed by ASC or DESC. An item with no column writes nothing. Equality and hashing use
 * both column and direction, so SortColumnCollection can compare sort orders by value.
 */
using System;
using System.Text;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class SortColumn : ISqlFragment, ISqlTextFragment
    {
        /// <summary>
        /// A default instance has a null Column, so it is empty, and Asc is false, so it sorts
        /// descending once a column is set.
        /// </summary>
        public SortColumn()
        {
        }

        public SortColumn(string column, bool asc)
        {
            Column = column;
            Asc = asc;
        }

        public bool IsEmpty
        {
            get { return string.IsNullOrEmpty(Column); }
        }

        public string Column { get; set; }

        public bool Asc { get; set; }

        public override string ToString()
        {
            return Column + (Asc ? " ASC" : " DESC");
        }

        public override int GetHashCode()
        {
            const int prime = 31;
            int result = 1;
            // For example, Asc true and a null Column give 31*1+1 = 32, then 31*32+0 = 992.
            result = prime * result + (Asc ? 1 : 0);
            result = prime * result + ((Column == null) ? 0 : Column.GetHashCode());
            return result;
        }

        public override bool Equals(object obj)
        {
            SortColumn other = obj as SortColumn;
            if (other == null)
            {
                return false;
            }
            // SortColumn does not overload ==, so this is a reference-identity shortcut.
            if (this == other)
            {
                return true;
            }
            return Asc == other.Asc && Column == other.Column;
        }

        #region ISqlFragment メンバ

        /// <summary>
        /// The statement is not needed because a sort column adds no parameters.
        /// </summary>
        void ISqlFragment.AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect)
        {
            AddSql(sql, dialect);
        }

        #endregion

        public void AddSql(StringBuilder sql, ISqlDialect dialect)
        {
            // An empty column writes nothing at all, and the collection also skips it before
            // writing a separator.
            if (IsEmpty)
            {
                return;
            }
            sql.Append(dialect.FormatColumn(Column)).Append(Asc ? " ASC" : " DESC");
        }
    }
}
