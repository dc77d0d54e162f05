/*
 * Reads and writes one account's rows of the SQLite Photo table, mapping them to DbPhoto or to
 * lighter projection classes, and also produces per-status upload counts. Each public method takes
 * compiled statements from the lazily built PhotoSqls and passes an object array whose order must
 * match the column list named for that statement. Folder photos are stored with type FolderPhoto
 * and the folder id in refId1. Creates and deletes tell the host at once, while create, update and
 * delete events are queued per transaction and raised to subscribers only from the commit
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Mappers
{
    public class DbPhotoMapper : SqliteMapperBase, IPhotoMapper
    {
        public interface IHost : IModelMapperHost
        {
            void OnPhotoAdded(DbPhoto photo);
            void OnPhotoDeleted(IPhotoRef photo);
        }

        /// <summary>
        /// Stamped onto every entity passed to CreatePhoto and used as the only filter in
        /// DeleteAll, so one mapper instance works on a single account's rows.
        /// </summary>
        private readonly int _accountId;
        /// <summary>
        /// PhotoSqls is built on first use rather than in the constructor, so its compiled
        /// statements exist once per mapper and are shared by every later call.
        /// </summary>
        private readonly SyncLazyRef<PhotoSqls> _sqls;
        private static ILogger _log;
        /// <summary>
        /// Per-instance key under which the pending event collection is stored in the current
        /// transaction context, so two mapper instances never share queued events.
        /// </summary>
        private readonly object UpdateEventsKey = new object();

        public event Action<DbPhoto> PhotoCreated;

        public event Action<DbPhoto, HashSet<string>> PhotoUpdated;

        public event Action<IPhotoRef> PhotoDeleted;

        public DbPhotoMapper(IHost host, int accountId)
            : base(host)
        {
            _accountId = accountId;
            // The factory captures this mapper because PhotoSqls needs it as its SqlBuilder owner
            // and as the owner of the by-id updater.
            _sqls = new SyncLazyRef<PhotoSqls>(() => new PhotoSqls(this));
        }

        private IHost Host
        {
            // The constructor only accepts an IHost, so the base host can always be cast back to
            // it.
            get { return (IHost)_host; }
        }

        // ============================================================
        //  Select Queries
        // ============================================================

        public DbPhoto GetPhotoById(int id)
        {
            var sqls = _sqls.Value;
            return SelectFirst<DbPhoto>(sqls.SelectById, new object[] { id }, sqls.WhereId);
        }

        public IPhotoRef GetPhotoRefById(int id)
        {
            var sqls = _sqls.Value;
            return SelectFirst<PhotoRef>(sqls.SelectRefById, new object[] { id }, sqls.WhereId);
        }

        public IPhotoView GetPhotoViewById(int id)
        {
            var sqls = _sqls.Value;
            return SelectFirst<PhotoView>(sqls.SelectViewById, new object[] { id }, sqls.WhereId);
        }

        [DbTableRef(typeof(DbPhoto), true)]
        internal class SitePhotoValues
        {
            [DbColumnRef("sysId")] public int SysId { get; set; }
            [DbColumnRef("fileName")] public string FileName { get; set; }
            [DbColumnRef("pixnailId")] public int PixnailId { get; set; }
            [DbColumnRef("clientProperty")] public string ClientProperties { get; set; }
            [DbColumnRef("optionS1")] public string LocalProperties { get; set; }
        }

        public SitePhoto GetSitePhotoByFileName(int folderId, string queryFileName)
        {
            var sqls = _sqls.Value;
            // Only FolderPhoto rows match; folderId is compared with refId1 and the file name with
            // idxS1, in the order of WhereFileName.
            var res = SelectFirst<SitePhotoValues>(sqls.SelectSiteByFileName, new object[] { (int)PhotoType.FolderPhoto, folderId, queryFileName }, sqls.WhereFileName);
            if (res == null)
                return null;
            return new SitePhoto(res.SysId, res.FileName, res.PixnailId, res.ClientProperties, res.LocalProperties);
        }

        public IPhotoRef GetPhotoRefByFileName(int folderId, string queryFileName)
        {
            var sqls = _sqls.Value;
            return SelectFirst<PhotoRef>(sqls.SelectRefByFileName, new object[] { (int)PhotoType.FolderPhoto, folderId, queryFileName }, sqls.WhereFileName);
        }

        public DbPhoto GetPhotoByServerId(PhotoType type, int containerId, int serverId)
        {
            var sqls = _sqls.Value;
            // Argument order type, containerId, serverId must match WhereServerId.
            return SelectFirst<DbPhoto>(sqls.SelectByServerId, new object[] { (int)type, containerId, serverId }, sqls.WhereServerId);
        }

        public IList<DbPhoto> GetSourcePhotosByPixnailId(int pixnailId)
        {
            var sqls = _sqls.Value;
            // Unlike GetPhotosByPixnailId, this returns only FolderPhoto rows sharing the pixnail,
            // sorted by sysId.
            return SelectList<DbPhoto>(sqls.SelectByPixnailIdContainer, new object[] { pixnailId, (int)PhotoType.FolderPhoto }, sqls.WherePixnailIdContainer);
        }

        public IList<DbPhoto> GetPhotosByPixnailId(int pixnailId)
        {
            var sqls = _sqls.Value;
            return SelectList<DbPhoto>(sqls.SelectByPixnailId, new object[] { pixnailId }, sqls.WherePixnailId);
        }

        public IList<IPhotoRef> GetPhotoRefsByPixnailId(int pixnailId)
        {
            var sqls = _sqls.Value;
            return SelectList<IPhotoRef, PhotoRef>(sqls.SelectRefsByPixnailId, new object[] { pixnailId }, sqls.WherePixnailId);
        }

        public IList<IPhotoRef> GetUnscannedPhotosByFolderId(int folderId, DateTime scanStart)
        {
            var sqls = _sqls.Value;
            // Finds folder photos whose idxN1 stamp, written by UpdatePhotoLastScanDate, is
            // strictly less than scanStart; both sides use ToJavaTime, so the comparison is
            // between equal units.
            return SelectList<IPhotoRef, PhotoRef>(sqls.SelectUnscannedPhotos, new object[] { (int)PhotoType.FolderPhoto, folderId, scanStart.ToJavaTime() }, sqls.WhereUnscannedPhotos);
        }

        /// <summary>
        /// Returns next batch of photo ref for processing.<br/>
        /// This method takes and returns a cursor, which must be null on the first fetch.<br/>
        /// The caller should keep the cursor across threads and pass it to subsequence call in turn.<br/>
        /// </summary>
        public IList<IPhotoRef> GetPhotoRefsByFolderIdStatus(int folderId, PhotoUploadStatus status, int count, ref object cursor)
        {
            // ここの処理は少し特殊です
            // 頭からフェッチするのではなく、良い感じの区切りを指定して一回のフェッチ量を制限しています
            // DateTaken+SysIdで順序性を保持し、指定されたパラメータより先に来ているレコードは除外して結果を取得します
            // これにより、直前のリゾルトを受け取ることなく、要求したそのスレッドが任意のタイミングで取得することが可能になる

            // cursorがnullならば特別に-1をセットして全部をフィルタリング可能にして取得する
            var cur = (FolderIdStatusCursor)cursor;
            if (cur == null)
                cursor = cur = new FolderIdStatusCursor { Id = -1, DateTaken = "99999999999999" };

            // Row order is by dateTaken going down and sysId going up, which is the order the
            // WHERE predicate walks, so the last row of a batch is the right resume point.
            var sqls = _sqls.Value;
            // Rows are taken from after the cursor: if the previous batch ended with dateTaken "B"
            // and sysId 7, the next one holds rows with dateTaken below "B", plus rows with
            // dateTaken equal to "B" and sysId above 7. count bounds the batch size.
            var list = SelectList<IPhotoRef, PhotoRefDateTaken>(sqls.SelectRefByFolderIdStatus,
                new object[] { (int)PhotoType.FolderPhoto, folderId, (int)status, cur.DateTaken, cur.Id },
                sqls.WhereFolderIdStatusLimit, 0, count);
            // On an empty result the cursor is left unchanged, so a later call retries from the
            // same point.
            if (list.Count > 0)
                cur.Set((PhotoRefDateTaken)list[list.Count - 1]);
            return list;
        }

        [DbTableRef(typeof(DbPhoto), true)]
        internal class PhotoRef : IPhotoRef
        {
            [DbColumnRef("sysId")] public int Id { get; set; }
            [DbColumnRef("type")] public PhotoType Type { get; set; }
            [DbColumnRef("containerId")] public int ContainerId { get; set; }
            [DbColumnRef("serverId")] public int ServerId { get; set; }
            [DbColumnRef("refId1")] public int RefId1 { get; set; }
            [DbColumnRef("pixnailId")] public int PixnailId { get; set; }
        }

        [DbTableRef(typeof(DbPhoto), true)]
        internal class PhotoRefDateTaken : PhotoRef
        {
            [DbColumnRef("dateTaken")] public string DateTaken { get; set; }
        }

        [DbTableRef(typeof(DbPhoto), true)]
        internal class PhotoView : IPhotoView, IPhotoRef
        {
            [DbColumnRef("sysId")] public int Id { get; set; }
            [DbColumnRef("type")] public PhotoType Type { get; set; }
            [DbColumnRef("containerId")] public int ContainerId { get; set; }
            [DbColumnRef("serverId")] public int ServerId { get; set; }
            [DbColumnRef("refId1")] public int RefId1 { get; set; }
            [DbColumnRef("pixnailId")] public int PixnailId { get; set; }
            [DbColumnRef("uploadStatus")] public PhotoUploadStatus UploadStatus { get; set; }
        }

        public IPhotoUploadStatistics GetUploadStatisticsByRefId(PhotoType type, int refId)
        {
            var sqls = _sqls.Value;
            // The explicit delegate cast selects the Select overload that hands the raw reader to
            // getPhotoUploadStatistics.
            return Select(sqls.SelectStatByRefId1, new object[] { (int)type, refId }, sqls.WhereRefId1, (Func<IDataReader, IPhotoUploadStatistics>)getPhotoUploadStatistics);
        }

        public IPhotoUploadStatistics GetUploadStatisticsByContainerId(PhotoType type, int containerId)
        {
            var sqls = _sqls.Value;
            return Select(sqls.SelectStatByContainerId, new object[] { (int)type, containerId }, sqls.WhereContainerId, (Func<IDataReader, IPhotoUploadStatistics>)getPhotoUploadStatistics);
        }

        public IPhotoUploadStatistics GetUploadStatisticsByType(PhotoType type)
        {
            var sqls = _sqls.Value;
            return Select(sqls.SelectStat, new object[] { (int)type }, sqls.WhereType, (Func<IDataReader, IPhotoUploadStatistics>)getPhotoUploadStatistics);
        }

        /// <summary>
        /// Counters filled from the grouped statistics query; ToString shows WaitUpload under the
        /// label Queued.
        /// </summary>
        internal class PhotoUploadStatistics : IPhotoUploadStatistics
        {
            public int Unknown { get; set; }
            public int Preparing { get; set; }
            public int Unavailable { get; set; }
            public int WaitUpload { get; set; }
            public int Uploading { get; set; }
            public int Uploaded { get; set; }

            public override string ToString()
            {
                return "PhotoUploadStatistics[Unknown=" + Unknown + ", Preparing=" + Preparing + ", Unavailable=" + Unavailable +
                    ", Queued=" + WaitUpload + ", Uploading=" + Uploading + ", Uploaded=" + Uploaded + "]";
            }
        }

        /// <summary>
        /// Reads rows of the form (uploadStatus, count) from createStatSql and adds each count to
        /// its matching field; any status value not listed, including Unknown, goes into Unknown.
        /// Because it uses += a status returned twice would still add up, and no rows yield all
        /// zeros.
        /// </summary>
        private IPhotoUploadStatistics getPhotoUploadStatistics(IDataReader reader)
        {
            var res = new PhotoUploadStatistics();
            while (reader.Read())
            {
                var status = (PhotoUploadStatus)reader.GetInt32(0);
                var count = reader.GetInt32(1);
                switch (status)
                {
                    case PhotoUploadStatus.Preparing: res.Preparing += count; break;
                    case PhotoUploadStatus.Unavailable: res.Unavailable += count; break;
                    case PhotoUploadStatus.WaitUpload: res.WaitUpload += count; break;
                    case PhotoUploadStatus.Uploading: res.Uploading += count; break;
                    case PhotoUploadStatus.Uploaded: res.Uploaded += count; break;
                    default: res.Unknown += count; break;
                }
            }
            return res;
        }


        // ============================================================
        //  Create/Update/Delete Queries
        // ============================================================

        private static readonly string[] LastScanDateProps = new[] { "idxN1" };
        /// <summary>
        /// Single-column arrays are reused so that the by-id updater writes exactly one column per
        /// call.
        /// </summary>
        private static readonly string[] UploadStatusProps = new[] { "uploadStatus" };
        private static readonly string[] ServerIdProps = new[] { "serverId" };

        /// <summary>
        /// Create runs first because the entity's SysId is needed to derive the placeholder server
        /// id.
        /// </summary>
        public void CreatePhoto(DbPhoto entity, bool setServerId)
        {
            entity.AccountId = _accountId;
            Create(entity);

            if (setServerId)
            {
                // 生成直後はIDに失敗値を入れておく
                var serverId = -entity.SysId;
                UpdatePhotoServerId(entity.SysId, serverId);
                entity.ServerId = serverId;
            }

            // The host hears about the add immediately, while subscribers of PhotoCreated only get
            // it when the transaction commits.
            Host.OnPhotoAdded(entity);
            OnPhotoCreated(entity);
        }

        public bool UpdatePhoto(DbPhoto entity, string[] properties, object cacheKey)
        {
            var sqls = _sqls.Value;
            // Only the named properties are written; cacheKey is passed through to the updater.
            var n = sqls.UpdateSqls.Update(entity, properties, cacheKey);
            // No update event is queued when no row changed, so subscribers never see updates that
            // did not reach the table.
            if (n <= 0)
                return false;

            OnPhotoUpdated(entity, properties);
            return true;
        }

        public bool UpdatePhotoLastScanDate(int id, DateTime lastScanDate)
        {
            var sqls = _sqls.Value;
            // Stored in idxN1 in Java time; this is the value GetUnscannedPhotosByFolderId
            // compares with scanStart. No event is queued.
            var n = sqls.UpdateSqls.UpdateById(id, LastScanDateProps, new object[] { lastScanDate.ToJavaTime() }, LastScanDateProps);
            return n > 0;
        }

        public bool UpdatePhotoUploadStatus(int id, PhotoUploadStatus uploadStatus)
        {
            var sqls = _sqls.Value;
            // Writes only uploadStatus and queues no PhotoUpdated event, unlike UpdatePhoto.
            var n = sqls.UpdateSqls.UpdateById(id, UploadStatusProps, new object[] { (int)uploadStatus }, UploadStatusProps);
            return n > 0;
        }

        /// <summary>
        /// Protected and event-free; CreatePhoto uses it to store the negative placeholder id.
        /// </summary>
        protected bool UpdatePhotoServerId(int id, int serverId)
        {
            var sqls = _sqls.Value;
            var n = sqls.UpdateSqls.UpdateById(id, ServerIdProps, new object[] { serverId }, ServerIdProps);
            return n > 0;
        }

        public int UpdatePhotoUploadStatusByFolderId(int folderId, PhotoUploadStatus newStatus, PhotoUploadStatus oldStatus)
        {
            var sqls = _sqls.Value;
            // Moves every FolderPhoto row of the folder from oldStatus to newStatus in one
            // statement and returns the number of rows changed; the value array matches
            // ColumnsStatus and the condition array matches WhereFolderIdStatus.
            return Update(sqls.UpdateFolderUploadStatus, new object[] { (int)newStatus }, sqls.ColumnsStatus,
                new object[] { (int)PhotoType.FolderPhoto, folderId, (int)oldStatus }, sqls.WhereFolderIdStatus);
        }

        public bool DeletePhoto(int id)
        {
            // The ref is loaded first because deleteImpl and the host need the type and container
            // data, not just the id.
            var photo = GetPhotoRefById(id);
            if (photo == null)
                return false;
            return deleteImpl(_sqls.Value, photo, true);
        }

        public bool DeletePhoto(IPhotoRef photo)
        {
            return deleteImpl(_sqls.Value, photo, true);
        }

        /// <summary>
        /// Deletes by sysId; if no row was removed it returns false without notifying anyone.
        /// Otherwise the host is always told, and the queued PhotoDeleted event depends on the
        /// events flag.
        /// </summary>
        private bool deleteImpl(PhotoSqls sqls, IPhotoRef photo, bool events)
        {
            var n = ExecuteNonQuery(sqls.DeleteById, new object[] { photo.Id }, sqls.WhereId);
            if (n <= 0)
                return false;

            Host.OnPhotoDeleted(photo);

            if (events)
                OnPhotoDeleted(photo);

            return true;
        }

        /// <summary>
        /// テーブルのアカウントIDごとすべてのレコードを削除します。
        /// </summary>
        public void DeleteAll()
        {
            var sqls = _sqls.Value;
            // Removes the account's rows with one statement, without host notifications or events.
            ExecuteNonQuery(sqls.DeleteAll, new object[] { _accountId }, sqls.WhereAccountId);
        }

        internal int DeletePhotosByContainerId(PhotoType type, int containerId, bool events)
        {
            var sqls = _sqls.Value;
            // Refs are selected first so every photo can be deleted and reported on its own; the
            // result is the number of refs found.
            var list = SelectList<PhotoRef>(sqls.SelectRefsByContainerId, new object[] { (int)type, containerId }, sqls.WhereContainerId);
            foreach (var photo in list)
                deleteImpl(sqls, photo, events);
            return list.Count;
        }

        public int DeletePhotosByFolderId(int folderId)
        {
            // Folder photos keep their folder in refId1, so this goes through the refId1 path
            // rather than the containerId one.
            return DeletePhotosByRefId(PhotoType.FolderPhoto, folderId, true);
        }

        internal int DeletePhotosByRefId(PhotoType type, int refId, bool events)
        {
            var sqls = _sqls.Value;
            var list = SelectList<PhotoRef>(sqls.SelectRefsByRefId1, new object[] { (int)type, refId }, sqls.WhereRefId1);
            foreach (var photo in list)
                deleteImpl(sqls, photo, events);
            return list.Count;
        }

        // ============================================================
        //  Events
        // ============================================================

        protected virtual void OnPhotoCreated(DbPhoto entity)
        {
            // Queues the event in the current transaction's collection; see UpdateEvents.
            UpdateEvents.Created(entity);
        }

        protected virtual void OnPhotoUpdated(DbPhoto entity, IEnumerable<string> properties)
        {
            UpdateEvents.Updated(entity, properties);
        }

        protected virtual void OnPhotoDeleted(IPhotoRef entity)
        {
            UpdateEvents.Deleted(entity);
        }

        /// <summary>
        /// The first access in a transaction creates the collection keyed by photo Id, stores it
        /// under UpdateEventsKey and subscribes DispatchUpdateEvents to OnCommitted; later accesses
        /// in the same transaction reuse it, so the handler is added once per collection.
        /// </summary>
        protected UpdateEventCollection<IPhotoRef, int> UpdateEvents
        {
            get
            {
                var col = (UpdateEventCollection<IPhotoRef, int>)GetTransactionContext(UpdateEventsKey);
                if (col == null)
                {
                    col = new UpdateEventCollection<IPhotoRef, int>(e => e.Id);
                    SetTransactionContext(UpdateEventsKey, col);
                    OnCommitted += DispatchUpdateEvents;
                }
                return col;
            }
        }

        /// <summary>
        /// Runs from the commit callback and walks the collection set up by UpdateEvents, raising
        /// one event per queued entry.
        /// </summary>
        protected void DispatchUpdateEvents()
        {
            var col = (UpdateEventCollection<IPhotoRef, int>)GetTransactionContext(UpdateEventsKey);
            foreach (var evt in col)
            {
                switch (evt.Type)
                {
                    case UpdateEventType.Created:
                        // Each handler is copied to a local before the null check, so a subscriber
                        // removed in between cannot cause a null call.
                        var causeAdded = PhotoCreated;
                        // Created and Updated entries always come from DbPhoto instances, which
                        // makes these casts hold; Deleted entries may be plain refs and are passed
                        // on as IPhotoRef.
                        if (causeAdded != null) causeAdded((DbPhoto)evt.Entity);
                        break;

                    case UpdateEventType.Updated:
                        var causeUpdated = PhotoUpdated;
                        if (causeUpdated != null) causeUpdated((DbPhoto)evt.Entity, evt.Properties);
                        break;

                    case UpdateEventType.Deleted:
                        var causeDeleted = PhotoDeleted;
                        if (causeDeleted != null) causeDeleted(evt.Entity);
                        break;
                }
            }
        }

        // ============================================================
        //  SQL statements
        // ============================================================

        private class PhotoSqls : SqlBuilder
        {
            /// <summary>
            /// Each array lists the column names of a condition; callers must pass their values in
            /// the same order.
            /// </summary>
            public readonly string[] WhereId = { "sysId" };
            public readonly string[] WhereAccountId = { "accountId" };
            public readonly string[] WhereServerId = { "type", "containerId", "serverId" };
            public readonly string[] WhereUnscannedPhotos = { "type", "refId1", "idxN1" };
            public readonly string[] WhereFileName = { "type", "refId1", "idxS1" };
            public readonly string[] WhereContainerId = { "type", "containerId" };
            public readonly string[] WhereRefId1 = { "type", "refId1" };
            public readonly string[] WhereType = { "type" };
            public readonly string[] WherePixnailId = { "pixnailId" };
            public readonly string[] WherePixnailIdContainer = { "pixnailId", "type" };
            public readonly string[] WhereFolderIdStatus = { "type", "refId1", "uploadStatus" };
            /// <summary>
            /// The five names are the parameters of the native WHERE used by
            /// SelectRefByFolderIdStatus, in the order GetPhotoRefsByFolderIdStatus supplies them.
            /// </summary>
            public readonly string[] WhereFolderIdStatusLimit = { "type", "refId1", "uploadStatus", "dateTaken", "sysId" };
            public readonly string[] ColumnsStatus = { "uploadStatus" };

            public readonly CompiledSql SelectById;
            public readonly CompiledSql SelectRefById;
            public readonly CompiledSql SelectViewById;
            public readonly CompiledSql SelectSiteByFileName;
            public readonly CompiledSql SelectRefByFileName;
            public readonly CompiledSql SelectByServerId;
            public readonly CompiledSql SelectByPixnailId;
            public readonly CompiledSql SelectRefsByPixnailId;
            public readonly CompiledSql SelectByPixnailIdContainer;
            public readonly CompiledSql SelectUnscannedPhotos;
            public readonly CompiledSql SelectRefByFolderIdStatus;
            public readonly CompiledSql SelectStatByContainerId;
            public readonly CompiledSql SelectStatByRefId1;
            public readonly CompiledSql SelectStat;
            public readonly CompiledSql SelectRefsByContainerId;
            public readonly CompiledSql SelectRefsByRefId1;

            public readonly TableUpdatorById<DbPhoto> UpdateSqls;
            public readonly CompiledSql UpdateFolderUploadStatus;

            public readonly CompiledSql DeleteById;
            public readonly CompiledSql DeleteAll;


            public PhotoSqls(DbPhotoMapper owner) : base(owner)
            {
                SelectById = SelectSql<DbPhoto>(WhereId);
                SelectViewById = SelectSql<DbPhoto, PhotoView>(WhereId);
                SelectRefById = SelectSql<DbPhoto, PhotoRef>(WhereId);

                SelectSiteByFileName = SelectSql<DbPhoto, SitePhotoValues>(WhereFileName);
                SelectRefByFileName = SelectSql<DbPhoto, PhotoRef>(WhereFileName);
                SelectByServerId = SelectSql<DbPhoto>(WhereServerId);
                // Same columns as WhereUnscannedPhotos, but idxN1 uses "<" instead of equality.
                SelectUnscannedPhotos = SelectSql<DbPhoto, PhotoRef>(WhereAnd().Add(WhereEq("type")).Add(WhereEq("refId1")).Add(WhereOp("idxN1", "<")));

                SelectRefByFolderIdStatus = SelectSql<DbPhoto, PhotoRefDateTaken>(
                    new WhereNative("type = $type$ AND refId1 = $refId1$ AND uploadStatus = $uploadStatus$ AND (dateTaken < $dateTaken$ OR (dateTaken == $dateTaken$ AND sysId > $sysId$))")
                        .Param("type").Param("refId1").Param("uploadStatus").Param("dateTaken").Param("sysId"),
                    OrderBy("dateTaken", false).Add("sysId", true), 
                    true); 

                // All three statistics statements differ only in their equality filter; each
                // groups counts by uploadStatus.
                SelectStatByContainerId = createStatSql(WhereContainerId);
                SelectStatByRefId1 = createStatSql(WhereRefId1);
                SelectStat = createStatSql(WhereType);

                SelectRefsByContainerId = SelectSql<DbPhoto, PhotoRef>(WhereContainerId);
                SelectRefsByRefId1 = SelectSql<DbPhoto, PhotoRef>(WhereRefId1);

                // Sorted by sysId so pixnail lookups come back in a stable order.
                SelectByPixnailId = SelectSql<DbPhoto>(WherePixnailId, OrderBy("sysId", true));
                SelectRefsByPixnailId = SelectSql<DbPhoto, PhotoRef>(WherePixnailId, OrderBy("sysId", true));
                SelectByPixnailIdContainer = SelectSql<DbPhoto>(WherePixnailIdContainer, OrderBy("sysId", true));

                UpdateSqls = new TableUpdatorById<DbPhoto>(owner);
                UpdateFolderUploadStatus = UpdateSql<DbPhoto>(ColumnsStatus, WhereFolderIdStatus);

                DeleteById = DeleteSql<DbPhoto>(WhereId);
                DeleteAll = DeleteSql<DbPhoto>(WhereAccountId);
            }

            /// <summary>
            /// Builds by hand "SELECT uploadStatus, COUNT(sysId) c FROM Photo WHERE … GROUP BY
            /// uploadStatus" with equality terms for the given columns; column 0 is the status and
            /// column 1 the count, as getPhotoUploadStatistics reads them.
            /// </summary>
            private CompiledSql createStatSql(string[] where)
            {
                var sb = new StringBuilder();
                sb.Append("SELECT ").Append("uploadStatus").Append(", COUNT(").Append("sysId").Append(") c FROM ").Append("Photo");
                sb.Append(" WHERE ");

                var prms = new List<SqlParameter>(where.Length);
                // Appends the WHERE terms and collects their parameters, using the DbPhoto schema
                // for the column types.
                new WhereEquals(where).AppendWhere(sb, prms, EnsureSchema(typeof(DbPhoto)));

                sb.Append(" GROUP BY ").Append("uploadStatus");

                var cmp = new CompiledSql.Compiler(sb.ToString());
                // Each collected parameter is registered by name and type so that the positional
                // values from callers can be bound to it.
                foreach (var prm in prms)
                    cmp.SetParameter(prm.Name, prm.Type);

                return cmp.Build(SqlDialect);
            }
        }

        /// <summary>
        /// Caller-held resume point for GetPhotoRefsByFolderIdStatus, holding the dateTaken and
        /// sysId of the last row returned.
        /// </summary>
        private class FolderIdStatusCursor
        {
            public string DateTaken;
            public int Id;

            public void Set(PhotoRefDateTaken pd)
            {
                Id = pd.Id;
                DateTaken = pd.DateTaken;
            }

            /// <summary>
            /// Formats a row the same way as the instance ToString, so a row and a cursor can be
            /// compared in logs.
            /// </summary>
            public static string ToString(PhotoRefDateTaken pd)
            {
                return "[" + pd.DateTaken + "-" + pd.Id + "]";
            }

            public override string ToString()
            {
                return "[" + DateTaken + "-" + Id + "]";
            }
        }

        internal static ILogger Log
        {
            get
            {
                // CompareExchange keeps only the first logger stored if threads race on first use;
                // a losing thread's logger is dropped and the stored one returned.
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbPhotoMapper)), null);
                return _log;
            }
        }
    }
}
