/*
 * Wraps one lazily opened connection from an IDatabase and runs table-level load, insert, update
 * and delete against it, building SQL text through the database acting as ISqlDialect. Every
 * command comes from CreateStatement, which attaches the current transaction and the read-only
 * flag. One transaction slot is shared by two modes: a real IDbTransaction for writes, or a plain
 * marker object for read-only work. A nesting counter lets callers pair Begin with Commit,
 * Rollback or End, and only the outermost pair opens or finishes the transaction. Dispose rolls
 * back any open write transaction and closes the connection.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

#endregion

namespace Zalritia.Common.Data.Impl {
    public class DataContextImpl : IDataContext {
        #region Static

        private static readonly ILogger                        LOG     = LoggerFactory.GetLogger(typeof(DataContextImpl));
        private static readonly ILogger                        SQL_LOG = LoggerFactory.GetLogger("Zalritia.Common.Data.SQL");
        #endregion

        #region Variables
        /// <summary>
        /// Set once in the constructor and never null; it supplies connections, dialect formatting
        /// and exception translation.
        /// </summary>
        private IDatabase   _database;
        /// <summary>
        /// Opened on first use by EnsureConnection and shared by every statement until Dispose
        /// clears it.
        /// </summary>
        private IDbConnection    _connection;
        /// <summary>
        /// Holds the IDbTransaction of a write transaction, or a bare object marking a read-only
        /// one; null when neither is open or after a rollback.
        /// </summary>
        private object      _tx;
        /// <summary>
        /// Depth of nested Begin calls; the outermost Begin resets it to 0 before incrementing, so
        /// a single Begin leaves it at 1.
        /// </summary>
        private int         _txNestLevel;
        /// <summary>
        /// Tells which meaning _tx has; checkNotInTx and checkNotReadOnly use it to keep the two
        /// modes from mixing.
        /// </summary>
        private bool        _readOnly;
        #endregion

        #region Construction & Destruction
        public DataContextImpl(IDatabase database) {
            if (database == null) {
                throw new ArgumentNullException("database");
            }
            _database = database;
        }
        /// <summary>
        /// Runs only if Dispose() was never called; Dispose(false) logs a warning before releasing.
        /// </summary>
        ~DataContextImpl() {
            Dispose(false);
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// State is reset and fields are nulled before Rollback and Close, so a second Dispose
        /// finds nothing left to release; failures are logged rather than thrown.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposing) {
                LOG.Warn("Dispose of DataContext is called by finalize");
            }
            _txNestLevel = 0;
            _readOnly = false;
            if (_tx != null) {
                // A read-only marker is not an IDbTransaction, so the cast yields null and no
                // rollback is attempted for it.
                IDbTransaction tx = _tx as IDbTransaction;
                _tx = null;
                if (tx != null) {
                    try {
                        tx.Rollback();
                    } catch (Exception ex) {
                        LogUtil.Warn(LOG, ex, "Failed to rollback transaction.");
                    }
                }
            }
            if (_connection != null) {
                IDbConnection con = _connection;
                _connection = null;
                try {
                    con.Close();
                } catch (Exception ex) {
                    LogUtil.Warn(LOG, ex, "Failed to close connection.");
                }
            }
        }
        #endregion

        /// <summary>
        /// Opens at most once; later calls return the same connection, which keeps all statements
        /// on the connection that owns _tx.
        /// </summary>
        protected virtual IDbConnection EnsureConnection() {
            if (_connection == null) {
                _connection = _database.OpenConnection();
            }
            return _connection;
        }
        protected IDatabase Database {
            get { return _database; }
        }
        protected virtual ISqlStatement CreateStatement() {
            IDbCommand cmd = EnsureConnection().CreateCommand();
            // A read-only marker casts to null here, so read-only statements run with no database
            // transaction attached.
            cmd.Transaction = _tx as IDbTransaction;
            return Database.CreateStatement(cmd, _readOnly);
        }

        #region ReadOnly Transaction


        /// <summary>
        /// Fails if a write transaction is open. Nested calls only deepen the count: Begin, Begin
        /// gives level 2; End gives 1; a second End gives 0 and clears the marker.
        /// </summary>
        public void BeginReadOnlyTransaction() {
            checkNotInTx();
            // Opens the connection now, so the read-only scope starts with a connection already in
            // place.
            EnsureConnection();
            if (_tx == null) {
                _tx = new object();
                _txNestLevel = 0;
                _readOnly = true;
            }
            _txNestLevel++;
        }

        /// <summary>
        /// Also rejects calls while a write transaction is open; with no scope open the level is 0
        /// and it throws.
        /// </summary>
        public void EndReadOnlyTransaction() {
            checkNotInTx();
            if (_txNestLevel == 0) {
                throw new InvalidOperationException("Transaction is not in progress.");
            }
            _txNestLevel--;
            if (_txNestLevel == 0) {
                _tx = null;
            }
        }
        /// <summary>
        /// A write transaction is open when _tx is set and the read-only flag is off.
        /// </summary>
        private void checkNotInTx() {
            if (_tx != null && !_readOnly) {
                throw new InvalidOperationException("in transaction");
            }
        }
        #endregion

        #region Transaction
        /// <summary>
        /// Fails inside a read-only scope. Only the outermost call starts a database transaction;
        /// nested calls share it and add one level.
        /// </summary>
        public void BeginTransaction() {
            checkNotReadOnly();

            IDbConnection  con = EnsureConnection();
            if (_tx == null) {
                try {
                    _tx = con.BeginTransaction();
                } catch (Exception e) {
                    // The database may map the provider exception to its own type; when it returns
                    // null the original is rethrown with its stack intact.
                    Exception te = _database.TranslateException(e);
                    if (te != null) {
                        throw te;
                    }
                    throw;
                }
                _txNestLevel = 0;
                _readOnly = false;
            }
            _txNestLevel++;
        }
        private void checkNotReadOnly() {
            if (_tx != null && _readOnly) {
                throw new InvalidOperationException("read only");
            }
        }


        /// <summary>
        /// Each call removes one level, and only the call that reaches level 0 commits. _tx is
        /// cleared before Commit, so a failed commit still leaves the context outside any
        /// transaction.
        /// </summary>
        public void CommitTransaction() {
            checkNotReadOnly();
            if (_txNestLevel == 0) {
                throw new InvalidOperationException("Transaction is not in progress.");
            }
            _txNestLevel--;
            if (_txNestLevel == 0) {
                IDbTransaction tx = (IDbTransaction)_tx;
                _tx = null;
                // _tx is null here when a nested RollbackTransaction already ran: Begin, Begin,
                // Rollback (level 1, _tx null), Commit (level 0) ends in this exception.
                if (tx == null) {
                    throw new InvalidOperationException("Transaction was rolled back.");
                }
                try {
                    tx.Commit();
                } catch (Exception e) {
                    Exception te = _database.TranslateException(e);
                    if (te != null){
                        throw te;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Rolls back the whole database transaction at any nesting depth, yet removes only one
        /// level; later Rollback calls at outer levels find _tx null and just return.
        /// </summary>
        public void RollbackTransaction() {
            checkNotReadOnly();

            if (_txNestLevel == 0) {
                throw new InvalidOperationException("Transaction is not in progress.");
            }
            _txNestLevel--;
            IDbTransaction tx = (IDbTransaction)_tx;
            _tx = null;
            if (tx == null) {
                return;
            }
            try {
                tx.Rollback();
            }
            catch (Exception e){
                Exception te = _database.TranslateException(e);
                if (te != null){
                    throw te;
                }
                throw;
            }
        }

        /// <summary>
        /// False inside a read-only scope and after a nested rollback has cleared _tx.
        /// </summary>
        public bool IsInTransaction {
            get { return _tx != null && !_readOnly; }
        }

        #endregion

        /// <summary>
        /// Returns false when no row matches and throws when more than one does; the keys are
        /// matched by position to schema.KeyColumns.
        /// </summary>
        public bool Load(ITableSchema schema, IPropertyAccessor obj, params object[] keys) {
            if (schema == null) {
                throw new ArgumentNullException("schema");
            }
            if (keys == null) {
                throw new ArgumentNullException("keys");
            }

            IColumnCollection keyCols = schema.KeyColumns;
            if (keyCols.Count != keys.Length){
                throw new ArgumentException("Key count doesn't match. input=" + keys.Length + ", schema="+keyCols.Count +".");
            }

            ISqlDialect sqlBuilder = Database;
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ");
            // Selects only the accessor's property names that exist as schema columns, in the
            // accessor's order.
            AddSelectColumns(sql, schema, obj.PropertyNames, sqlBuilder, null);
            sql.Append(" FROM ").Append(sqlBuilder.FormatTable(schema.Name));
            sql.Append(" WHERE ");

            // One equality condition per key column, joined with AND; for keys (5, "x") against
            // key columns A, B the condition is A = 5 AND B = "x", both bound as parameters.
            CriteriaCollection criteria = new CriteriaCollection() {Operator = CriteriaCollection.Op.And};
            for (int i = 0; i < keys.Length; i++) {
                IColumnSchema col = keyCols[i];
                criteria.Add(new Criteria() { Column = col.Name, Operator = Criteria.Op.Equal, Value = keys[i], DataType = col.DataType});
            }
            IColumnCollection schemaCols = schema.Columns;

            using (ISqlStatement cmd = CreateStatement()) {
                // Appends the WHERE text and binds its parameters to this statement, so it must
                // run after the statement exists and before Sql is set.
                criteria.AddSql(sql, cmd, sqlBuilder);
                cmd.Sql = sql.ToString();
                using (IDataReader reader = cmd.ExecuteReader()) {
                    if (!reader.Read()) {
                        return false;
                    }
                    foreach (string propName in obj.PropertyNames) {
                        // Each value is read by property name and converted by the dialect using
                        // the schema column's data type before it is assigned.
                        object dbVal = sqlBuilder.FromDbValue(reader[propName], schemaCols[propName].DataType);
                        obj.TrySetValue(propName, dbVal);
                    }

                    // A second row means the keys did not identify a single record.
                    if (reader.Read()) {
                        throw new DataException("More than one rows fetched.");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes a comma-separated column list and skips names the schema does not know: names Id,
        /// Foo, Name with no Foo column give the formatted Id,Name. If no name matches, nothing is
        /// appended. A non-null alias is passed to the dialect with each column.
        /// </summary>
        internal static void AddSelectColumns(StringBuilder sql, ITableSchema schema, IEnumerable<string> selectedColumns, ISqlDialect sd, string alias) {
            IColumnCollection schemaCols = schema.Columns;
            bool first = true;
            foreach (string propName in selectedColumns) {
                IColumnSchema col = schemaCols[propName];
                if (col == null) {
                    continue;
                }
                if (first) {
                    first = false;
                } else {
                    sql.Append(",");
                }

                if (alias != null) {
                    sql.Append(sd.FormatColumn(col.Name, alias));
                } else {
                    sql.Append(sd.FormatColumn(col.Name));
                }
            }
        }

        /// <summary>
        /// Column values are added as parameters while the column list is built, so sql and values
        /// stay in the same order.
        /// </summary>
        public void Insert(ITableSchema schema, IPropertyAccessor newValues) {
            if (schema == null) {
                throw new ArgumentNullException("schema");
            }
            if (newValues == null) {
                throw new ArgumentNullException("newValues");
            }
            ISqlDialect sqlBuilder = Database;
            StringBuilder sql = new StringBuilder();
            StringBuilder values = new StringBuilder();
            sql.Append("INSERT INTO ").Append(sqlBuilder.FormatTable(schema.Name))
               .Append(" (");
            IColumnCollection schemaCols = schema.Columns;

            List<IColumnSchema> autoIncCols = new List<IColumnSchema>();
            List<KeyValuePair<IColumnSchema, object>> generatedValues = new List<KeyValuePair<IColumnSchema, object>>();

            using (ISqlStatement cmd = CreateStatement()) {
                bool first = true;
                // Read-only columns are written only when their generator supplies a value;
                // writable columns take the caller's value, else a generated one, else they are
                // left out.
                foreach (IColumnSchema col in schemaCols) {
                    // Recorded before the skip checks, so an auto-increment column is read back
                    // even when it is left out of the INSERT.
                    if (col.AutoIncrement) {
                        autoIncCols.Add(col);
                    }

                    object value;
                    if (col.IsReadOnly) {
                        value = getInsertGenerateValue(col);
                        if (value == null) {
                            continue; // generator not set or insert not required.
                        }
                        // read only and having value generator and insert required.
                        generatedValues.Add(new KeyValuePair<IColumnSchema, object>(col, value));
                    }
                    else if (!newValues.TryGetValue(col.Name, out value)) {
                        value = getInsertGenerateValue(col);
                        if (value == null) {
                            continue; // generator not set or insert not required.
                        }
                        // set by generator.
                        generatedValues.Add(new KeyValuePair<IColumnSchema, object>(col, value));
                    }

                    if (first) {
                        first = false;
                    } else {
                        sql.Append(",");
                        values.Append(",");
                    }

                    sql.Append(sqlBuilder.FormatColumn(col.Name));
                    // Appends the dialect's placeholder to the VALUES text and binds the value to
                    // cmd with the column's data type.
                    sqlBuilder.AddParameter(values, cmd, value, col.DataType);
                }

                sql.Append(") VALUES(").Append(values).Append(")");
                cmd.Sql = sql.ToString();

                cmd.ExecuteNonQuery();
            }

            // Runs after the INSERT, one statement per column, on the same connection and
            // transaction, so the dialect can fetch the value the database just assigned.
            foreach (IColumnSchema autoIncCol in autoIncCols) {
                using (ISqlStatement cmd = CreateStatement()){
                    object val = sqlBuilder.GetInsertedValue(cmd, autoIncCol);
                    newValues.TrySetValue(autoIncCol.Name, val);
                }
            }

            // Applied after the auto-increment values, so a column present in both lists ends with
            // the generated value.
            foreach (KeyValuePair<IColumnSchema, object> kv in generatedValues) {
                newValues.TrySetValue(kv.Key.Name, kv.Value);
            }
        }

        /// <summary>
        /// Returns null both when the column has no generator and when it produces null or DBNull,
        /// so callers treat both as "leave the column out".
        /// </summary>
        private object getInsertGenerateValue(IColumnSchema col) {
            IAutoValueGenerator gen = col.ValueGenerator;
            if (gen == null) {
                return null;
            }
            object val = gen.GetInsertValue();
            if (!RxTypeUtil.IsNullOrDbNull(val)) {
                return val;
            }
            return null;
        }

        /// <summary>
        /// Sets only columns that changed or are generated and matches the row by key; with
        /// updateCheck, original row-version values must also match. Exactly one row must be
        /// affected or a DataException is thrown.
        /// </summary>
        public void Update(ITableSchema schema, IPropertyAccessor newValues, IPropertyAccessor orgValues, bool updateCheck, bool setAutoValues) {
            if (schema == null) {
                throw new ArgumentNullException("schema");
            }
            if (newValues == null) {
                throw new ArgumentNullException("newValues");
            }
            ISqlDialect sqlBuilder = Database;
            StringBuilder sql = new StringBuilder();
            IColumnCollection schemaCols = schema.Columns;
            sql.Append("UPDATE ").Append(sqlBuilder.FormatTable(schema.Name)).Append(" SET ");
            bool first = true;
            List<KeyValuePair<IColumnSchema, object>> generatedValues = new List<KeyValuePair<IColumnSchema, object>>();
            using (ISqlStatement cmd = CreateStatement()) {
                foreach (IColumnSchema col in schemaCols) {
                    object value;
                    // Read-only columns change only when setAutoValues is true and their generator
                    // produces a value.
                    if (col.IsReadOnly) {
                        if (!setAutoValues) {
                            continue;
                        }
                        value = getUpdateGenerateValue(col, newValues, orgValues);
                        if (value == null) {
                            continue; // generator not set or insert not required.
                        }
                        // read only and having value generator and insert required.
                        generatedValues.Add(new KeyValuePair<IColumnSchema, object>(col, value));
                    }else if (!newValues.TryGetValue(col.Name, out value)) {
                        value = getUpdateGenerateValue(col, newValues, orgValues);
                        if (value == null) {
                            continue; // generator not set or insert not required.
                        }
                        // set by generator.
                        generatedValues.Add(new KeyValuePair<IColumnSchema, object>(col, value));
                    }
                    else {
                        object orgVal;
                        // Unchanged values are skipped: new Name "A" against original "A" is left
                        // out, while a Name missing from orgValues is always set.
                        if (orgValues != null && orgValues.TryGetValue(col.Name, out orgVal) && RxTypeUtil.Equals(value, orgVal)) {
                            continue;
                        }
                    }

                    if (first) {
                        first = false;
                    } else {
                        sql.Append(",");
                    }
                    sql.Append(sqlBuilder.FormatColumn(col.Name)).Append("=");
                    sqlBuilder.AddParameter(sql, cmd, value, col.DataType);
                }

                // No column was appended, so there is nothing to update; it returns without
                // running SQL or checking the row count.
                if (first) {
                    LOG.Debug("No update values for {0}", schema.Name);
                    return;
                }

                sql.Append(" WHERE ");
                CriteriaCollection criteria = new CriteriaCollection() { Operator = CriteriaCollection.Op.And };
                foreach (IColumnSchema col in schema.KeyColumns) {
                    object val;
                    // Keys come from orgValues first, so a key edited in newValues still finds the
                    // stored row; newValues is used only when no original exists.
                    if (orgValues == null || !orgValues.TryGetValue(col.Name, out val)) {
                        if (!newValues.TryGetValue(col.Name, out val)) {
                            throw new DataException("Can't update " + schema.Name + ". The key value is missing. column=" + col.Name);
                        }
                    }
                    criteria.Add(new Criteria() { Column = col.Name, Operator = Criteria.Op.Equal, Value = val, DataType = col.DataType });
                }

                // Row-version columns pin the row to the version that was read; if the row has
                // since changed, zero rows match and the count check below throws.
                if (updateCheck && orgValues != null) {
                    foreach (IColumnSchema col in schema.RowVersionColumns) {
                        object orgVar;
                        if (orgValues.TryGetValue(col.Name, out orgVar)) {
                            criteria.Add(new Criteria() { Column = col.Name, Operator = Criteria.Op.Equal, Value = orgVar, DataType = col.DataType });
                        }
                    }
                }

                criteria.AddSql(sql, cmd, sqlBuilder);
                cmd.Sql = sql.ToString();

                int count = cmd.ExecuteNonQuery();
                if (count == 0) {
                    throw new DataException("Update " + schema.Name + " failed. No rows updated.");
                }
                if (count > 1) {
                    throw new DataException("Update " + schema.Name + " failed. More than 1 rows updated.");
                }

                // Written back only after exactly one row was updated, so a failed update leaves
                // newValues untouched.
                foreach (KeyValuePair<IColumnSchema, object> kv in generatedValues) {
                    newValues.TrySetValue(kv.Key.Name, kv.Value);
                }
            }
        }

        /// <summary>
        /// Read-only columns and columns missing from newValues are ignored. A column missing from
        /// orgValues counts as modified unless skipMissing is true. Returns at the first
        /// difference.
        /// </summary>
        public bool IsModified(ITableSchema schema, IPropertyAccessor newValues, IPropertyAccessor orgValues, bool skipMissing) {
            if (schema == null) {
                throw new ArgumentNullException("schema");
            }
            if (newValues == null) {
                throw new ArgumentNullException("newValues");
            }
            if (orgValues == null) {
                throw new ArgumentNullException("orgValues");
            }
            foreach (IColumnSchema col in schema.Columns) {
                if (col.IsReadOnly) {
                    continue;
                }
                object value;
                if (!newValues.TryGetValue(col.Name, out value)) {
                    continue;
                }
                object orgValue;
                if (!orgValues.TryGetValue(col.Name, out orgValue)) {
                    if (skipMissing) {
                        continue;
                    }
                    return true;
                }
                if (!RxTypeUtil.Equals(value, orgValue)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the generator the current value when one is known: from orgValues, or for
        /// read-only columns from newValues. Otherwise it calls the parameterless overload. Null
        /// and DBNull results become null.
        /// </summary>
        private object getUpdateGenerateValue(IColumnSchema col, IPropertyAccessor newValues, IPropertyAccessor orgValues) {
            IAutoValueGenerator gen = col.ValueGenerator;
            if (gen == null) {
                return null;
            }
            object orgValue = null;
            bool hasOrgValue = false;
            if (orgValues != null && orgValues.TryGetValue(col.Name, out orgValue)) {
                hasOrgValue = true;
            }
            else if (col.IsReadOnly && newValues.TryGetValue(col.Name, out orgValue)) {
                hasOrgValue = true;
            }

            object val = hasOrgValue ? gen.GetUpdateValue(orgValue) : gen.GetUpdateValue();

            if (!RxTypeUtil.IsNullOrDbNull(val)) {
                return val;
            }
            return null;
        }

        /// <summary>
        /// Every key value must be present in orgValues; newValues plays no part. As in Update,
        /// updateCheck adds row-version conditions and exactly one row must be deleted.
        /// </summary>
        public void Delete(ITableSchema schema, IPropertyAccessor orgValues, bool updateCheck) {
            if (schema == null) {
                throw new ArgumentNullException("schema");
            }
            if (orgValues == null) {
                throw new ArgumentNullException("orgValues");
            }
            ISqlDialect sqlBuilder = Database;
            StringBuilder sql = new StringBuilder();
            sql.Append("DELETE FROM ").Append(sqlBuilder.FormatTable(schema.Name)).Append(" WHERE ");
            using (ISqlStatement cmd = CreateStatement()) {
                CriteriaCollection criteria = new CriteriaCollection() { Operator = CriteriaCollection.Op.And };
                foreach (IColumnSchema col in schema.KeyColumns) {
                    object val;
                    if (orgValues == null || !orgValues.TryGetValue(col.Name, out val)) {
                        throw new DataException("Can't delete " + schema.Name + ". The key value is missing. column=" + col.Name);
                    }
                    criteria.Add(new Criteria() { Column = col.Name, Operator = Criteria.Op.Equal, Value = val, DataType = col.DataType });
                }

                if (updateCheck && orgValues != null) {
                    foreach (IColumnSchema col in schema.RowVersionColumns) {
                        object orgVar;
                        if (orgValues.TryGetValue(col.Name, out orgVar)) {
                            criteria.Add(new Criteria() { Column = col.Name, Operator = Criteria.Op.Equal, Value = orgVar, DataType = col.DataType });
                        }
                    }
                }

                criteria.AddSql(sql, cmd, sqlBuilder);
                cmd.Sql = sql.ToString();

                int count = cmd.ExecuteNonQuery();
                if (count == 0) {
                    throw new DataException("Delete " + schema.Name + " failed. No rows updated.");
                }
                if (count > 1) {
                    throw new DataException("Delete " + schema.Name + " failed. More than 1 rows updated.");
                }
            }
        }

        /// <summary>
        /// The statement is disposed when the action returns, so neither it nor a reader taken from
        /// it may be used after Execute returns.
        /// </summary>
        public TRet Execute<TRet>(Func<ISqlStatement, ISqlDialect, TRet> action) {
            if (action == null) {
                throw new ArgumentNullException("action");
            }
            using (ISqlStatement stmt = CreateStatement()) {
                return action.Invoke(stmt, Database);
            }
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from callers compiled without the
        /// DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogSql(IDbCommand command) {
            if (command == null) {
                return;
            }
            if (!SQL_LOG.IsDebugEnabled) {
                return;
            }
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append(command.CommandText);
                IDataParameterCollection ps = command.Parameters;
                // Parameters are labelled @P0, @P1 by position, not by their real names; two
                // parameters give "text;@P0=1, @P1=x".
                for (int i = 0, c = ps.Count; i < c; i++) {
                    if (i == 0) {
                        sb.Append(";@P0");
                    } else {
                        sb.Append(", @P").Append(i);
                    }
                    IDataParameter p = (IDataParameter)((IList)ps)[i];
                    sb.Append('=').Append(p.Value);
                }
                // Any exception while formatting or logging is swallowed, so logging never
                // interrupts the statement being run.
                SQL_LOG.Debug(sb.ToString());
            } catch {
                
            }
        }
    }
}
