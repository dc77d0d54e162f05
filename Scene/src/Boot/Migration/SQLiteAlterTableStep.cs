/*
 * Rebuilds a SQLite table under a new definition, all through the passed data context. Migrate
 * drops any leftover temp table and creates the new table as Table + "_tmp" by putting that name
 * in place of {0}. It then copies the rows, checks the copy, drops the old indexes and table,
 * renames the temp table to the old name and runs the post-create SQL. By default every old column
 * is copied by name, so each must exist in the new table unless a subclass overrides
 * InitInsertColumns or MigrateData. A failed check logs a fatal entry and throws before anything
 * old is dropped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Data.Sql;

namespace Scene.Boot.Migration {
    /// <summary>
    /// First, migrate data with arbitrary logic.
    /// Second, alter table which included columns in old table that has removed in new table.
    /// </summary>
    public class SQLiteAlterTableStep : MigrateLogicBase, IDataMigrationStep {
        private string _table;
        private IDatabase _db;

        /// <summary>
        /// Create statement with {0} where the table name goes: Migrate puts the temp name there,
        /// ToString the real one.
        /// </summary>
        private string _createTable;
        /// <summary>
        /// Empty rather than null, so DropOldTable and the post-create loop do nothing when these
        /// are never set.
        /// </summary>
        private string[] _oldIndexes = new string[0];
        private string[] _postCreateSqls = new string[0];
        
        /// <summary>
        /// The one database object does two jobs: it formats table names, and it is returned as
        /// Dialect for column formatting.
        /// </summary>
        public SQLiteAlterTableStep(SQLiteDatabase db, string table, string newCreateTableWithPlaceHolder) {
            if (table == null) throw new ArgumentNullException("table");
            if (newCreateTableWithPlaceHolder == null) throw new ArgumentNullException("newCreateTableWithPlaceHolder");
            this._db = db;
            this._table = table;
            this._createTable = newCreateTableWithPlaceHolder;
        }

        protected string Table {
            get { return this._table; }
        }

        /// <summary>Names of indexes in old table, that will be dropped before dropping old table.</summary>
        public string[] OldIndexNames {
            protected get { return this._oldIndexes; }
            set {
                if (value == null) throw new ArgumentNullException();
                this._oldIndexes = value;
            }
        }

        /// <summary>SQL text that will be executed after re-creation of the table.</summary>
        public string[] PostCreateSqls {
            protected get { return this._postCreateSqls; }
            set {
                if (value == null) throw new ArgumentNullException();
                this._postCreateSqls = value;
            }
        }

        /// <summary>
        /// Example: Table "Photo" and "CREATE TABLE {0} (...)" create "Photo_tmp" and copy into it.
        /// The order matters. Copy and validation run while the old table still exists, so a throw
        /// leaves the old data in place. The rename can only follow the drop, once the name is
        /// free.
        /// </summary>
        public void Migrate(IDataContext ctxInTx) {
            string tempTableName = Table + "_tmp";
            // A temp table left by an interrupted run would make the create fail; IF EXISTS makes
            // this a no-op otherwise.
            DropTable(ctxInTx, tempTableName);
            var exe = new SqlExecuteStep();
            exe.ExecuteSql(ctxInTx, this._createTable.Replace("{0}", tempTableName));

            Log.Debug("New table created. {0}", tempTableName);

            MigrateData(ctxInTx, tempTableName);

            // Reached only after MigrateData's validation passed.
            DropOldTable(ctxInTx);

            // The new table takes the original name here, so later statements and queries address
            // it as Table.
            string alterTable = string.Format("ALTER TABLE {0} RENAME TO {1}", tempTableName, Table);
            exe.ExecuteSql(ctxInTx, alterTable);
            // Runs after the rename, so these statements see the table under its final name.
            foreach (string sql in PostCreateSqls)
                exe.ExecuteSql(ctxInTx, sql);

            Log.Info("Table {0} migrated.", Table);
        }

        /// <summary>
        /// Builds one INSERT ... SELECT from the two column lists. Example: old columns sysId and
        /// name give INSERT INTO Photo_tmp (sysId,name) SELECT o.sysId,o.name FROM Photo o, with
        /// table and select columns quoted as the dialect formats them. The copy is then validated
        /// against the old table.
        /// </summary>
        protected virtual void MigrateData(IDataContext ctx, string tempTableName) {
            List<string> columnNames = new List<string>();
            List<string> selectColumns = new List<string>();

            // The alias "o" must match the one AppendMigrateTable writes. An override of
            // InitInsertColumns must add to both lists in the same order and count: the n-th name
            // receives the n-th select expression.
            InitInsertColumns(ctx, "o", columnNames, selectColumns);

            var sb = new StringBuilder();
            sb.Append("INSERT INTO ").Append(_db.FormatTable(tempTableName)).Append(" (");
            for (int i = 0, n = columnNames.Count; i < n; i++) {
                string name = columnNames[i];
                if (i > 0) sb.Append(',');
                sb.Append(name);
            }
            sb.Append(") SELECT ");
            for (int i = 0, n = selectColumns.Count; i < n; i++) {
                string column = selectColumns[i];
                if (i > 0) sb.Append(',');
                sb.Append(column);
            }
            sb.Append(" FROM ");
            AppendMigrateTable(sb, "o");

            new SqlExecuteStep().ExecuteSql(ctx, sb.ToString());

            ValidateMigrateData(ctx, tempTableName);
        }

        /// <summary>
        /// Writes the FROM source; an override can add joins that refer to the old table by the
        /// alias.
        /// </summary>
        internal virtual void AppendMigrateTable(StringBuilder sql, string oldTableAlias) {
            sql.Append(Dialect.FormatTable(Table)).Append(" ").Append(oldTableAlias);
        }

        protected virtual void ValidateMigrateData(IDataContext ctx, string tempTableName) {
            ValidateMigrateDataEx(ctx, tempTableName, true);
        }

        /// <summary>
        /// Row counts are always compared. The value check counts join pairs that agree on every
        /// old column, with both NULL counting as equal, and needs that count to equal the old row
        /// count. Example: 3 old rows, 3 new, 2 matched gives "old=3, matched=2" and throws. Two
        /// identical rows in both tables give 4 pairs, which also throws.
        /// </summary>
        internal void ValidateMigrateDataEx(IDataContext ctx, string tempTableName, bool validateValues) {
            int rowCountOld = GetRowCount(ctx, Table);
            int rowCountNew = GetRowCount(ctx, tempTableName);

            if (rowCountOld != rowCountNew) {
                throw OnFatalError("Data migration failed row count doesn't match. table={0}, old={1}, new={2}",
                    Table, rowCountOld, rowCountNew);
            }

            // Only the old table's columns are compared, so columns new to the temp table are
            // ignored.
            if (validateValues) {
                // Compare whole rows included in Base Entity by joining tables.
                var sql = new StringBuilder();
                sql.AppendFormat("SELECT COUNT(*) FROM {0} o INNER JOIN {1} n ON ", Table, tempTableName);
                var columnNames = GetColumnNames(ctx, Table);
                for (int i = 0; i < columnNames.Length; i++) {
                    if (i > 0) sql.Append(" AND ");
                    string colName = columnNames[i];
                    sql.Append("(");
                    sql.Append(Dialect.FormatColumn(colName, "n")).Append('=').Append(Dialect.FormatColumn(colName, "o"));
                    // null-safe equals
                    sql.Append(" OR (");
                    sql.Append(Dialect.FormatColumn(colName, "n")).Append(" IS NULL AND ").Append(Dialect.FormatColumn(colName, "o")).Append(" IS NULL");
                    sql.Append("))");
                }
                int rowCountJoin = GetRowCountBySql(ctx, sql.ToString());
                if (rowCountJoin != rowCountOld) {
                    throw OnFatalError("Data migration failed row id doesn't match. table={0}, old={1}, matched={2}",
                        Table, rowCountOld, rowCountJoin);
                }
            }
        }

        /// <summary>
        /// Logs the format and args as fatal and returns the exception for the caller to throw.
        /// </summary>
        internal Exception OnFatalError(string format, params object[] args) {
            Log.Fatal(format, args);
            return new InvalidOperationException(Zalritia.Common.Util.RxStringUtil.SafeFormat(format, args));
        }

        internal int GetRowCount(IDataContext ctx, string table) {
            return GetRowCountBySql(ctx, string.Format("SELECT COUNT(*) FROM {0}", this._db.FormatTable(table)));
        }

        /// <summary>
        /// Reads the first column of the first row as a 32-bit integer; a result with no row gives
        /// 0.
        /// </summary>
        internal int GetRowCountBySql(IDataContext ctx, string sql) {
            return ctx.Execute<int>(
              delegate(ISqlStatement s, ISqlDialect d) {
                  s.Sql = sql;
                  using (var reader = s.ExecuteReader()) {
                      if (reader.Read())
                          return reader.GetInt32(0);
                      return 0;
                  }
              });
        }

        protected ISqlDialect Dialect {
            get { return this._db; }
        }

        protected virtual void InitInsertColumns(IDataContext ctx, string oldTableAlias, List<string> columnNames, List<string> selectColumns) {
            AddOldColumns(ctx, oldTableAlias, columnNames, selectColumns);
        }

        protected void AddOldColumns(IDataContext ctx, string oldTableAlias, List<string> columnNames, List<string> selectColumns) {
            foreach (var col in GetColumnNames(ctx, Table)) {
                columnNames.Add(col);
                selectColumns.Add(Dialect.FormatColumn(col, oldTableAlias));
            }
        }

        /// <summary>
        /// LIMIT 0 returns no rows; the names come from the reader's column metadata, which the
        /// result still carries.
        /// </summary>
        internal string[] GetColumnNames(IDataContext ctx, string table) {
            return ctx.Execute<string[]>(
              delegate(ISqlStatement s, ISqlDialect d) {
                  s.Sql = string.Format("SELECT * FROM {0} LIMIT 0", this._db.FormatTable(table));
                  using (var reader = s.ExecuteReader()) {
                      reader.Read();
                      var list = new string[reader.FieldCount];
                      for (int i = 0; i < list.Length; i++) {
                          list[i] = reader.GetName(i);
                      }
                      return list;
                  }
              });
        }

        /// <summary>
        /// Indexes go first, then the table; names not present are skipped by IF EXISTS.
        /// </summary>
        protected virtual void DropOldTable(IDataContext ctx) {
            foreach (var index in OldIndexNames) {
                DropIndex(ctx, index);
            }
            DropTable(ctx, Table);
        }

        protected void DropTable(IDataContext ctx, string name) {
            string sql = string.Format("DROP TABLE IF EXISTS {0}", this._db.FormatTable(name));
            var exe = new SqlExecuteStep();
            exe.ExecuteSql(ctx, sql);
        }

        protected void DropIndex(IDataContext ctx, string name) {
            string sql = string.Format("DROP INDEX IF EXISTS {0}", name);
            var exe = new SqlExecuteStep();
            exe.ExecuteSql(ctx, sql);
        }

        /// <summary>
        /// Shows the create statement with the final table name in place of {0}.
        /// </summary>
        public override string ToString() {
            return string.Format(this._createTable, this._table);
        }
    }
}
