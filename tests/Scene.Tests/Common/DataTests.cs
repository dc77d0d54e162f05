/*
 * Runs the SQLite data layer against a real database file. Each test gets its own temporary
 * directory and an Item and a DelayedTask table, because xUnit builds a new instance per test and
 * calls Dispose afterwards. Tests open short-lived contexts from the shared factory. They check
 * entity round trips, SQL built from criteria and sort columns, compiled SQL with named parameters
 * and paging, and transaction rollback. They also cover the exceptions the layer raises for
 * unbound parameters, missed updates and files that are not databases.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Values;
using Xunit;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;

namespace Scene.Tests.Common
{
    /// <summary>
    /// The SQLite layer as the program joins it (SQLiteTask, DbModelMapperRuntime and the
    /// mappers): SQLiteDatabase + DataContextFactory, DataUtil, NativeSql/CompiledSql.
    /// </summary>
    public class DataTests : IDisposable
    {
        /// <summary>
        /// Test entity mapped by attributes to Item; SysId starts at -1, and the insert writes the
        /// generated key back into it.
        /// </summary>
        [DbTable("Item")]
        public class DbTestItem
        {
            [DbColumn("sysId", DataType = DataType.Int32, AutoIncrement = true, Unique = true, Nullable = false)]
            public int SysId { get; set; } = -1;
            [DbColumn("name", DataType = DataType.String)]
            public string Name { get; set; }
            [DbColumn("count", DataType = DataType.Int32)]
            public int Count { get; set; }
            [DbColumn("price", DataType = DataType.Money)]
            public decimal Price { get; set; }
            [DbColumn("data", DataType = DataType.Bytes)]
            public byte[] Data { get; set; }
            /// <summary>
            /// CreatedAt is stored through an INTEGER column and TakenAt through a TEXT one, so the
            /// two date types are checked against different storage.
            /// </summary>
            [DbColumn("createdAt", DataType = DataType.DateTime2WithTZ)]
            public DateTime CreatedAt { get; set; }
            [DbColumn("takenAt", DataType = DataType.DateTime)]
            public DateTime TakenAt { get; set; }
        }

        private readonly string _dir;
        private readonly SQLiteDatabase _db;
        private readonly IDataContextFactory _factory;

        public DataTests()
        {
            TestRoot.Ensure();
            _dir = TestRoot.NewTempDir();
            // The connection string SQLiteTask uses.
            _db = new SQLiteDatabase("Data Source=\"" + Path.Combine(_dir, "scene.db") + "\";Pooling=true;Default IsolationLevel=ReadCommitted;");
            _factory = new DataContextFactory(_db);
            // Column types follow how each DataType is stored here: Money as TEXT, Bytes as BLOB,
            // DateTime2WithTZ as INTEGER and DateTime as TEXT.
            Exec("CREATE TABLE Item (sysId INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, count INTEGER, price TEXT, data BLOB, createdAt INTEGER, takenAt TEXT)");
            Exec("CREATE TABLE DelayedTask (sysId INTEGER PRIMARY KEY AUTOINCREMENT, accountId INTEGER NOT NULL, type INTEGER NOT NULL, schedule INTEGER NOT NULL, searchKey TEXT, data1 TEXT, data2 TEXT, retry INTEGER NOT NULL)");
        }

        public void Dispose()
        {
            // Pooled connections can still hold scene.db open, and the recursive delete can then
            // fail.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        private void Exec(string sql)
        {
            using (var dc = _factory.Create())
            {
                // Execute hands the callback a statement and returns whatever the callback
                // returns; DDL is run this way because no entity mapping covers it.
                dc.Execute((stmt, d) => { stmt.Sql = sql; return stmt.ExecuteNonQuery(); });
            }
        }

        /// <summary>
        /// Inserts all rows in one transaction, in argument order, and returns the entities with
        /// their keys set. On the fresh AUTOINCREMENT table the keys are 1, 2, 3 and so on.
        /// </summary>
        private DbTestItem[] AddItems(params (string Name, int Count)[] rows)
        {
            using (var dc = _factory.Create())
            {
                dc.BeginTransaction();
                var items = rows.Select(r => new DbTestItem { Name = r.Name, Count = r.Count }).ToArray();
                foreach (var item in items)
                {
                    dc.Insert(item);
                }
                dc.CommitTransaction();
                return items;
            }
        }

        [Fact]
        public void Entity_RoundTripsThroughDataContext_WithDateBytesAndMoney()
        {
            // The values target encoding limits: non-ASCII text and quotes, 15 integer digits in
            // the price, bytes 0 and 255, a leap day with milliseconds and a Local kind, and a
            // date without milliseconds or kind.
            var item = new DbTestItem
            {
                Name = "Tōkyō 'photos'",
                Count = 42,
                Price = 123456789012345.678900m,
                Data = new byte[] { 0, 1, 127, 128, 255 },
                CreatedAt = new DateTime(2024, 2, 29, 23, 59, 58, 123, DateTimeKind.Local),
                TakenAt = new DateTime(2023, 12, 31, 8, 5, 9),
            };
            using (var dc = _factory.Create())
            {
                dc.BeginTransaction();
                dc.Insert(item);
                dc.CommitTransaction();
            }
            // The key starts at -1, so a positive value can only come from the insert writing the
            // generated key back.
            Assert.True(item.SysId > 0, "auto-increment key is set back on insert");

            DbTestItem loaded;
            using (var dc = _factory.Create())
            {
                loaded = dc.Load<DbTestItem>(item.SysId);
            }
            Assert.Equal(item.Name, loaded.Name);
            Assert.Equal(42, loaded.Count);
            // Decimal equality ignores trailing zeros, so this checks the value only. Its 19
            // significant digits exceed what a double holds exactly, so any pass through floating
            // point would show here.
            Assert.Equal(123456789012345.6789m, loaded.Price);
            Assert.Equal(item.Data, loaded.Data);
            // DateTime equality compares ticks and ignores Kind, so the milliseconds must survive
            // but the loaded Kind is not checked.
            Assert.Equal(item.CreatedAt, loaded.CreatedAt);
            Assert.Equal(item.TakenAt, loaded.TakenAt);
        }

        [Fact]
        public void Select_BuildsParameterizedWhereFromCriteria_AndOrdersBySortColumns()
        {
            // Keys 1 to 5 in this order: O'Brien 5, O'Brien 2, Smith 9, O'Brien 3, O'Brien 5.
            AddItems(("O'Brien", 5), ("O'Brien", 2), ("Smith", 9), ("O'Brien", 3), ("O'Brien", 5));
            // Inputs as a search form gives them: text for numbers, blanks and absent values skipped.
            var inputs = new DictionaryPropertyAccessor();
            inputs["name"] = "O'Brien";
            // The padded text is parsed as Int32 3, as the selected rows below show.
            inputs["minCount"] = " 3 ";
            // A blank maxPrice and the missing "absent" input produce no condition, so the
            // expected SQL holds only two terms.
            inputs["maxPrice"] = "  ";
            var where = new CriteriaCollectionBuilder(CriteriaCollection.Op.And)
                .Add(new CriteriaBuilder { InputName = "name", Column = "name" })
                .Add(new CriteriaBuilder { InputName = "minCount", Column = "count", DataType = DataType.Int32, Operator = Criteria.Op.GreaterEqual })
                .Add(new CriteriaBuilder { InputName = "maxPrice", Column = "price", DataType = DataType.Money, Operator = Criteria.Op.LessEqual })
                .Add(new CriteriaBuilder { InputName = "absent", Column = "data" })
                .Build(inputs);
            var sorts = new SortColumnCollection();
            // The second argument picks direction: false gives DESC and true gives ASC, so rows
            // sort by count descending, then by key ascending.
            sorts.AddTail("count", false);
            sorts.AddTail("sysId", true);

            using (var dc = _factory.Create())
            {
                string text = dc.Execute((stmt, d) =>
                {
                    var sb = new StringBuilder();
                    where.AddSql(sb, stmt, d);
                    sb.Append(" ORDER BY ");
                    sorts.AddSql(sb, d);
                    return sb.ToString();
                });
                // Values are bound as ? parameters and columns are bracketed, so the quote in
                // O'Brien never appears in the SQL text.
                Assert.Equal("([name] = ?) AND ([count] >= ?) ORDER BY [count] DESC,[sysId] ASC", text);

                var rows = dc.Select<DbTestItem>(new NativeSql("SELECT $COLUMNS$ FROM Item WHERE $WHERE$ ORDER BY $ORDER$"), where, sorts);
                // O'Brien with count of at least 3 keeps keys 1 (5), 4 (3) and 5 (5); sorting by
                // count descending, then key, gives (5,1), (5,5), (3,4).
                Assert.Equal(new[] { (5, 1), (5, 5), (3, 4) }, rows.Select(r => (r.Count, r.SysId)));
            }
        }

        [Fact]
        public void CompiledSql_BindsNamedParametersByPosition_AndPagesWithLimit()
        {
            // Name "a" has counts 1, 4, 3, 2 and 6; "b" with 5 checks the name filter.
            AddItems(("a", 1), ("a", 4), ("b", 5), ("a", 3), ("a", 2), ("a", 6));
            // The shape SqliteMapperBase.SqlBuilder compiles once per mapper and runs many times.
            var sql = new CompiledSql.Compiler("SELECT $SELECT$ FROM Item WHERE (name=$name$) AND (count>=$count$) ORDER BY [count] LIMIT $limitCount$ OFFSET $limitStart$")
                .SetParameter("name", DataType.String)
                .SetParameter("count", DataType.Int32)
                .SetSql("SELECT", new SelectColumns(TableSchemaRegistry.GetTable(typeof(DbTestItem))))
                .SetParameter("limitCount", DataType.Int32)
                .SetParameter("limitStart", DataType.Int32)
                .Build(_db);

            using (var dc = _factory.Create())
            {
                Func<int, int[]> page = start => dc.Execute((stmt, d) =>
                {
                    // Set in another order than the placeholders appear.
                    sql.CreateBuilder(stmt, d).SetParameter("limitStart", start).SetParameter("limitCount", 2)
                        .SetParameter("count", 2).SetParameter("name", "a").Build();
                    return DataUtil.Load<DbTestItem>(stmt, d).Select(r => r.Count).ToArray();
                });
                // Counts of at least 2 under "a" sort to 2, 3, 4, 6: offset 0 gives 2,3, offset 2
                // gives 4,6, offset 4 gives nothing.
                Assert.Equal(new[] { 2, 3 }, page(0));
                Assert.Equal(new[] { 4, 6 }, page(2));
                Assert.Empty(page(4));
            }
        }

        /// <summary>
        /// DbDelayedTaskMapper selects due tasks with "schedule&lt;=$schedule$ ORDER BY schedule" and
        /// reads the column back as Java time; DateTime2 columns (11 in the model) must therefore
        /// compare in time order and keep their milliseconds.
        /// </summary>
        [Fact]
        public void DateTime2Column_OfRealEntity_KeepsTimeOrderAndValue()
        {
            // Out of order, across a year boundary and with milliseconds, so both ordering and
            // precision must survive storage.
            var schedules = new[]
            {
                new DateTime(2025, 12, 31, 23, 0, 0, 250, DateTimeKind.Local),
                new DateTime(2026, 1, 1, 0, 0, 0, 500, DateTimeKind.Local),
                new DateTime(2025, 6, 1, 10, 0, 0, DateTimeKind.Local),
            };
            using (var dc = _factory.Create())
            {
                foreach (var s in schedules)
                {
                    dc.Insert(new DbDelayedTask { AccountId = 1, Type = DelayedTaskType.DirectoryDelete, Schedule = s, Data1 = "/tmp/x" });
                }
                var sql = new CompiledSql.Compiler("SELECT $SELECT$ FROM DelayedTask WHERE (accountId=$accountId$) AND (schedule<=$schedule$) ORDER BY [schedule] LIMIT $limitCount$ OFFSET $limitStart$")
                    .SetParameter("accountId", DataType.Int32)
                    .SetParameter("schedule", DataType.DateTime2)
                    .SetSql("SELECT", new SelectColumns(TableSchemaRegistry.GetTable(typeof(DbDelayedTask))))
                    .SetParameter("limitCount", DataType.Int32)
                    .SetParameter("limitStart", DataType.Int32)
                    .Build(_db);
                var due = dc.Execute((stmt, d) =>
                {
                    // At the 23:30 cutoff the June task and the 23:00:00.250 task are due and the
                    // 2026 one is not; sorting by schedule gives schedules[2], then schedules[0].
                    sql.CreateBuilder(stmt, d).SetParameter("accountId", 1).SetParameter("schedule", new DateTime(2025, 12, 31, 23, 30, 0, DateTimeKind.Local))
                        .SetParameter("limitStart", 0).SetParameter("limitCount", 10).Build();
                    return DataUtil.Load<DbDelayedTask>(stmt, d);
                });
                Assert.Equal(new[] { schedules[2], schedules[0] }, due.Select(t => t.Schedule));
            }
        }

        [Fact]
        public void SqlBuilders_RefuseToRunWithUnboundParameters()
        {
            var sql = new CompiledSql.Compiler("SELECT sysId FROM Item WHERE count>=$count$ LIMIT $limitCount$")
                .SetParameter("count", DataType.Int32)
                .SetParameter("limitCount", DataType.Int32)
                .Build(_db);
            using (var dc = _factory.Create())
            {
                dc.Execute((stmt, d) =>
                {
                    // Only count is bound; limitCount stays open.
                    var b = sql.CreateBuilder(stmt, d).SetParameter("count", 1);
                    // Build refuses to run while limitCount is unbound, and binding a name the SQL
                    // lacks also throws. NativeSql with an unfilled $name$ fails the same way.
                    Assert.Throws<InvalidOperationException>(() => b.Build());
                    Assert.Throws<InvalidOperationException>(() => b.SetParameter("unknown", 1));
                    Assert.Throws<InvalidOperationException>(() => new NativeSql("SELECT * FROM Item WHERE name=$name$").CreateBuilder(stmt, d).Build());
                    // Execute's callback must return a value; 0 is unused.
                    return 0;
                });
            }
        }

        [Fact]
        public void FailedWrite_Throws_AndRollbackDiscardsTheTransaction()
        {
            var kept = AddItems(("kept", 1))[0];
            using (var dc = _factory.Create())
            {
                dc.BeginTransaction();
                dc.Insert(new DbTestItem { Name = "new", Count = 2 });
                // Key 999 matches no row, since only kept and the uncommitted insert exist.
                var stale = new DbTestItem { SysId = 999, Name = "gone", Count = 3 };
                var changed = new DbTestItem { SysId = 999, Name = "gone", Count = 4 };
                // With the third argument true, an update that changes no row throws DataException
                // instead of going unnoticed.
                var ex = Assert.Throws<DataException>(() => dc.Update(changed, stale, true));
                Assert.Contains("No rows updated", ex.Message);
                // The rollback also discards the "new" insert, so only kept remains.
                dc.RollbackTransaction();

                var rows = dc.Select<DbTestItem>(new NativeSql("SELECT $COLUMNS$ FROM Item"), null, null);
                Assert.Equal(new[] { kept.SysId }, rows.Select(r => r.SysId));

                // An inner rollback discards the whole transaction, and the outer level cannot commit.
                dc.BeginTransaction();
                dc.BeginTransaction();
                dc.Insert(new DbTestItem { Name = "inner", Count = 5 });
                // This rollback at the inner level ends the whole transaction: the outer commit
                // throws, and the "inner" row is absent from the next select on the same context.
                dc.RollbackTransaction();
                Assert.Throws<InvalidOperationException>(() => dc.CommitTransaction());
                rows = dc.Select<DbTestItem>(new NativeSql("SELECT $COLUMNS$ FROM Item"), null, null);
                Assert.Equal(new[] { kept.SysId }, rows.Select(r => r.SysId));
            }
        }

        [Fact]
        public void OpeningAFileThatIsNotADatabase_ThrowsDbCorruptedException()
        {
            var path = Path.Combine(_dir, "broken.db");
            // A file of 'x' characters lacks the SQLite header, so it cannot be opened as a
            // database.
            File.WriteAllText(path, new string('x', 4096));
            var broken = new DataContextFactory(new SQLiteDatabase("Data Source=\"" + path + "\";Pooling=true;Default IsolationLevel=ReadCommitted;"));
            // Create itself must not throw, since it runs outside Assert.Throws; the error appears
            // on the first statement.
            using (var dc = broken.Create())
            {
                // SQLiteTask's first read of an existing file.
                Assert.Throws<DbCorruptedException>(() => dc.Execute((stmt, d) =>
                {
                    stmt.Sql = "PRAGMA user_version";
                    using (var rdr = stmt.ExecuteReader())
                    {
                        // user_version is read the way an existing file is first read; 0 covers
                        // the case of no row.
                        return rdr.Read() ? rdr.GetInt32(0) : 0;
                    }
                }));
            }
        }
    }
}
