/*
 * Stores and reads delayed-task rows in SQLite for one account, with account id -1 marking global
 * tasks that belong to no single account. Every query and statement is built once, on first use,
 * by a lazily created DelayedTaskSqls and then reused by all methods. Create, update and delete
 * add an entry to an event collection kept in the current transaction context. The first entry in
 * a transaction also hooks DispatchUpdateEvents to OnCommitted, which raises the public events
 * from that collection. The scheduling lookups check the account's own tasks and the global ones
 * so the earliest due time across both can be found.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Values;
using Zalritia.Common;
using Zalritia.Common.Logging;

namespace Scene.Model.Core.Db.Mappers {
    public class DbDelayedTaskMapper : SqliteMapperBase, IDelayedTaskMapper {
        /// <summary>
        /// Account used to filter queries and stamped on created tasks; the global variants pass -1
        /// instead.
        /// </summary>
        private readonly int _accountId;
        private readonly SyncLazyRef<DelayedTaskSqls> _sqls;

        public DbDelayedTaskMapper(IModelMapperHost host, int accountId)
            : base( host ) {
            _accountId = accountId;
            // The lambda captures this, so no SQL is built in the constructor; it is built on the
            // first access to Value.
            _sqls = new SyncLazyRef<DelayedTaskSqls>( () => new DelayedTaskSqls( this ) );
        }

        public DbDelayedTask GetDelayedTaskById(long id) {
            var sql = _sqls.Value;
            // Filters by sysId only, so a task of any account, including a global one, can be
            // returned.
            return SelectFirst<DbDelayedTask>( sql.SelectById, new object[] { id }, sql.WhereId );
        }

        public IList<DbDelayedTask> GetDelayedTasks() {
            var sql = _sqls.Value;
            // Returns only this account's tasks, ordered by sysId; global (-1) tasks are not
            // included.
            return SelectList<DbDelayedTask>( sql.SelectAll, new object[] { _accountId }, sql.WhereAccountId );
        }

        public IList<DbDelayedTask> GetDelayedTaskBySearchKey(DelayedTaskType type, string searchKey) {
            var sql = _sqls.Value;
            // The type is stored as its integer value, and the three values follow the order of
            // the WhereSearchKey names.
            return SelectList<DbDelayedTask>( sql.SelectBySearchKey, new object[] { _accountId, (int)type, searchKey }, sql.WhereSearchKey );
        }

        public IList<DbDelayedTask> GetScheduledDelayedTask(DateTime max, int count) {
            return GetScheduledDelayedTaskByMax( _accountId, max, count );
        }

        public IList<DbDelayedTask> GetGlobalScheduledDelayedTask(DateTime max, int count) {
            // -1 selects the global tasks rather than this account's.
            return GetScheduledDelayedTaskByMax( -1, max, count );
        }

        protected IList<DbDelayedTask> GetScheduledDelayedTaskByMax(int accountId, DateTime max, int count) {
            var sql = _sqls.Value;
            // Rows with schedule <= max, earliest first, from offset 0 and at most count rows;
            // with count 10 it gives the ten earliest due tasks.
            return SelectList<DbDelayedTask>( sql.SelectByMaxSchedule, new object[] { accountId, max }, sql.WhereScheule, 0, count );
        }

        public DateTime? GetNextSchedule() {
            // Picks the earlier of the two; for example global 10:00 and local 9:30 gives 9:30. On
            // a tie the local value is returned, because the comparison is strict. The result is
            // null only when neither query finds a row.
            DateTime? global = GetNextSchedule( -1 );
            DateTime? local = GetNextSchedule( _accountId );
            if ( !global.HasValue ) {
                return local;
            }
            if ( !local.HasValue ) {
                return global;
            }
            return global.Value < local.Value ? global : local;
        }

        protected DateTime? GetNextSchedule(int accountId) {
            var sql = _sqls.Value;
            // Reads only the schedule column, sorted ascending with a limit of 1, so the single
            // row is the earliest.
            IList<long> list = SelectSingleList<long>( sql.SelectScheduleByAccountId, new object[] { accountId }, sql.WhereAccountId, 0, 1 );
            if ( list.Count==0) {
                return null;
            }
            // The column holds a long, which is turned back into a DateTime here.
            return RxTypeUtil.FromJavaTime( list[0] );
        }

        public void CreateDelayedTask(DbDelayedTask entity) {
            CreateDelayedTask( entity, _accountId );
        }

        public void CreateGlobalDelayedTask(DbDelayedTask entity) {
            CreateDelayedTask( entity, -1 );
        }

        protected void CreateDelayedTask(DbDelayedTask entity, int accountId) {
            // Overwrites any AccountId already set on the entity.
            entity.AccountId = accountId;
            Create( entity );
            // Only queues the Created event; subscribers are told when OnCommitted fires.
            OnDelayedTaskCreated( entity );
        }

        public bool UpdateDelayedTask(DbDelayedTask entity, string[] properties, object cacheKey) {
            // A non-positive result means no row was changed, and no Updated event is queued.
            if ( _sqls.Value.UpdateSqls.Update( entity, properties, cacheKey ) <= 0 ) {
                return false;
            }
            OnDelayedTaskUpdated( entity, properties );
            return true;
        }

        public bool DeleteDelayedTask(long id) {
            var sql = _sqls.Value;
            // Returns false with no queued event when no row has that id.
            if ( ExecuteNonQuery( sql.DeleteById, new object[] { id }, sql.WhereId ) <= 0 ) {
                return false;
            }
            OnDelayedTaskDeleted( id );
            return true;
        }

        public void DeleteAll() {
            var sql = _sqls.Value;
            // Removes only this account's rows, so global tasks stay; no Deleted events are queued
            // for these rows.
            ExecuteNonQuery( sql.DeleteAll, new object[] { _accountId }, sql.WhereAccountId );
        }

        /// <summary>
        /// An override that does not call the base stops Created events from being queued.
        /// </summary>
        protected virtual void OnDelayedTaskCreated(DbDelayedTask entity) {
            UpdateEvents.Created( entity );
        }

        protected virtual void OnDelayedTaskUpdated(DbDelayedTask entity, IEnumerable<string> properties) {
            UpdateEvents.Updated( entity, properties );
        }

        protected virtual void OnDelayedTaskDeleted(long id) {
            UpdateEvents.Deleted( id );
        }

        public event Action<DbDelayedTask> DelayedTaskCreated;
        public event Action<DbDelayedTask, HashSet<string>> DelayedTaskUpdated;
        public event Action<long> DelayedTaskDeleted;
        private readonly Object UpdateEventsKey = new Object();

        protected UpdateEventCollection<DbDelayedTask, long> UpdateEvents {
            get {
                // Kept under UpdateEventsKey in the transaction context, so each transaction
                // gathers its own collection.
                var events = (UpdateEventCollection<DbDelayedTask, long>)GetTransactionContext( UpdateEventsKey );
                if ( events == null ) {
                    // Events are identified by the entity's SysId.
                    events = new UpdateEventCollection<DbDelayedTask, long>( e => e.SysId );
                    SetTransactionContext( UpdateEventsKey, events );
                    // Runs only when the collection is first created, so the dispatcher is hooked
                    // once per transaction.
                    OnCommitted += DispatchUpdateEvents;
                }
                return events;
            }
        }

        protected void DispatchUpdateEvents() {
            // Reads back the collection that UpdateEvents stored for this transaction.
            var events = (UpdateEventCollection<DbDelayedTask, long>)GetTransactionContext( UpdateEventsKey );
            foreach ( UpdateEvent<DbDelayedTask, long> e in events ) {
                switch ( e.Type ) {
                    case UpdateEventType.Created:
                        DelayedTaskCreated?.Invoke( e.Entity );
                        break;
                    case UpdateEventType.Updated:
                        DelayedTaskUpdated?.Invoke( e.Entity, e.Properties );
                        break;
                    case UpdateEventType.Deleted:
                        DelayedTaskDeleted?.Invoke( e.Id );
                        break;
                }
            }
        }


        private class DelayedTaskSqls : SqlBuilder {
            public readonly string[] WhereAccountId;
            public readonly string[] WhereId;
            public readonly string[] WhereSearchKey;
            public readonly string[] WhereScheule;
            public readonly CompiledSql SelectById;
            public readonly CompiledSql SelectBySearchKey;
            public readonly CompiledSql SelectByMaxSchedule;
            public readonly CompiledSql SelectScheduleByAccountId;
            public readonly CompiledSql SelectAll;
            public readonly TableUpdatorById<DbDelayedTask> UpdateSqls;
            public readonly CompiledSql DeleteById;
            public readonly CompiledSql DeleteAll;

            public DelayedTaskSqls(DbDelayedTaskMapper owner)
                : base( owner ) {

                // Column names for the where clauses; each caller passes its values in the same
                // order as these names.
                WhereId = new string[] { "sysId" };
                WhereSearchKey = new string[] { "accountId", "type", "searchKey" };
                WhereAccountId = new string[] { "accountId" };
                WhereScheule = new string[] { "accountId", "schedule" };

                SelectById = SelectSql<DbDelayedTask>( WhereId, (OrderBySql)null );
                SelectBySearchKey = SelectSql<DbDelayedTask>( WhereSearchKey, OrderBy( "sysId", true ) );
                // Matches accountId exactly and schedule <= the given value, sorted by ascending
                // schedule.
                SelectByMaxSchedule = SelectSql<DbDelayedTask>( (IWhereSql)WhereAnd().Add( WhereEq( "accountId" ) ).Add( WhereOp( "schedule", "<=" ) ), 
                                                                OrderBy( "schedule", true ), true );
                // Selects only the schedule column, which GetNextSchedule reads as a long.
                SelectScheduleByAccountId = SelectSql<DbDelayedTask>( "schedule", (IWhereSql)WhereEq( "accountId" ), OrderBy("schedule", true ), true );
                SelectAll = SelectSql<DbDelayedTask>( WhereAccountId, OrderBy("sysId", true ) );
                UpdateSqls = new TableUpdatorById<DbDelayedTask>( owner );
                DeleteById = DeleteSql<DbDelayedTask>( WhereId );
                DeleteAll = DeleteSql<DbDelayedTask>( WhereAccountId );
            }
        }

        internal static ILogger Log {
            get {
                if ( _log == null ) {
                    // When several threads race, CompareExchange keeps only the first logger
                    // stored; later ones are discarded.
                    Interlocked.CompareExchange( ref _log, LoggerFactory.GetLogger( typeof( DbDelayedTaskMapper ) ), null );
                }
                return _log;
            }
        }

        private static ILogger _log;
    }
}
