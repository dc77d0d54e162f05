/*
 * Reads and writes import source rows for one account. All SQL is compiled once by the nested
 * ImportSourceSqls, on the first read of _sqls.Value. Create, update and delete record entries in
 * an event batch kept in the current transaction context. DispatchUpdateEvents is subscribed to
 * OnCommitted and replays that batch through the public ImportSourceCreated, ImportSourceUpdated
 * and ImportSourceDeleted events. DeleteImportSource additionally calls the host directly at the
 * moment of deletion.
 */
using System.Collections.Generic;
using System.Threading;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Zalritia.Common;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Model.Core.Db.Mappers {
    public class DbImportSourceMapper : SqliteMapperBase, IImportSourceMapper {
        /// <summary>
        /// Stamped onto every entity CreateImportSource receives, and used as the filter for
        /// GetImportSources and DeleteAll.
        /// </summary>
        private readonly int _accountId;
        /// <summary>
        /// The SQL is only built when first needed, and the factory hands this mapper to SqlBuilder
        /// as owner.
        /// </summary>
        private readonly SyncLazyRef<ImportSourceSqls> _sqls;

        public DbImportSourceMapper(IHost host, int accountId) : base(host) {
            _accountId = accountId;
            _sqls=new SyncLazyRef<ImportSourceSqls>(() => new ImportSourceSqls(this));
        }

        /// <summary>
        /// Per-instance key, so this mapper's event batch lives in its own slot in the transaction
        /// context.
        /// </summary>
        private readonly object UpdateEventsKey=new object();

        #region Properties ------------------------------------ 

        /// <summary>
        /// Casts the base-class _host back to the IHost given to the constructor.
        /// </summary>
        private IHost Host { get { return (IHost)_host; } }

        #endregion

        #region SAL Stuff ------------------------------------

        public DbImportSource GetImportSourceById(int id) {
            ImportSourceSqls sqls=_sqls.Value;
            // Parameter values pair up by position with the column names in WhereId.
            return SelectFirst<DbImportSource>(sqls.SelectById, new object[] { id }, sqls.WhereId);
        }

        public IImportSourceRef GetImportSourceRefById(int id) {
            ImportSourceSqls sqls=_sqls.Value;
            // Reads only the sysId and serverId columns into the lightweight ImportSourceRef.
            return SelectFirst<ImportSourceRef>(sqls.SelectRefById, new object[] { id }, sqls.WhereId);
        }

        public IList<DbImportSource> GetImportSourcesByClientId(int clientId) {
            ImportSourceSqls sqls=_sqls.Value;
            return SelectList<DbImportSource>(sqls.SelectByClientId, new object[] { clientId }, sqls.WhereClientId);
        }

        protected IList<int> GetImportSourceIdsByClientId(int clientId) {
            ImportSourceSqls sqls=_sqls.Value;
            // Only the sysId column is selected, in sortKey order, and
            // DeleteImportSourcesByClientId uses the result.
            return SelectSingleList<int>(sqls.SelectIdByClientId, new object[] { clientId }, sqls.WhereClientId);
        }

        public IList<ISortEntry> GetImportSourceSortsByClientId(int clientId) {
            ImportSourceSqls sqls=_sqls.Value;
            // Rows are mapped onto the nested SortEntry (name and sortKey) and returned as
            // ISortEntry.
            return SelectList<ISortEntry, SortEntry>(sqls.SelectSortsByClientId, new object[] { clientId }, sqls.WhereClientId);
        }

        public DbImportSource GetImportSourceByDeviceId(int clientId, string deviceId) {
            ImportSourceSqls sqls=_sqls.Value;
            // The two values must stay in the same order as WhereDeviceId, clientId first and then
            // deviceId.
            return SelectFirst<DbImportSource>(sqls.SelectByDeviceId, new object[] { clientId, deviceId }, sqls.WhereDeviceId);
        }

        public IList<DbImportSource> GetImportSources() {
            ImportSourceSqls sqls=_sqls.Value;
            // Limited to the account given to the constructor, in sysId order.
            return SelectList<DbImportSource>(sqls.SelectAll, new object[] { _accountId }, sqls.WhereAccountId);
        }
        
        public void CreateImportSource(DbImportSource entity) {
            // Whatever account the caller set is replaced by this mapper's account.
            entity.AccountId=_accountId;
            Create(entity);
            
            // Only queued here; subscribers are notified later by DispatchUpdateEvents.
            OnImportSourceCreated(entity);
        }

        public bool UpdateImportSource(DbImportSource entity, string[] properties, object cacheKey) {
            ImportSourceSqls sqls=_sqls.Value;
            int rows;
            // An Updated entry is queued only if at least one row changed. With zero rows, for
            // example for an unknown id, the method returns false and queues nothing.
            if ((rows=sqls.UpdateSqls.Update(entity, properties, cacheKey))>0) {
                OnImportSourceUpdated(entity, properties);
            }

            return rows>0;
        }

        public bool DeleteImportSource(int id) {
            ImportSourceSqls sqls=_sqls.Value;
            // When no row is deleted, neither the host callback nor the Deleted entry happens.
            bool success=ExecuteNonQuery(sqls.DeleteById, new object[] { id }, sqls.WhereId)>0;
            if (success) {
                // The host is told immediately, while the Deleted event waits for the commit
                // dispatch.
                Host.OnImportSourceDeleted(id);
                OnImportSourceDeleted(id);
            }

            return success;
        }

        public void DeleteImportSourcesByClientId(int clientId) {
            // Ids are fetched first, then each goes through DeleteImportSource, so every row gets
            // its own host callback and queued Deleted entry.
            foreach (int id in GetImportSourceIdsByClientId(clientId)) {
                DeleteImportSource(id);
            }
        }

        public void DeleteAll() {
            ImportSourceSqls sqls=_sqls.Value;
            // This bulk delete calls neither the host nor queues any Deleted entries.
            ExecuteNonQuery(sqls.DeleteAll, new object[] { _accountId }, sqls.WhereAccountId);
        }

        #endregion

        #region Event Handling --------------------------------

        // on created
        protected virtual void OnImportSourceCreated(DbImportSource entity) {
            UpdateEvents.Created(entity);
        }

        // on updated
        protected virtual void OnImportSourceUpdated(DbImportSource entity, IEnumerable<string> properties) {
            UpdateEvents.Updated(entity, properties);
        }

        // on deleted
        protected virtual void OnImportSourceDeleted(int id) {
            UpdateEvents.Deleted(id);
        }
        
        protected UpdateEventCollection<DbImportSource, int> UpdateEvents {
            get {
                // The first access in a transaction creates the batch, stores it, and subscribes
                // DispatchUpdateEvents to OnCommitted. Later accesses in the same transaction
                // reuse that batch.
                var batchEvents=(UpdateEventCollection<DbImportSource, int>)GetTransactionContext(UpdateEventsKey);
                if (batchEvents==null) {
                    // Entries are keyed by SysId, the same int that Deleted(id) records.
                    batchEvents=new UpdateEventCollection<DbImportSource, int>(e => e.SysId);

                    SetTransactionContext(UpdateEventsKey, batchEvents);
                    OnCommitted+=DispatchUpdateEvents;
                }

                return batchEvents;
            }
        }

        protected void DispatchUpdateEvents() {
            // Reads back the batch stored for this transaction and replays each entry to the
            // public event matching its type.
            var batchEvents=(UpdateEventCollection<DbImportSource, int>)GetTransactionContext(UpdateEventsKey);
            foreach (var ent in batchEvents) {
                switch (ent.Type) {
                    case UpdateEventType.Created:
                        // The handler is copied to a local first, so an unsubscribe between the
                        // null check and the call cannot null it.
                        var createdEvent=ImportSourceCreated;
                        if (createdEvent!=null) createdEvent(ent.Entity);
                        break;
                    case UpdateEventType.Updated:
                        var updatedEvent=ImportSourceUpdated;
                        if (updatedEvent!=null) updatedEvent(ent.Entity, ent.Properties);
                        break;
                    case UpdateEventType.Deleted:
                        var deletedEvent=ImportSourceDeleted;
                        if (deletedEvent!=null) deletedEvent(ent.Id);
                        break;
                }
            }
        }

        public event System.Action<DbImportSource> ImportSourceCreated;
        /// <summary>
        /// Property names arrive as a HashSet, so a name listed twice in an update is reported
        /// once.
        /// </summary>
        public event System.Action<DbImportSource, HashSet<string>> ImportSourceUpdated;
        public event System.Action<int> ImportSourceDeleted;

        static private ILogger _log;
        /// <summary>
        /// The new modifier hides the base class's Log with a static logger specific to this type.
        /// </summary>
        internal new static ILogger Log {
            get {
                // If several threads see null at once, CompareExchange keeps only the first logger
                // stored and the others are dropped.
                if (_log==null) Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbImportSourceMapper)), null);
                return _log;
            }
        }
        #endregion

        #region Inner Classes ---------------------------------

        class ImportSourceSqls : SqlBuilder {
            public ImportSourceSqls(DbImportSourceMapper owner) : base(owner) {
                // The Where arrays are already set when this runs, because field initializers
                // execute before the constructor body.
                SelectById=SelectSql<DbImportSource>(WhereId);
                SelectRefById=SelectSql<DbImportSource, ImportSourceRef>(WhereId);
                SelectByClientId=SelectSql<DbImportSource>(WhereClientId, OrderBy("sortKey", true));
                // Selects only the sysId column rather than whole rows.
                SelectIdByClientId=SelectSql<DbImportSource>("sysId", WhereClientId, OrderBy("sortKey", true));
                SelectSortsByClientId=SelectSql<DbImportSource, SortEntry>(WhereClientId, OrderBy("sortKey", true));
                SelectByDeviceId=SelectSql<DbImportSource>(WhereDeviceId);
                SelectAll=SelectSql<DbImportSource>(WhereAccountId, OrderBy("sysId", true));
                // Update delegates to this updater, passing the entity, the property names and the
                // cache key.
                UpdateSqls=new TableUpdatorById<DbImportSource>(owner);

                DeleteById=DeleteSql<DbImportSource>(WhereId);
                DeleteAll=DeleteSql<DbImportSource>(WhereAccountId);
            }

            public readonly string[] WhereAccountId={ "accountId" };
            public readonly string[] WhereClientId={ "clientId" };
            public readonly string[] WhereDeviceId={ "clientId", "deviceId" };
            public readonly string[] WhereId={ "sysId" };

            public readonly CompiledSql SelectById;
            public readonly CompiledSql SelectRefById;
            public readonly CompiledSql SelectByClientId;
            public readonly CompiledSql SelectIdByClientId;
            public readonly CompiledSql SelectSortsByClientId;
            public readonly CompiledSql SelectByDeviceId;
            public readonly CompiledSql SelectAll;

            public readonly TableUpdatorById<DbImportSource> UpdateSqls;

            public readonly CompiledSql DeleteById;
            public readonly CompiledSql DeleteAll;
        }

        /// <summary>
        /// Bound to the DbImportSource table; only the annotated columns are read.
        /// </summary>
        [DbTableRef(typeof(DbImportSource), true)]
        internal class SortEntry: ISortEntry {
            [DbColumnRef("name")]
            public string Name { get; set; }

            [DbColumnRef("sortKey")]
            public string SortKey { get; set; }
        }

        [DbTableRef(typeof(DbImportSource), true)]
        internal class ImportSourceRef : IImportSourceRef {
            [DbColumnRef("sysId")]
            public int Id { get; set; }

            [DbColumnRef("serverId")]
            public int ServerId { get; set; }
        }

        #endregion

        #region IHost -----------------------------------------

        /// <summary>
        /// Implemented by the owner to react as soon as an import source row is deleted.
        /// </summary>
        public interface IHost : IModelMapperHost {
            void OnImportSourceDeleted(int sourceId);
        }

        #endregion
    }
}
