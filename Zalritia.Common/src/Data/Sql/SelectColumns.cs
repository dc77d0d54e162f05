/*
 * Produces the select-column list for one table schema. It works both as a statement fragment and
 * as a dialect-only text fragment, and both paths call DataContextImpl.AddSelectColumns with the
 * schema, the columns and the optional Alias. The single-argument constructor lists every column
 * of the schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Data.Schema;

namespace Zalritia.Common.Data.Sql
{
    public class SelectColumns : ISqlFragment, ISqlTextFragment
    {
        private ITableSchema _schema;

        /// <summary>
        /// The sequence is held as given, not copied, and is enumerated afresh on each render.
        /// </summary>
        private IEnumerable<string> _columns;

        /// <summary>
        /// The column names are a lazy projection of schema.Columns, so they reflect the schema
        /// each time they are enumerated.
        /// </summary>
        public SelectColumns(ITableSchema schema)
            : this(schema, Enumerable.Select<IColumnSchema, string>(schema.Columns, delegate (IColumnSchema c) { return c.Name; }))
        {
        }

        public SelectColumns(ITableSchema schema, IEnumerable<string> columns)
        {
            if (schema == null)
            {
                throw new ArgumentNullException("schema");
            }
            if (columns == null)
            {
                throw new ArgumentNullException("columns");
            }
            _schema = schema;
            _columns = columns;
        }

        /// <summary>
        /// Always reports false, even when no columns are listed.
        /// </summary>
        public bool IsEmpty
        {
            get { return false; }
        }

        public string Alias { get; set; }

        #region ISqlFragment メンバ

        public void AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect)
        {
            DataContextImpl.AddSelectColumns(sql, _schema, _columns, dialect, Alias);
        }

        #endregion

        #region ISqlTextFragment メンバ

        /// <summary>
        /// This overload lets the list be bound through CompiledSql.Compiler.SetSql, where it is
        /// rendered once at compile time.
        /// </summary>
        public void AddSql(StringBuilder sql, ISqlDialect dialect)
        {
            DataContextImpl.AddSelectColumns(sql, _schema, _columns, dialect, Alias);
        }

        #endregion

        /// <summary>
        /// Gives a debug view: the raw names joined by commas, with no alias or dialect formatting.
        /// </summary>
        public override string ToString()
        {
            var buff = new StringBuilder();
            foreach (string column in _columns)
            {
                if (buff.Length > 0)
                {
                    buff.Append(',');
                }
                buff.Append(column);
            }
            return buff.ToString();
        }

    }
}
