/*
 * Runs SQL for model mappers through a data context and SQL dialect supplied by a host, and turns
 * the results into objects, single-column lists or keyed maps. Query helpers take either an
 * initializer that prepares the statement, or a CompiledSql template plus parallel value and
 * column-name arrays that are bound as named parameters before execution. The nested SqlBuilder
 * writes those templates: SELECT, UPDATE and DELETE text with $name$ placeholders, optional ORDER
 * BY and LIMIT/OFFSET. The table updaters compile UPDATE statements per property list and can
 * cache them by key. TableLoader copies result columns into object properties by name through the
 * schema registry, and UpdateEventCollection merges created, updated and deleted notifications per
 * id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Model.Core.Db.Mappers
{
    /// <summary>
    /// Holds no state besides the host. Every query and write goes through _host.Current, so the
    /// host decides which context a call runs in, and the transaction members only forward to the
    /// host.
    /// </summary>
    public class SqliteMapperBase
    {
        /// <summary>
        /// Placeholder names shared by the limit-aware SelectList and SelectSingleList overloads
        /// and by SqlBuilder.appendLimit. Values must be bound under exactly these names for a
        /// compiled LIMIT/OFFSET to be filled.
        /// </summary>
        protected const string LimitStartParam = "limitStart";
        protected const string LimitCountParam = "limitCount";

        protected readonly IModelMapperHost _host;

        public SqliteMapperBase(IModelMapperHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Read from the host on every use rather than cached, so a mapper always works against
        /// whatever context the host exposes at call time.
        /// </summary>
        private IDataContext Current { get { return _host.Current; } }
        private ISqlDialect SqlDialect { get { return _host.SqlDialect; } }

        /// <summary>
        /// Pairs a compiled template with a live statement. Every caller here sets its parameters
        /// on the result and then calls Build before executing the statement.
        /// </summary>
        private ICompiledSqlBuilder Builder(CompiledSql sql, ISqlStatement statement)
        {
            return sql.CreateBuilder(statement, SqlDialect);
        }

        /// <summary>
        /// Logs and throws ArgumentException when the registry has no table for the type, so later
        /// code can use the returned schema without null checks.
        /// </summary>
        protected static ITableSchema EnsureSchema(Type type)
        {
            ITableSchema schema = TableSchemaRegistry.GetTable(type);
            if (schema == null)
            {
                Log.Error("No table defined in {0}.", type);
                throw new ArgumentException("No table defiend in " + type);
            }
            return schema;
        }

        /// <summary>
        /// Same contract as EnsureSchema, but for the property-to-column mapping of the type.
        /// </summary>
        private static ITablePropertyMapper EnsurePropertyMapping(Type type)
        {
            ITablePropertyMapper mapper = TableSchemaRegistry.GetPropertyMapper(type);
            if (mapper == null)
            {
                Log.Error("No table defined in {0}.", type);
                throw new ArgumentException("No table defiend in " + type);
            }
            return mapper;
        }

        protected IList<T> SelectList<T>(Action<ISqlStatement> initializer)
            where T : new()
        {
            return SelectList<T, T>(initializer);
        }

        /// <summary>
        /// Runs the initializer to prepare the statement, then loads every row into a new TImpl.
        /// The second callback argument is the dialect passed to TableLoader. The loader is created
        /// only after the first successful Read, so an empty result returns an empty list without
        /// resolving any columns. A single loader then serves every row, because it maps the reader
        /// columns once.
        /// </summary>
        protected IList<TInterface> SelectList<TInterface, TImpl>(Action<ISqlStatement> initializer)
            where TImpl : TInterface, new()
        {
            return Current.Execute((stmt, sql) =>
            {
                initializer(stmt);
                using (var reader = stmt.ExecuteReader())
                {
                    List<TInterface> list = new List<TInterface>();
                    if (!reader.Read()) return list;
                    TableLoader<TImpl> loader = new TableLoader<TImpl>(reader, sql);
                    list.Add(loader.Load(reader));
                    while (reader.Read())
                        list.Add(loader.Load(reader));
                    return list;
                }
            });
        }

        /// <summary>
        /// Reads only column 0 of each row and converts it with Convert&lt;T&gt;, so the query must
        /// select the wanted value first; any extra columns are ignored. Rows keep reader order.
        /// </summary>
        protected IList<T> SelectSingleList<T>(Action<ISqlStatement> initializer)
        {
            return Current.Execute((stmt, sql) =>
            {
                initializer(stmt);
                using (var reader = stmt.ExecuteReader())
                {
                    List<T> list = new List<T>();
                    while (reader.Read())
                        list.Add(reader[0].Convert<T>());
                    return list;
                }
            });
        }

        /// <summary>
        /// Loads rows the same way as SelectList and files each one under getKey(item). Because the
        /// indexer assigns, a later row with the same key replaces an earlier one. For example,
        /// rows with keys 1, 2, 1 yield two entries, and key 1 holds the third row.
        /// </summary>
        protected IDictionary<TKey, TValue> SelectMap<TKey, TValue>(Action<ISqlStatement> initializer,
            Func<TValue, TKey> getKey)
            where TValue : new()
        {
            return Current.Execute((stmt, sql) =>
            {
                initializer(stmt);
                using (var reader = stmt.ExecuteReader())
                {
                    Dictionary<TKey, TValue> list = new Dictionary<TKey, TValue>();
                    if (!reader.Read()) return list;
                    TableLoader<TValue> loader = new TableLoader<TValue>(reader, sql);
                    TValue item = loader.Load(reader);
                    list[getKey(item)] = item;
                    while (reader.Read())
                    {
                        item = loader.Load(reader);
                        list[getKey(item)] = item;
                    }
                    return list;
                }
            });
        }

        /// <summary>
        /// Returns default(T), which is null for classes, when no row comes back. Otherwise only
        /// the first row is loaded, and the reader is disposed without reading further.
        /// </summary>
        protected T SelectFirst<T>(Action<ISqlStatement> initializer)
            where T : new()
        {
            return Current.Execute((stmt, sql) =>
            {
                initializer(stmt);
                using (var reader = stmt.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return default(T);
                    }
                    return new TableLoader<T>(reader, sql).Load(reader);
                }
            });
        }

        /// <summary>
        /// Binds values[i] to the parameter named columns[i]. The loop runs over values.Length, so
        /// columns must be at least as long. Extra names are ignored, while a shorter columns array
        /// throws IndexOutOfRangeException.
        /// </summary>
        protected T SelectFirst<T>(CompiledSql sql, object[] values, string[] columns)
            where T : new()
        {
            return SelectFirst<T>(stmt =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.Build();
            });
        }

        protected IList<T> SelectList<T>(CompiledSql sql, object[] values, string[] columns)
            where T : new()
        {
            return SelectList<T, T>(sql, values, columns);
        }

        /// <summary>
        /// Binds the filter values and also start and count for the limit placeholders. The
        /// template must have been built with limit enabled.
        /// </summary>
        protected IList<T> SelectList<T>(CompiledSql sql, object[] values, string[] columns, int start, int count)
            where T : new()
        {
            return SelectList<T, T>(sql, values, columns, start, count);
        }

        protected IList<TInterface> SelectList<TInterface, TImpl>(CompiledSql sql, object[] values, string[] columns)
            where TImpl : TInterface, new()
        {
            return SelectList<TInterface, TImpl>(stmt =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.Build();
            });
        }

        /// <summary>
        /// After the filter values, binds start to limitStart and count to limitCount, matching the
        /// LIMIT $limitCount$ OFFSET $limitStart$ text from appendLimit. For example, start 20 and
        /// count 10 return at most rows 21 to 30 of the result.
        /// </summary>
        protected IList<TInterface> SelectList<TInterface, TImpl>(CompiledSql sql, object[] values, string[] columns,
            int start, int count)
            where TImpl : TInterface, new()
        {
            return SelectList<TInterface, TImpl>(stmt =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.SetParameter(LimitStartParam, start);
                builder.SetParameter(LimitCountParam, count);
                builder.Build();
            });
        }

        protected IList<T> SelectSingleList<T>(CompiledSql sql, object[] values, string[] columns)
        {
            return SelectSingleList<T>(stmt =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.Build();
            });
        }

        /// <summary>
        /// Single-column variant of the limit overload. Column 0 of each row within the requested
        /// window is converted to T.
        /// </summary>
        protected IList<T> SelectSingleList<T>(CompiledSql sql, object[] values, string[] columns, int start, int count)
        {
            return SelectSingleList<T>(stmt =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.SetParameter(LimitStartParam, start);
                builder.SetParameter(LimitCountParam, count);
                builder.Build();
            });
        }

        /// <summary>
        /// Binds values to columns by index, as the other template overloads do, and then keys the
        /// loaded rows with getKey.
        /// </summary>
        protected IDictionary<TKey, TValue> SelectMap<TKey, TValue>(CompiledSql sql, object[] values, string[] columns, Func<TValue, TKey> getKey)
            where TValue : new()
        {
            return SelectMap<TKey, TValue>(stmt =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.Build();
            }, getKey);
        }

        /// <summary>
        /// Lets the caller build the result from the positioned reader instead of TableLoader, so T
        /// needs no parameterless constructor. The factory runs only when a row exists; otherwise
        /// default(T) is returned.
        /// </summary>
        protected T SelectFirst<T>(Action<ISqlStatement> initializer, Func<IDataReader, T> factory)
        {
            return Current.Execute((stmt, sql) =>
            {
                initializer(stmt);
                using (var reader = stmt.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return default(T);
                    }
                    return factory(reader);
                }
            });
        }

        /// <summary>
        /// Hands the whole reader to func, which decides how many rows to read. The reader is
        /// disposed as soon as func returns, so func must finish reading before returning and must
        /// not hand back anything that reads the reader lazily.
        /// </summary>
        protected T Select<T>(CompiledSql sql, object[] values, string[] columns, Func<IDataReader, T> func)
        {
            return Current.Execute((stmt, sd) =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.Build();

                using (var reader = stmt.ExecuteReader())
                {
                    return func(reader);
                }
            });
        }

        /// <summary>
        /// Binds the values like the select helpers and returns whatever stmt.ExecuteNonQuery
        /// reports, with no reader involved.
        /// </summary>
        protected int ExecuteNonQuery(CompiledSql sql, object[] values, string[] columns)
        {
            return Current.Execute((stmt, d) =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < values.Length; ++i)
                {
                    builder.SetParameter(columns[i], values[i]);
                }
                builder.Build();

                return stmt.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Pairs with templates from SqlBuilder.UpdateSql. SET values are bound under "_" plus the
        /// column name, and WHERE values under the bare name, so one column can appear in both
        /// lists without a clash. For example, updateColumns {"state"} and whereColumns {"id"} bind
        /// _state and id. whereValues may be null for an update without a filter; updateValues is
        /// always read and may not be null.
        /// </summary>
        protected int Update(CompiledSql sql, object[] updateValues, string[] updateColumns, object[] whereValues, string[] whereColumns)
        {
            return Current.Execute((stmt, d) =>
            {
                ICompiledSqlBuilder builder = Builder(sql, stmt);
                for (var i = 0; i < updateValues.Length; ++i)
                {
                    builder.SetParameter("_" + updateColumns[i], updateValues[i]);
                }
                if (whereValues != null)
                {
                    for (var i = 0; i < whereValues.Length; ++i)
                    {
                        builder.SetParameter(whereColumns[i], whereValues[i]);
                    }
                }
                builder.Build();

                return stmt.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Delegates the insert of the whole object to DataUtil.Insert on the current context.
        /// </summary>
        protected void Create<T>(T values)
        {
            DataUtil.Insert(Current, values);
        }

        /// <summary>
        /// Key/value storage held by the host. These wrappers only forward, so values set here are
        /// visible to every mapper that shares the same host.
        /// </summary>
        protected object GetTransactionContext(object key)
        {
            return _host.GetTransactionContext(key);
        }

        protected void SetTransactionContext(object key, object value)
        {
            _host.SetTransactionContext(key, value);
        }

        /// <summary>
        /// The add and remove accessors go straight to the host's events. A handler stays
        /// registered on the host until it is removed with the same delegate.
        /// </summary>
        protected event Action OnCommitting
        {
            add { _host.Committing += value; }
            remove { _host.Committing -= value; }
        }

        protected event Action OnCommitted
        {
            add { _host.Committed += value; }
            remove { _host.Committed -= value; }
        }

        protected event Action OnRollbacked
        {
            add { _host.Rollbacked += value; }
            remove { _host.Rollbacked -= value; }
        }

        /// <summary>
        /// Creates the logger lazily. CompareExchange keeps only the first stored logger if several
        /// threads race, although each racing thread may still call GetLogger once.
        /// </summary>
        private static ILogger _log;
        private static ILogger Log
        {
            get
            {
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(SqliteMapperBase)), null);
                return _log;
            }
        }

        /// <summary>
        /// Builds and runs UPDATE statements for the table registered for T, setting a list of
        /// properties chosen by the caller. Subclasses supply the WHERE text, the declaration of
        /// its parameters and the bound value. The schema and the property mapping are resolved in
        /// the constructor, so an unregistered T throws there rather than on the first update.
        /// </summary>
        protected abstract class TableUpdatorBase<T>
        {
            protected readonly SqliteMapperBase _owner;
            protected readonly ITablePropertyMapper _propertyToColumn;
            protected readonly ITableSchema _table;

            public TableUpdatorBase(SqliteMapperBase owner)
            {
                _owner = owner;
                _propertyToColumn = EnsurePropertyMapping(typeof(T));
                _table = EnsureSchema(typeof(T));
            }

            /// <summary>
            /// Compiled statements per cache key, held for this updater instance only. Access goes
            /// through the lock in GetCompiledSql.
            /// </summary>
            private readonly IDictionary<object, CompiledSql> _sqls
                = new Dictionary<object, CompiledSql>();

            /// <summary>
            /// Takes the values to write from the object itself. UpdateImpl reads each property's
            /// column through the registry accessor, and the subclass supplies the WHERE value.
            /// </summary>
            public int Update(T values, string[] properties, object cacheKey)
            {
                var sql = GetCompiledSql(properties, cacheKey);
                return _owner.Current.Execute((stmt, d) =>
                    UpdateImpl(sql, stmt, d, values, properties));
            }

            /// <summary>
            /// With a null cacheKey, the statement is compiled on every call. With a key, the first
            /// statement compiled is stored and reused for every later call with that key, whatever
            /// properties are passed then. One key must therefore always go with the same property
            /// list.
            /// </summary>
            protected CompiledSql GetCompiledSql(string[] properties, object cacheKey)
            {
                CompiledSql sql;
                if (cacheKey == null)
                {
                    sql = CreateCompiledSql(properties);
                }
                else
                {
                    lock (_sqls)
                    {
                        if (!_sqls.TryGetValue(cacheKey, out sql))
                        {
                            sql = CreateCompiledSql(properties);
                            _sqls[cacheKey] = sql;
                        }
                    }
                }
                return sql;
            }

            protected CompiledSql CreateCompiledSql(string[] properties)
            {
                // Writes one column=$Property$ pair per property. Each placeholder is named after
                // the property and typed from the mapped column. For properties {"Name","Age"}
                // mapped to columns name and age, with the id updater, the text becomes UPDATE OR
                // ABORT <table> SET name=$Name$,age=$Age$ WHERE id=$_id$. OR ABORT is SQLite's
                // conflict clause that aborts the statement on a constraint violation.
                var sql = new StringBuilder(1024);
                sql.Append("UPDATE OR ABORT ").Append(_table.Name).Append(" SET ");
                var types = new DataType[properties.Length];
                var columns = _table.Columns;
                for (var i = 0; i < properties.Length; ++i)
                {
                    var property = properties[i];
                    var columnName = _propertyToColumn.ColumnNameByProperty(property);
                    // An unmapped property fails here, when the statement is compiled, before any
                    // value is bound.
                    if (columnName == null)
                        throw new ArgumentException("Unknown property(" + property + ") in " + typeof(T).Name);
                    var column = columns[columnName];
                    types[i] = column.DataType;
                    if (i > 0)
                        sql.Append(',');
                    sql.Append(column.Name).Append("=$").Append(property).Append('$');
                }

                AppendWhereSql(sql);

                // Parameters are declared only after the whole text, including the WHERE part, is
                // written, because the compiler is constructed from the finished string.
                var compiler = new CompiledSql.Compiler(sql.ToString());
                for (var i = 0; i < properties.Length; ++i)
                {
                    compiler.SetParameter(properties[i], types[i]);
                }

                AppendWhereParameter(compiler);

                return compiler.Build(_owner.SqlDialect);
            }

            /// <summary>
            /// Binds each property placeholder to the value read from the object under the mapped
            /// column name, not the property name. EnsureValue throws when the accessor lacks that
            /// column. The subclass then binds the WHERE value from the same object before the
            /// statement runs.
            /// </summary>
            protected int UpdateImpl(CompiledSql sql, ISqlStatement statement, ISqlDialect dialect,
                T values, string[] properties)
            {
                var builder = sql.CreateBuilder(statement, dialect);

                var accessor = TableSchemaRegistry.GetAccessor(values);
                foreach (var property in properties)
                {
                    var column = _propertyToColumn.ColumnNameByProperty(property);
                    object value = EnsureValue(accessor, column);
                    builder.SetParameter(property, value);
                }

                SetWhereParameter(builder, accessor, values);
                builder.Build();

                return statement.ExecuteNonQuery();
            }

            /// <summary>
            /// The three hooks must agree: AppendWhereSql writes the placeholders,
            /// AppendWhereParameter declares them with types, and SetWhereParameter binds values
            /// under the same names.
            /// </summary>
            protected abstract void AppendWhereSql(StringBuilder sql);

            protected abstract void AppendWhereParameter(CompiledSql.Compiler compiler);

            protected abstract void SetWhereParameter(ICompiledSqlBuilder builder, IPropertyAccessor accessor,
                T values);

            /// <summary>
            /// Throws ArgumentException instead of returning null when the accessor has no such
            /// column, so a missing column is never written as NULL.
            /// </summary>
            protected object EnsureValue(IPropertyAccessor accessor, string column)
            {
                object val;
                if (!accessor.TryGetValue(column, out val))
                {
                    throw new ArgumentException("No " + column + " in " + typeof(T));
                }
                return val;
            }
        }

        /// <summary>
        /// Filters on the table's single key column. The constructor throws when the table has zero
        /// key columns or more than one.
        /// </summary>
        protected class TableUpdatorById<T> : TableUpdatorBase<T>
        {
            private const string WhereIdParam = "_id";

            private IColumnSchema _idColumn;
            public TableUpdatorById(SqliteMapperBase owner)
                : base(owner)
            {
                var keys = _table.KeyColumns;
                if (keys.Count != 1) throw new ArgumentException("No unique key columns");
                _idColumn = keys[0];
            }

            /// <summary>
            /// Writes explicit values instead of reading them from an object: values[i] goes to
            /// properties[i], and the two arrays must have the same length. The id is bound
            /// separately to _id. It shares the statement cache with Update, so a cacheKey reused
            /// here yields the SQL compiled for the key's first property list.
            /// </summary>
            public int UpdateById(object id, string[] properties, object[] values, object cacheKey)
            {
                if (properties.Length != values.Length)
                    throw new ArgumentException("properties.Length(" + properties.Length
                        + ") != values.Length(" + values.Length + ")");

                var sql = GetCompiledSql(properties, cacheKey);
                return _owner.Current.Execute((stmt, d) =>
                    UpdateByIdImpl(sql, stmt, d, id, properties, values));
            }

            /// <summary>
            /// No accessor is involved here, so values are bound as given. Placeholders are named
            /// by property, exactly as CreateCompiledSql declared them.
            /// </summary>
            protected int UpdateByIdImpl(CompiledSql sql, ISqlStatement statement, ISqlDialect dialect,
                object id, string[] properties, object[] values)
            {
                var builder = sql.CreateBuilder(statement, dialect);

                for (var i = 0; i < properties.Length; ++i)
                {
                    var property = properties[i];
                    _propertyToColumn.ColumnNameByProperty(property);
                    var value = values[i];
                    builder.SetParameter(property, value);
                }

                builder.SetParameter(WhereIdParam, id);
                builder.Build();

                return statement.ExecuteNonQuery();
            }

            /// <summary>
            /// Produces " WHERE &lt;key&gt;=$_id$", using the key column's schema name for the
            /// column.
            /// </summary>
            protected override void AppendWhereSql(StringBuilder sql)
            {
                sql.Append(" WHERE ").Append(_idColumn.Name).Append("=$").Append(WhereIdParam).Append("$");
            }

            protected override void AppendWhereParameter(CompiledSql.Compiler compiler)
            {
                compiler.SetParameter(WhereIdParam, _idColumn.DataType);
            }

            /// <summary>
            /// Reads the key from the object by the key column's name. An object without that
            /// column throws through EnsureValue.
            /// </summary>
            protected override void SetWhereParameter(ICompiledSqlBuilder builder, IPropertyAccessor accessor, T values)
            {
                builder.SetParameter(WhereIdParam, EnsureValue(accessor, _idColumn.Name));
            }
        }

        /// <summary>
        /// Produces CompiledSql templates whose placeholders are written as $name$ and declared
        /// with the schema's DataType. The WHERE helpers name placeholders after columns, and
        /// values are later bound by these names through the base class helpers.
        /// </summary>
        protected class SqlBuilder
        {
            private SqliteMapperBase _owner;

            public SqlBuilder(SqliteMapperBase owner)
            {
                _owner = owner;
            }

            protected ISqlDialect SqlDialect { get { return _owner.SqlDialect; } }

            /// <summary>
            /// Selects every column of T's table, filtered on its single key column. The
            /// placeholder is named after that column.
            /// </summary>
            protected CompiledSql SelectById<T>()
            {
                var table = EnsureSchema(typeof(T));
                return selectSqlImpl(table, new[] { ensureUniqueKey(table).Name }, null);
            }

            protected CompiledSql SelectSql<T>(string[] whereEquals)
            {
                return SelectSql<T>(whereEquals, null);
            }

            protected CompiledSql SelectSql<T>(string[] whereEquals, OrderBySql orderBy)
            {
                var table = EnsureSchema(typeof(T));
                return selectSqlImpl(table, whereEquals, orderBy);
            }

            protected CompiledSql SelectSql<TTable, TView>(string[] whereEquals)
            {
                return SelectSql<TTable, TView>(whereEquals, null);
            }

            /// <summary>
            /// Reads from TTable's table but selects the columns of TView's schema, so a view type
            /// can load a subset of the columns. Both types must be registered.
            /// </summary>
            protected CompiledSql SelectSql<TTable, TView>(string[] whereEquals, OrderBySql orderBy)
            {
                var table = EnsureSchema(typeof(TTable));
                var tableView = EnsureSchema(typeof(TView));
                return selectSqlImpl(table, new SelectColumns(tableView), whereEquals, orderBy);
            }

            /// <summary>
            /// The selectSql text is inserted verbatim as the select list, for example COUNT(*), in
            /// place of the $SELECT$ marker.
            /// </summary>
            protected CompiledSql SelectSql<T>(string selectSql, string[] whereEquals, OrderBySql orderBy = null)
            {
                var table = EnsureSchema(typeof(T));
                return selectSqlImpl(table, new TextFragment(selectSql), whereEquals, orderBy);
            }

            protected CompiledSql SelectSql<T>(IWhereSql where)
            {
                return SelectSql<T>(where, (OrderBySql)null);
            }

            protected CompiledSql SelectSql<T>(IWhereSql where, OrderBySql orderBy)
            {
                var table = EnsureSchema(typeof(T));
                return selectSqlImpl(table, new SelectColumns(table), where, orderBy);
            }

            /// <summary>
            /// With limit true, the text ends in LIMIT/OFFSET placeholders that the limit-aware
            /// helpers bind.
            /// </summary>
            protected CompiledSql SelectSql<T>(IWhereSql where, OrderBySql orderBy, bool limit)
            {
                var table = EnsureSchema(typeof(T));
                return selectSqlImpl(table, new SelectColumns(table), where, orderBy, limit);
            }

            protected CompiledSql SelectSql<TTable, TView>(IWhereSql where)
            {
                return SelectSql<TTable, TView>(where, (OrderBySql)null);
            }

            protected CompiledSql SelectSql<TTable, TView>(IWhereSql where, OrderBySql orderBy)
            {
                return SelectSql<TTable, TView>(where, orderBy, false);
            }

            protected CompiledSql SelectSql<TTable, TView>(IWhereSql where, OrderBySql orderBy, bool limit)
            {
                var table = EnsureSchema(typeof(TTable));
                var tableView = EnsureSchema(typeof(TView));
                return selectSqlImpl(table, new SelectColumns(tableView), where, orderBy, limit);
            }

            protected CompiledSql SelectSql<T>(string selectColumn, IWhereSql where, OrderBySql orderBy)
            {
                var table = EnsureSchema(typeof(T));
                return selectSqlImpl(table, new TextFragment(selectColumn), where, orderBy);
            }

            protected CompiledSql SelectSql<T>(string selectColumn, IWhereSql where, OrderBySql orderBy, bool limit)
            {
                var table = EnsureSchema(typeof(T));
                return selectSqlImpl(table, new TextFragment(selectColumn), where, orderBy, limit);
            }

            private CompiledSql selectSqlImpl(ITableSchema table, string[] whereEquals, OrderBySql orderBy)
            {
                return selectSqlImpl(table, new SelectColumns(table), whereEquals, orderBy);
            }

            private CompiledSql selectSqlImpl(ITableSchema table, ISqlTextFragment select, string[] whereEquals, OrderBySql orderBy)
            {
                // A null or empty whereEquals means no WHERE clause. WhereEquals itself rejects an
                // empty array, so this check has to come first.
                WhereEquals where = whereEquals.IsNullOrEmpty() ? null : new WhereEquals(whereEquals);
                return selectSqlImpl(table, select, where, orderBy);
            }

            private CompiledSql selectSqlImpl(ITableSchema table, ISqlTextFragment select, IWhereSql where, OrderBySql orderBy)
            {
                return selectSqlImpl(table, select, where, orderBy, false);
            }

            /// <summary>
            /// Writes SELECT $SELECT$ FROM table, then the WHERE text while collecting its
            /// parameters, then ORDER BY and the optional LIMIT. The compiler is created only after
            /// the text is complete. It declares the WHERE parameters, substitutes the select
            /// fragment for $SELECT$ and declares two Int32 limit parameters. For WhereEq("id"),
            /// ascending order on name and limit, the text is SELECT $SELECT$ FROM t WHERE id=$id$
            /// ORDER BY &lt;name&gt; LIMIT $limitCount$ OFFSET $limitStart$.
            /// </summary>
            private CompiledSql selectSqlImpl(ITableSchema table, ISqlTextFragment select, IWhereSql where,
                OrderBySql orderBy, bool limit)
            {
                var sql = new StringBuilder(256);
                sql.Append("SELECT $SELECT$ FROM ").Append(table.Name);
                IList<SqlParameter> wheres = null;
                if (where != null)
                {
                    sql.Append(" WHERE ");
                    wheres = new List<SqlParameter>();
                    where.AppendWhere(sql, wheres, table);
                }

                // An OrderBySql with no entries is skipped, so no bare ORDER BY is written. The
                // clause text comes from OrderBySql.ToString.
                if (orderBy != null && !orderBy.IsEmpty)
                {
                    sql.Append(" ORDER BY ").Append(orderBy);
                }

                if (limit) { appendLimit(sql); }

                var compiler = new CompiledSql.Compiler(sql.ToString());
                if (wheres != null)
                {
                    foreach (var param in wheres)
                    {
                        compiler.SetParameter(param.Name, param.Type);
                    }
                }
                compiler.SetSql("SELECT", select);
                if (limit)
                {
                    compiler.SetParameter(LimitStartParam, DataType.Int32);
                    compiler.SetParameter(LimitCountParam, DataType.Int32);
                }

                return compiler.Build(SqlDialect);
            }

            protected CompiledSql.Compiler SelectSql<T>(String where, OrderBySql orderBy, bool limit)
            {
                EnsureSchema(typeof(T));
                return SelectSql(EnsureSchema(typeof(T)), where, orderBy, limit);
            }

            /// <summary>
            /// Returns the compiler unbuilt, because the raw where string can hold placeholders
            /// that only the caller can declare. The caller declares them and calls Build. The
            /// select list is built from the names of the table's columns.
            /// </summary>
            protected CompiledSql.Compiler SelectSql(ITableSchema table, string where, OrderBySql orderBy, bool limit)
            {
                var sql = new StringBuilder(256);
                sql.Append("SELECT $SELECT$ FROM ").Append(table.Name);
                if (where != null)
                {
                    sql.Append(" WHERE ").Append(where);
                }

                if (orderBy != null && !orderBy.IsEmpty)
                {
                    sql.Append(" ORDER BY ").Append(orderBy);
                }

                if (limit) { appendLimit(sql); }

                var compiler = new CompiledSql.Compiler(sql.ToString());
                compiler.SetSql("SELECT", new SelectColumns(table, table.Columns.Select(col => col.Name)));
                if (limit)
                {
                    compiler.SetParameter(LimitStartParam, DataType.Int32);
                    compiler.SetParameter(LimitCountParam, DataType.Int32);
                }


                return compiler;
            }

            /// <summary>
            /// Count comes first in the SQL text, even though the helpers take start before count.
            /// </summary>
            private static void appendLimit(StringBuilder sql)
            {
                sql.Append(" LIMIT $").Append(LimitCountParam).Append("$ OFFSET $").Append(LimitStartParam).Append('$');
            }

            /// <summary>
            /// A null or empty whereEquals produces an UPDATE without a WHERE clause, which affects
            /// every row.
            /// </summary>
            protected CompiledSql UpdateSql<T>(string[] updateColumns, string[] whereEquals)
            {
                var table = EnsureSchema(typeof(T));
                IWhereSql where = null;
                if (!whereEquals.IsNullOrEmpty())
                {
                    where = new WhereEquals(whereEquals);
                }
                return updateSql(table, updateColumns, where);
            }

            /// <summary>
            /// SET placeholders are "_" plus the column name, to match the base Update helper. They
            /// go into the same list as the WHERE parameters, so one loop declares both. SET
            /// columns pass through dialect.FormatColumn, while WhereEquals writes the bare name.
            /// Example: UpdateSql&lt;T&gt;({"state"}, {"id"}) gives UPDATE t SET
            /// &lt;state&gt;=$_state$ WHERE id=$id$.
            /// </summary>
            private CompiledSql updateSql(ITableSchema table, string[] updateColumns, IWhereSql where)
            {
                var sql = new StringBuilder(1024);
                sql.Append("UPDATE ").Append(table.Name).Append(" SET ");
                var columns = table.Columns;
                var dialect = SqlDialect;
                var wheres = new List<SqlParameter>();
                for (var i = 0; i < updateColumns.Length; ++i)
                {
                    if (i > 0) sql.Append(',');
                    var uc = updateColumns[i];
                    var column = columns[uc];
                    // An unknown column throws before the compiler is created.
                    if (column == null) throw new ArgumentException("No " + uc + " in " + table.Name);
                    var sp = new SqlParameter("_" + column.Name, column.DataType);
                    sql.Append(dialect.FormatColumn(column.Name)).Append("=$").Append(sp.Name).Append('$');
                    wheres.Add(sp);
                }

                if (where != null)
                {
                    sql.Append(" WHERE ");
                    where.AppendWhere(sql, wheres, table);
                }

                var compiler = new CompiledSql.Compiler(sql.ToString());
                foreach (var param in wheres)
                {
                    compiler.SetParameter(param.Name, param.Type);
                }

                return compiler.Build(SqlDialect);
            }

            /// <summary>
            /// Deletes by the single key column, whose placeholder carries the column's name.
            /// Tables with zero key columns or more than one throw in ensureUniqueKey.
            /// </summary>
            protected CompiledSql DeleteById<T>()
            {
                var table = EnsureSchema(typeof(T));
                return deleteSql(table, ensureUniqueKey(table).Name);
            }

            private static IColumnSchema ensureUniqueKey(ITableSchema table)
            {
                var keys = table.KeyColumns;
                if (keys.Count != 1) throw new ArgumentException("No unique key columns in " + table.Name);
                return keys[0];
            }

            protected CompiledSql DeleteSql<T>(params string[] whereEquals)
            {
                var table = EnsureSchema(typeof(T));
                return deleteSql(table, whereEquals);
            }

            /// <summary>
            /// With no columns, the statement is DELETE FROM table with no filter, which removes
            /// every row. Otherwise the conditions are column equalities joined by AND, written by
            /// WhereEquals.
            /// </summary>
            private CompiledSql deleteSql(ITableSchema table, params string[] whereEquals)
            {
                var sql = new StringBuilder(256);
                sql.Append("DELETE FROM ").Append(table.Name);
                if (whereEquals.IsNullOrEmpty())
                {
                    return new CompiledSql.Compiler(sql.ToString()).Build(SqlDialect);
                }
                sql.Append(" WHERE ");
                var wheres = new List<SqlParameter>(whereEquals.Length);
                new WhereEquals(whereEquals).AppendWhere(sql, wheres, table);
                var compiler = new CompiledSql.Compiler(sql.ToString());
                foreach (var pair in wheres)
                {
                    compiler.SetParameter(pair.Name, pair.Type);
                }
                return compiler.Build(SqlDialect);
            }

            /// <summary>
            /// Starts a group whose children are each put in parentheses and joined by the
            /// operator; see WhereCollection.
            /// </summary>
            protected WhereCollection WhereAnd()
            {
                return new WhereCollection("AND");
            }

            protected WhereCollection WhereOr()
            {
                return new WhereCollection("OR");
            }

            protected WhereConditional WhereEq(string column)
            {
                return new WhereConditional(column, "=");
            }

            /// <summary>
            /// The operator text is inserted verbatim between the column and the placeholder. For
            /// example, WhereOp("age", "&gt;=") writes age&gt;=$age$.
            /// </summary>
            protected WhereConditional WhereOp(string column, string op)
            {
                return new WhereConditional(column, op);
            }

            /// <summary>
            /// Starts a new ordering with one entry. Add or Sql chains further entries in order.
            /// </summary>
            protected OrderBySql OrderBy(string column, bool asc)
            {
                return new OrderBySql(this).Add(column, asc);
            }

            protected OrderBySql OrderBy(string column)
            {
                return OrderBy(column, true);
            }

            protected OrderBySql OrderBy()
            {
                return new OrderBySql(this);
            }

            /// <summary>
            /// A name/type pair collected while WHERE or SET text is written, then declared on the
            /// compiler.
            /// </summary>
            public class SqlParameter
            {
                public SqlParameter()
                {

                }

                public SqlParameter(string name, DataType type)
                {
                    this.Name = name;
                    this.Type = type;
                }

                public string Name { get; set; }

                public DataType Type { get; set; }

                public override string ToString()
                {
                    return this.Name + "(" + this.Type + ")";
                }
            }

            /// <summary>
            /// Appends its SQL text verbatim, so the text must already contain its $name$
            /// placeholders. Param declares each placeholder by name and takes its type from the
            /// named column. For example, Param("created", "since") types $since$ with the DataType
            /// of the created column.
            /// </summary>
            public class WhereNative : IWhereSql
            {
                private class Parameter
                {
                    public readonly string Column;
                    public readonly string Name;

                    public Parameter(string column, string name)
                    {
                        Column = column;
                        Name = name;
                    }
                }

                private readonly string _sql;
                private readonly IList<Parameter> _params = new List<Parameter>();

                public WhereNative(string sql)
                {
                    _sql = sql;
                }

                public WhereNative Param(string column)
                {
                    return Param(column, column);
                }

                public WhereNative Param(string column, string name)
                {
                    if (column == null) throw new ArgumentNullException("column");
                    if (name == null) throw new ArgumentNullException("name");
                    _params.Add(new Parameter(column, name));
                    return this;
                }

                /// <summary>
                /// Unknown columns throw ArgumentException when the template is built, not when
                /// Param is called.
                /// </summary>
                public void AppendWhere(StringBuilder sql, IList<SqlParameter> parameters, ITableSchema table)
                {
                    sql.Append(_sql);
                    var columns = table.Columns;
                    foreach (var p in _params)
                    {
                        var column = columns[p.Column];
                        if (column == null)
                            throw new ArgumentException("No " + p.Column + " in " + table.Name);
                        parameters.Add(new SqlParameter(p.Name, column.DataType));
                    }
                }

                public override string ToString()
                {
                    return _sql;
                }
            }

            /// <summary>
            /// For {"a","b"} it writes a=$a$ AND b=$b$ and declares a and b with their column
            /// types. Placeholders use the names the caller gave, while the SQL uses the schema's
            /// column names.
            /// </summary>
            public class WhereEquals : IWhereSql
            {
                private readonly string[] _columns;

                public WhereEquals(string[] columns)
                {
                    if (columns.IsNullOrEmpty()) throw new ArgumentException("No columns");
                    _columns = columns;
                }

                public void AppendWhere(StringBuilder sql, IList<SqlParameter> parameters, ITableSchema table)
                {
                    var columns = table.Columns;
                    for (var i = 0; i < _columns.Length; i++)
                    {
                        if (i > 0) sql.Append(" AND ");
                        var whereColumn = _columns[i];
                        var column = columns[whereColumn];
                        if (column == null)
                            throw new ArgumentException("No " + whereColumn + " in " + table.Name);
                        sql.Append(column.Name).Append("=$").Append(whereColumn).Append('$');
                        parameters.Add(new SqlParameter(whereColumn, column.DataType));
                    }
                }

                public override string ToString()
                {
                    return _columns.Join(" AND ");
                }
            }

            /// <summary>
            /// A single comparison whose placeholder is named after the column, for example
            /// column=$column$ when the operator is =.
            /// </summary>
            public class WhereConditional : IWhereSql
            {
                private readonly string _column;
                private readonly string _operator;

                public WhereConditional(string column, string op)
                {
                    if (column == null) throw new ArgumentNullException("column");
                    if (op == null) throw new ArgumentNullException("op");
                    _column = column;
                    _operator = op;
                }

                public void AppendWhere(StringBuilder sql, IList<SqlParameter> parameters, ITableSchema table)
                {
                    var column = table.Columns[_column];
                    if (column == null)
                        throw new ArgumentException("No " + _column + " in " + table.Name);
                    sql.Append(column.Name).Append(_operator).Append('$').Append(_column).Append('$');
                    parameters.Add(new SqlParameter(_column, column.DataType));
                }

                public override string ToString()
                {
                    return _column + _operator + "?";
                }
            }

            /// <summary>
            /// Example: WhereAnd().Add(WhereEq("a")).Add(WhereOp("b", "&lt;")) writes (a=$a$) AND
            /// (b&lt;$b$). Parameters of nested conditions join the shared list in the order they
            /// are written. Groups can nest, because a group is itself an IWhereSql.
            /// </summary>
            public class WhereCollection : IWhereSql
            {
                private readonly string _operator;
                private readonly IList<IWhereSql> _wheres = new List<IWhereSql>();

                public WhereCollection(string op)
                {
                    _operator = op;
                }

                public WhereCollection Add(IWhereSql where)
                {
                    if (where == null) throw new ArgumentNullException("where");
                    _wheres.Add(where);
                    return this;
                }

                public void AppendWhere(StringBuilder sql, IList<SqlParameter> parameters, ITableSchema table)
                {
                    for (int i = 0, c = _wheres.Count; i < c; ++i)
                    {
                        var where = _wheres[i];
                        if (i > 0)
                        {
                            sql.Append(' ').Append(_operator).Append(' ');
                        }
                        sql.Append('(');
                        where.AppendWhere(sql, parameters, table);
                        sql.Append(')');
                    }
                }

                public override string ToString()
                {
                    return _wheres.Join(_operator);
                }
            }

            /// <summary>
            /// Entries keep insertion order. Ascending and descending entries pass the column
            /// through the dialect's FormatColumn, while native entries are inserted verbatim.
            /// </summary>
            public class OrderBySql
            {
                private readonly SqlBuilder _owner;
                private readonly IList<Tuple<string, OrderType>> _columns = new List<Tuple<string, OrderType>>();

                private enum OrderType
                {
                    Asc,
                    Desc,
                    Native,
                }

                public OrderBySql(SqlBuilder owner)
                {
                    _owner = owner;
                }

                /// <summary>
                /// Adds a raw ordering fragment that skips dialect formatting. A null or empty
                /// fragment throws.
                /// </summary>
                public OrderBySql Sql(string sql)
                {
                    if (String.IsNullOrEmpty(sql)) throw new ArgumentNullException("sql");
                    _columns.Add(new Tuple<string, OrderType>(sql, OrderType.Native));
                    return this;
                }

                public OrderBySql Add(string column, bool asc)
                {
                    if (column == null) throw new ArgumentNullException("column");
                    _columns.Add(new Tuple<string, OrderType>(column, asc ? OrderType.Asc : OrderType.Desc));
                    return this;
                }

                public bool IsEmpty { get { return _columns.Count == 0; } }

                /// <summary>
                /// Example: OrderBy("name").Add("age", false) gives &lt;name&gt;,&lt;age&gt; DESC,
                /// where &lt;...&gt; is the dialect's formatting. The dialect is read from the
                /// owning SqlBuilder each time the text is produced.
                /// </summary>
                public override String ToString()
                {
                    var sql = new StringBuilder(_columns.Count + 32);
                    var dialect = _owner.SqlDialect;
                    for (int i = 0, c = _columns.Count; i < c; ++i)
                    {
                        if (i > 0) sql.Append(',');
                        var column = _columns[i];
                        switch (column.Item2)
                        {
                            case OrderType.Asc:
                                sql.Append(dialect.FormatColumn(column.Item1));
                                break;

                            case OrderType.Desc:
                                sql.Append(dialect.FormatColumn(column.Item1)).Append(" DESC");
                                break;

                            case OrderType.Native:
                                sql.Append(column.Item1);
                                break;
                        }
                    }
                    return sql.ToString();
                }
            }

            public interface IWhereSql
            {
                void AppendWhere(StringBuilder sql, IList<SqlParameter> parameters, ITableSchema table);
            }
        }

        /// <summary>
        /// Built once per result set. The constructor maps each reader field by name to the schema
        /// column of T, leaving null for fields that T's table does not define. Load then copies
        /// each mapped value into a new T after converting it with the dialect's FromDbValue for
        /// the column's DataType.
        /// </summary>
        private class TableLoader<T> where T : new()
        {
            private readonly IColumnSchema[] _columns;
            private readonly object[] _values;
            private readonly ISqlDialect _dialect;

            public TableLoader(IDataReader reader, ISqlDialect dialect)
            {
                var columns = TableSchemaRegistry.GetTable(typeof(T)).Columns;
                _columns = new IColumnSchema[reader.FieldCount];
                for (int i = 0; i < _columns.Length; ++i)
                {
                    var columnName = reader.GetName(i);
                    _columns[i] = columns[columnName];
                }
                // _values is reused as the GetValues buffer for every row, so one loader must not
                // load two rows at the same time.
                _values = new object[_columns.Length];
                _dialect = dialect;
            }

            public T Load(IDataReader reader)
            {
                T result = new T();
                var accessor = TableSchemaRegistry.GetAccessor(result);
                reader.GetValues(_values);
                for (int i = 0; i < _columns.Length; ++i)
                {
                    var column = _columns[i];
                    if (column != null)
                    {
                        var value = _values[i];
                        value = _dialect.FromDbValue(value, column.DataType);
                        // The result of TrySetValue is ignored, so a column the accessor cannot
                        // set is skipped without an error.
                        accessor.TrySetValue(column.Name, value);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Id and Type are fixed at creation. Entity, Old and Properties stay writable, so
        /// UpdateEventCollection can fold later changes into the same event. Properties stays null
        /// unless the collection fills it.
        /// </summary>
        protected class UpdateEvent<TEntity, TId>
        {
            public readonly TId Id;
            public readonly UpdateEventType Type;
            public TEntity Entity;
            public TEntity Old;
            public HashSet<string> Properties;

            private UpdateEvent(UpdateEventType type, TEntity entity, TEntity old, TId id)
            {
                Type = type;
                Entity = entity;
                Old = old;
                Id = id;
            }

            public override string ToString()
            {
                return Type + ":" + Id;
            }

            /// <summary>
            /// Old stays default here. Only Updated(newEntity, oldEntity, id) records a previous
            /// entity.
            /// </summary>
            public static UpdateEvent<TEntity, TId> Created(TEntity entity, TId id)
            {
                return new UpdateEvent<TEntity, TId>(UpdateEventType.Created, entity, default(TEntity), id);
            }

            public static UpdateEvent<TEntity, TId> updated(TEntity entity, TId id)
            {
                return new UpdateEvent<TEntity, TId>(UpdateEventType.Updated, entity, default(TEntity), id);
            }

            public static UpdateEvent<TEntity, TId> Updated(TEntity newEntity, TEntity oldEntity, TId id)
            {
                return new UpdateEvent<TEntity, TId>(UpdateEventType.Updated, newEntity, oldEntity, id);
            }

            /// <summary>
            /// For callers that know only the id; Entity is left default.
            /// </summary>
            public static UpdateEvent<TEntity, TId> Deleted(TId sysId)
            {
                return new UpdateEvent<TEntity, TId>(UpdateEventType.Deleted, default(TEntity), default(TEntity), sysId);
            }

            public static UpdateEvent<TEntity, TId> Deleted(TEntity entity, TId id)
            {
                return new UpdateEvent<TEntity, TId>(UpdateEventType.Deleted, entity, default(TEntity), id);
            }
        }

        /// <summary>
        /// Keeps at most one pending event per id, as given by getId, and folds later notifications
        /// into it. Created and both Deleted overloads always replace whatever is stored.
        /// Enumeration yields the stored events in the dictionary's order, which need not match the
        /// order of the calls.
        /// </summary>
        protected class UpdateEventCollection<TEntity, TId> : IEnumerable<UpdateEvent<TEntity, TId>>
            where TEntity : class
        {
            private readonly Func<TEntity, TId> _getId;
            private readonly IDictionary<TId, UpdateEvent<TEntity, TId>> _events =
                new Dictionary<TId, UpdateEvent<TEntity, TId>>();

            public UpdateEventCollection(Func<TEntity, TId> getId)
            {
                _getId = getId;
            }

            public void Created(TEntity entity)
            {
                var id = _getId(entity);
                _events[id] = UpdateEvent<TEntity, TId>.Created(entity, id);
            }

            public void Updated(TEntity entity, IEnumerable<string> properties)
            {
                Updated(entity, default(TEntity), properties);
            }

            /// <summary>
            /// Merge rules: after Created, the event stays Created and only takes the newest
            /// entity. After Updated, the entity is replaced, the first Old is kept, and the
            /// property names are merged when both sets exist, while a stored null set stays null.
            /// After Deleted, the entity is recorded as Created again. Example: Updated(e, {"a"})
            /// then Updated(e2, {"b"}) leaves one Updated event for e2 with properties {a, b}.
            /// </summary>
            public void Updated(TEntity newEntity, TEntity oldEntity, IEnumerable<string> properties)
            {
                var id = _getId(newEntity);
                UpdateEvent<TEntity, TId> evt;
                if (_events.TryGetValue(id, out evt))
                {
                    switch (evt.Type)
                    {
                        case UpdateEventType.Created:
                            evt.Entity = newEntity;
                            break;

                        case UpdateEventType.Updated:
                            evt.Entity = newEntity;
                            if (properties != null && evt.Properties != null)
                            {
                                foreach (var p in properties)
                                {
                                    evt.Properties.Add(p);
                                }
                            }
                            break;

                        case UpdateEventType.Deleted:
                            _events[id] = UpdateEvent<TEntity, TId>.Created(newEntity, id);
                            break;
                    }
                }
                else
                {
                    // With no earlier event, a new Updated event copies the names into its own
                    // set. Null properties leave the set null.
                    var evt2 = UpdateEvent<TEntity, TId>.Updated(newEntity, oldEntity, id);
                    if (properties != null)
                    {
                        evt2.Properties = new HashSet<string>();
                        foreach (var p in properties)
                        {
                            evt2.Properties.Add(p);
                        }
                    }
                    _events[id] = evt2;
                }
            }

            /// <summary>
            /// Replaces any pending event, so Created followed by Deleted leaves a Deleted event
            /// for that id rather than removing the entry.
            /// </summary>
            public void Deleted(TEntity entity)
            {
                var id = _getId(entity);
                _events[id] = UpdateEvent<TEntity, TId>.Deleted(entity, id);
            }

            public void Deleted(TId id)
            {
                _events[id] = UpdateEvent<TEntity, TId>.Deleted(id);
            }

            public IEnumerator<UpdateEvent<TEntity, TId>> GetEnumerator()
            {
                return _events.Values.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        protected enum UpdateEventType
        {
            Created,
            Updated,
            Deleted,
        }
    }
}
