/*
 * Reads and writes source folder rows for one account. Folders form a tree through parentId and
 * are grouped by sourceId. SQL is compiled once by the nested SourceFolderSqls, on the first read
 * of _sqls.Value. Create, update and the DeleteSourceFolder path queue entries in a
 * per-transaction event batch. DispatchUpdateEvents is subscribed to OnCommitted and publishes
 * those entries, with Deleted carrying the whole folder. Every row removed through
 * deleteSourceFolderImpl also calls the host at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Scene.Model.Core.Db.Entities;
using Zalritia.Common;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Model.Core.Db.Mappers {
    public class DbSourceFolderMapper : SqliteMapperBase, ISourceFolderMapper {
        /// <summary>
        /// Stamped onto created folders and used to filter GetSourceFolders and DeleteAll.
        /// </summary>
        private readonly int _accountId;
        /// <summary>
        /// The SQL is built on first use, with this mapper as the SqlBuilder owner.
        /// </summary>
        private readonly SyncLazyRef<SourceFolderSqls> _sqls;

        public DbSourceFolderMapper(IHost host, int accountId) : base(host) {
            _accountId = accountId;
            _sqls=new SyncLazyRef<SourceFolderSqls>(() => new SourceFolderSqls(this));
        }

        static private ILogger _log;
        internal new static ILogger Log {
            get {
                // If concurrent first calls both see null, only the first logger stored is kept.
                if (_log==null) Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbSourceFolderMapper)), null);
                return _log;
            }
        }

        /// <summary>
        /// Per-instance key for this mapper's event batch in the transaction context.
        /// </summary>
        private readonly object UpdateEventsKey=new object();

        #region Properties ------------------------------------

        /// <summary>
        /// Casts the base-class _host back to the IHost given to the constructor.
        /// </summary>
        private IHost Host { get { return (IHost)_host; } }

        #endregion

        #region SAL Stuff ------------------------------------

        public DbSourceFolder GetSourceFolderById(int id) {
            var sqls=_sqls.Value;
            return SelectFirst<DbSourceFolder>(sqls.SelectById, new object[] { id }, sqls.WhereId);
        }

        public DbSourceFolder GetSourceFolderByServerId(int sourceId, int serverId) {
            var sqls=_sqls.Value;
            // The values must match WhereServerId's order, sourceId first and then serverId.
            return SelectFirst<DbSourceFolder>(sqls.SelectByServerId, new object[] { sourceId, serverId }, sqls.WhereServerId);
        }

        public DbSourceFolder GetSourceFolderByRelativePath(int sourceId, string relativePath) {
            var sqls=_sqls.Value;
            // Looks up a folder by its path within one source, with sourceId first and then
            // relativePath.
            return SelectFirst<DbSourceFolder>(sqls.SelectByRelativePath, new object[] { sourceId, relativePath }, sqls.WhereRelativePath);
        }

        public IDictionary<int, DbSourceFolder> GetSourceFoldersBySourceId(int sourceId) {
            var sqls=_sqls.Value;
            // Returns every folder of the source in a map keyed by its SysId.
            return SelectMap<int, DbSourceFolder>(sqls.SelectBySourceId, new object[] { sourceId }, sqls.WhereSourceId, f => f.SysId);
        }

        public IList<DbSourceFolder> GetSourceFoldersByParentId(int parentId) {
            var sqls=_sqls.Value;
            // Direct children only, in sortKey order.
            return SelectList<DbSourceFolder>(sqls.SelectByParentId, new object[] { parentId }, sqls.WhereParentId);
        }

        public IList<ISortEntry> GetSourceFolderSortsByParentId(int parentId) {
            var sqls=_sqls.Value;
            // Maps the children of parentId, in sortKey order, onto SortEntry and returns them as
            // ISortEntry.
            return SelectList<ISortEntry, SortEntry>(sqls.SelectByParentId, new object[] { parentId }, sqls.WhereParentId);
        }

        protected IList<int> GetSourceFolderIdsBySourceId(int sourceId) {
            var sqls=_sqls.Value;
            // Returns only sysId values, with no ordering requested.
            return SelectSingleList<int>(sqls.SelectIdBySourceId, new object[] { sourceId }, sqls.WhereSourceId);
        }

        public IList<DbSourceFolder> GetSourceFolders() {
            var sqls=_sqls.Value;
            return SelectList<DbSourceFolder>(sqls.SelectAll, new object[] { _accountId }, sqls.WhereAccountId);
        }

        public void CreateSourceFolder(DbSourceFolder entity) {
            // The caller's account value is replaced by this mapper's account.
            entity.AccountId=_accountId;
            Create(entity);

            OnSourceFolderCreated(entity);
        }

        public bool UpdateSourceFolder(DbSourceFolder entity, string[] properties, object cacheKey) {
            SourceFolderSqls sqls=_sqls.Value;
            int rows;
            // An Updated entry is queued only if a row changed; with zero rows the method returns
            // false.
            if ((rows=sqls.UpdateSqls.Update(entity, properties, cacheKey))>0) {
                OnSourceFolderUpdated(entity, properties);
            }

            return rows>0;
        }

        /// <summary>
        /// The same one-element array serves both as the column list and as the last argument of
        /// UpdateById.
        /// </summary>
        static readonly string[] LastScanDateProps=new string[] { "lastScanDate" };
        public bool UpdateSourceFolderLastScanDate(int folderId, DateTime lastScanDate) {
            SourceFolderSqls sqls=_sqls.Value;
            // Goes straight through UpdateById and queues no Updated entry, so subscribers do not
            // hear about scan-date changes.
            int rows=sqls.UpdateSqls.UpdateById(folderId, LastScanDateProps, new object[] { lastScanDate }, LastScanDateProps);
            return rows>0;
        }

        public bool DeleteSourceFolder(int id, bool recursive) {
            // The row is loaded first so the Deleted event can carry the full folder; an unknown
            // id returns false before anything is deleted.
            DbSourceFolder folder=GetSourceFolderById(id);
            if (folder==null) return false;

            // In recursive mode, descendants are removed depth-first before the folder itself.
            if (recursive) deleteSourceFoldersRecursively(folder);
            else {
                // Without recursion only this row is removed; its children are left in the table.
                deleteSourceFolderImpl(folder.SysId);
                OnSourceFolderDeleted(folder);
            }

            return true;
        }

        /// <summary>
        /// Deletes children before parents. For example, with A containing B and B containing C,
        /// the order is C, then B, then A. Each deletion gets a host callback and a queued Deleted
        /// entry.
        /// </summary>
        private void deleteSourceFoldersRecursively(DbSourceFolder folder) {
            // Issues one children query per visited folder.
            foreach (DbSourceFolder child in GetSourceFoldersByParentId(folder.SysId)) {
                deleteSourceFoldersRecursively(child);
            }

            deleteSourceFolderImpl(folder.SysId);
            OnSourceFolderDeleted(folder);
        }

        /// <summary>
        /// Runs DeleteById and then calls the host unconditionally, even if no row matched. This
        /// method queues no event.
        /// </summary>
        private void deleteSourceFolderImpl(int id) {
            SourceFolderSqls sqls=_sqls.Value;
            ExecuteNonQuery(sqls.DeleteById, new object[] { id }, sqls.WhereId);
            Host.OnSourceFolderDeleted(id);
        }

        public void DeleteSourceFoldersBySourceId(int sourceId) {
            // Only the host hears of each removed id here; no Deleted entries are queued.
            foreach (int folderId in GetSourceFolderIdsBySourceId(sourceId)) {
                deleteSourceFolderImpl(folderId);
            }
        }

        public void DeleteAll() {
            SourceFolderSqls sqls=_sqls.Value;
            // Bulk delete by account, with no host callbacks and no events.
            ExecuteNonQuery(sqls.DeleteAll, new object[] { _accountId }, sqls.WhereAccountId);
        }

        #endregion

        #region Event Handling -------------------------------

        // on created
        protected virtual void OnSourceFolderCreated(DbSourceFolder entity) {
            UpdateEvents.Created(entity);
        }

        // on updated
        protected virtual void OnSourceFolderUpdated(DbSourceFolder entity, IEnumerable<string> properties) {
            UpdateEvents.Updated(entity, properties);
        }

        // on deleted
        protected virtual void OnSourceFolderDeleted(DbSourceFolder folder) {
            UpdateEvents.Deleted(folder);
        }

        protected UpdateEventCollection<DbSourceFolder, int> UpdateEvents {
            get {
                // The first access in a transaction creates and stores the batch and subscribes
                // DispatchUpdateEvents to OnCommitted.
                var batchEvents=(UpdateEventCollection<DbSourceFolder, int>)GetTransactionContext(UpdateEventsKey);
                if (batchEvents==null) {
                    // Batch entries are keyed by folder SysId.
                    batchEvents=new UpdateEventCollection<DbSourceFolder, int>(e => e.SysId);

                    SetTransactionContext(UpdateEventsKey, batchEvents);
                    OnCommitted+=DispatchUpdateEvents;
                }

                return batchEvents;
            }
        }

        protected void DispatchUpdateEvents() {
            // Replays this transaction's batch in order to the matching public events.
            var batchEvents=(UpdateEventCollection<DbSourceFolder, int>)GetTransactionContext(UpdateEventsKey);
            foreach (var ent in batchEvents) {
                switch (ent.Type) {
                    case UpdateEventType.Created:
                        var createdEvent=SourceFolderCreated;
                        if (createdEvent!=null) createdEvent(ent.Entity);
                        break;
                    case UpdateEventType.Updated:
                        var updatedEvent=SourceFolderUpdated;
                        if (updatedEvent!=null) updatedEvent(ent.Entity, ent.Properties);
                        break;
                    case UpdateEventType.Deleted:
                        var deletedEvent=SourceFolderDeleted;
                        // Deleted entries carry the folder entity, which is why
                        // OnSourceFolderDeleted takes the whole folder.
                        if (deletedEvent!=null) deletedEvent(ent.Entity);
                        break;
                }
            }
        }

        public event System.Action<DbSourceFolder> SourceFolderCreated;
        /// <summary>
        /// Changed property names arrive as a HashSet, so duplicates appear once.
        /// </summary>
        public event System.Action<DbSourceFolder, HashSet<string>> SourceFolderUpdated;
        public event System.Action<DbSourceFolder> SourceFolderDeleted;
        #endregion

        #region Inner Classes ---------------------------------

        class SourceFolderSqls : SqlBuilder {
            /// <summary>
            /// Field initializers have set the Where arrays before this constructor body builds the
            /// statements.
            /// </summary>
            public SourceFolderSqls(DbSourceFolderMapper owner) : base(owner) {
                SelectById=SelectSql<DbSourceFolder>(WhereId);
                SelectBySourceId=SelectSql<DbSourceFolder>(WhereSourceId);
                SelectByServerId=SelectSql<DbSourceFolder>(WhereServerId);
                SelectByParentId=SelectSql<DbSourceFolder>(WhereParentId, OrderBy("sortKey", true));
                SelectByRelativePath=SelectSql<DbSourceFolder>(WhereRelativePath);
                SelectSortsByParentId=SelectSql<DbSourceFolder, SortEntry>(WhereParentId, OrderBy("sortKey", true));
                // Selects only the sysId column.
                SelectIdBySourceId=SelectSql<DbSourceFolder>("sysId", WhereSourceId);
                SelectAll=SelectSql<DbSourceFolder>(WhereAccountId, OrderBy("sysId", true));
                UpdateSqls=new TableUpdatorById<DbSourceFolder>(owner);

                DeleteById=DeleteSql<DbSourceFolder>(WhereId);
                DeleteAll=DeleteSql<DbSourceFolder>(WhereAccountId);
            }

            public readonly string[] WhereAccountId={ "accountId" };
            public readonly string[] WhereSourceId={ "sourceId" };
            public readonly string[] WhereId={ "sysId" };
            public readonly string[] WhereParentId={ "parentId" };
            /// <summary>
            /// Order matters: GetSourceFolderByRelativePath passes sourceId first and then
            /// relativePath.
            /// </summary>
            public readonly string[] WhereRelativePath={ "sourceId", "relativePath" };
            public readonly string[] WhereServerId={ "sourceId", "serverId" };

            public readonly CompiledSql SelectById;
            public readonly CompiledSql SelectByServerId;
            public readonly CompiledSql SelectBySourceId;
            public readonly CompiledSql SelectByParentId;
            public readonly CompiledSql SelectByRelativePath;
            public readonly CompiledSql SelectSortsByParentId;
            public readonly CompiledSql SelectIdBySourceId;
            public readonly CompiledSql SelectAll;

            public readonly TableUpdatorById<DbSourceFolder> UpdateSqls;

            public readonly CompiledSql DeleteById;
            public readonly CompiledSql DeleteAll;
        }

        /// <summary>
        /// Bound to the DbSourceFolder table; only the annotated columns are read.
        /// </summary>
        [DbTableRef(typeof(DbSourceFolder), true)]
        internal class SortEntry: ISortEntry {
            [DbColumnRef("name")]
            public string Name { get; set; }
            [DbColumnRef("serverName")]
            public string ServerName { get; set; }
            /// <summary>
            /// Through ISortEntry, Name falls back to ServerName when Name is null. For example,
            /// with Name null and ServerName "Photos", the result is "Photos".
            /// </summary>
            string ISortEntry.Name { get { return Name ?? ServerName; } }

            [DbColumnRef("sortKey")]
            public string SortKey { get; set; }
        }
        #endregion

        #region IHost -----------------------------------------

        /// <summary>
        /// Implemented by the owner and called as each folder row is deleted, before any commit
        /// dispatch.
        /// </summary>
        public interface IHost : IModelMapperHost {
            void OnSourceFolderDeleted(int folderId);
        }
        #endregion
    }
}
