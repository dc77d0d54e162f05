/*
 * Uploads every local photo of one source folder that is waiting for upload to the server, in
 * rounds of up to the batch size, through a chain of queued write and read steps and operation
 * callbacks. Each round, UpdatePhotoStatusOrUpload marks a batch of WaitUpload photos as
 * Uploading, records a PhotoUploadState for each in _targetPhotos, and starts uploads for any
 * pixnails not yet on the server. When the last pixnail upload completes, UploadPhotosBatch sends
 * one create request for the batch, falling back to one-photo requests through _eachUploading for
 * some errors. SetServerProperties then writes the server results to the database, returns
 * unfinished photos to WaitUpload, and starts the next round, until a query returns nothing and
 * the logic succeeds with statistics. Collections shared between the queued steps and the
 * callbacks are guarded by _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Values;
using Scene.Model.Util;
using Zalritia.Common.Logging;

namespace Scene.Model.Core.Logic.Sync.Photo
{
    /// <summary>
    /// 指定フォルダに属するすべてのローカル写真をアップロードする。<br />
    /// バッチ単位でアップロードを行うため、フォルダ内の写真がすべてアップロードされる前に
    /// 一部の写真だけ状態が反映される可能性がある。
    /// </summary>
    public class SourceFolderUploadPhotosLogic : ModelLogicBase<IPhotoSyncLogicResult, ISyncLogicHost>
    {
        /// <summary>
        /// The constructor takes this host type, and UpdatePhotoStatusOrUpload casts Host back to
        /// it to reach UploadPixnail, so any host passed in must implement it.
        /// </summary>
        public interface IHost : ISyncLogicHost, IBasicLogicHost, IAsyncCompositeLogicHost
        {
            /// <summary>
            /// 長辺x画素の画像ファイルをアップロードする。
            /// </summary>
            IRxAsyncOperation<IPixnailRef> UploadPixnail(int pixnailId, TaskPriority priority);
        }

        #region 同時にアップロードされるモデル

        /// <summary>
        /// One in-flight pixnail upload, keyed in _pixnailUploading by local pixnail id, with every
        /// photo of the round that shares that pixnail, so the file is sent once however many
        /// photos use it.
        /// </summary>
        private class PixnailUploadState
        {
            public readonly int PixnailId;
            public IRxAsyncOperation<IPixnailRef> Operation;
            public readonly IList<IPhotoRef> Photos = new List<IPhotoRef>();

            /// <summary>
            /// Used for photos fresh from the folder query, where the pixnail id is read from the
            /// photo reference itself.
            /// </summary>
            public PixnailUploadState(IPhotoRef photo)
            {
                PixnailId = photo.PixnailId;
                Photos.Add(photo);
            }

            /// <summary>
            /// Used on the retry path, where the photo's current pixnail id is read from the
            /// database and can differ from the one held in the IPhotoRef.
            /// </summary>
            public PixnailUploadState(IPhotoRef photo, int pixnailId)
            {
                PixnailId = pixnailId;
                Photos.Add(photo);
            }
        }

        /// <summary>
        /// Per-photo state for one round, held in _targetPhotos and possibly also in
        /// _batchUploading or _eachUploading. The pixnail server id and the photo fields are filled
        /// in separately, and a create request can only be built once both are present.
        /// </summary>
        private class PhotoUploadState
        {
            public readonly int Id;
            public int PixnailId;
            public readonly IPhotoRef Photo;
            /// <summary>
            /// Set when the server has accepted the photo; SetServerProperties treats a non-null
            /// value as success and everything else as unfinished.
            /// </summary>
            public RnSourcePhoto ServerPhoto;
            public IRxAsyncOperation<List<RnSourcePhoto>> UploadOp;
            /// <summary>
            /// Set when the server reported the photo's pixnail as missing; SetServerProperties
            /// then resets that pixnail to WaitUpload and queues the photo for another pixnail
            /// upload.
            /// </summary>
            public bool IsPixnailMissing;

            public string PixnailServerId;
            private string _geotag;
            private string _sortKey;
            private string _fileName;
            private string _clientProperty;

            public PhotoUploadState(IPhotoRef photo)
            {
                Id = photo.Id;
                Photo = photo;
                PixnailId = photo.PixnailId;
            }

            /// <summary>
            /// Replaces the local pixnail id as well, so the state follows whichever pixnail was
            /// actually uploaded or looked up.
            /// </summary>
            public void Update(IPixnailRef pixnail)
            {
                PixnailId = pixnail.Id;
                PixnailServerId = pixnail.ServerId;
            }

            /// <summary>
            /// Copies the fields the create request needs; the sort key doubles as the marker that
            /// these fields have been loaded.
            /// </summary>
            public void Update(DbPhoto photo)
            {
                _geotag = photo.Geotag;
                _sortKey = photo.SortKey;
                _fileName = photo.FileName;
                _clientProperty = photo.ClientProperty;
            }

            /// <summary>
            /// A null server id means no pixnail with a server id has been applied to this state
            /// yet.
            /// </summary>
            public bool IsPixnailRequired
            {
                get { return PixnailServerId == null; }
            }

            /// <summary>
            /// A photo whose stored sort key is itself null keeps this true after loading, so
            /// UploadPhotosBatch drops it as not uploadable.
            /// </summary>
            public bool IsPhotoRequired
            {
                get { return _sortKey == null; }
            }

            public bool CanUpload
            {
                get { return !IsPixnailRequired && !IsPhotoRequired; }
            }

            public string FileName
            {
                get { return _fileName; }
            }

            /// <summary>
            /// A geotag string that Geotag.FromString cannot parse is left out and the request is
            /// still built without it.
            /// </summary>
            public RnSourcePhotoCreateRequest CreateRequest()
            {
                var r = new RnSourcePhotoCreateRequest();
                r.PixnailId = PixnailServerId;
                if (_geotag != null)
                {
                    var v = Geotag.FromString(_geotag);
                    if (v != null)
                    {
                        r.Geotag = v.ToRnGeotag();
                    }
                }
                r.SortKey = _sortKey;
                r.FileName = _fileName;
                r.ClientProperty = _clientProperty;
                return r;
            }

            public override string ToString()
            {
                return "PhotoUpload[Id=" + Id + ", pixnailId=" + PixnailServerId + ", file=" + _fileName + ", sortKey=" +
                    _sortKey + "]";
            }
        }
        #endregion

        #region 定数

        /// <summary>
        /// Bound on rounds that re-upload pixnails merged on the server; the counter is compared
        /// with &lt;=, so retries happen while it is at most 5.
        /// </summary>
        private const int MaxPixnailUploadRetry = 5;

        /// <summary>
        /// Upper bound on the batch size given to the constructor.
        /// </summary>
        private const int MaxBatchSize = 100;

        #endregion

        #region インスタンス変数

        /// <summary>
        /// Guards the collections below, which are touched both by queued steps and by operation
        /// completion handlers.
        /// </summary>
        private readonly Object _lock = new Object();

        /// <summary>
        /// Pixnail uploads in flight for the current round; the round moves on only when the last
        /// one completes and this becomes empty.
        /// </summary>
        private readonly IDictionary<int, PixnailUploadState> _pixnailUploading
            = new Dictionary<int, PixnailUploadState>();

        /// <summary>
        /// Photos whose pixnail has to be uploaded again; while non-empty, the next
        /// UpdatePhotoStatusOrUpload handles these instead of fetching a new batch.
        /// </summary>
        private readonly List<IPhotoRef> _retryPixnailUpload = new List<IPhotoRef>();

        /// <summary>
        /// Photos in the batch request being sent, in the same order as its request list, so the
        /// server's result list is matched to them by index.
        /// </summary>
        private readonly List<PhotoUploadState> _batchUploading = new List<PhotoUploadState>();

        /// <summary>
        /// Photos to be sent one request at a time, after a batch could not place them.
        /// </summary>
        private readonly IDictionary<int, PhotoUploadState> _eachUploading
            = new Dictionary<int, PhotoUploadState>();

        /// <summary>
        /// All photos of the current round not yet settled, keyed by local photo id.
        /// </summary>
        private readonly IDictionary<int, PhotoUploadState> _targetPhotos
            = new Dictionary<int, PhotoUploadState>();

        /// <summary>
        /// Photos whose pixnail upload failed without retry; they are returned to WaitUpload at the
        /// end of the round.
        /// </summary>
        private readonly HashSet<int> _errorPhotos = new HashSet<int>();

        private readonly IModelServerSyncAccessor _server;
        private readonly CSourceFolder _folder;

        private readonly int _batchSize;

        /// <summary>
        /// Zero or a negative value means no limit on the number of photos taken in this run.
        /// </summary>
        private readonly int _maxPhotos;
        /// <summary>
        /// Counts photos taken into rounds so far, compared with _maxPhotos when sizing each batch.
        /// </summary>
        private int _numExecuted;

        /// <summary>
        /// Paging position passed by reference to the photo query, so each batch continues from
        /// where the previous one stopped.
        /// </summary>
        private object _cursor;

        /// <summary>
        /// Makes the folder-wide status reset run only in the first round of an execution.
        /// </summary>
        private bool _statusReset;
        /// <summary>
        /// Total photos uploaded over all rounds, reported in the final result.
        /// </summary>
        private int _uploadedCount;

        private int _pixnailUploadRetryCount;

        /// <summary>
        /// The one-photo request in flight, kept so cancel and abort can reach its operation.
        /// </summary>
        private PhotoUploadState _currentEach;

        /// <summary>
        /// First error that ends the run once the current round has been written back.
        /// </summary>
        private Exception _stopError;

        #endregion

        /// <summary>
        /// 指定フォルダ内の写真を、バッチ単位でアップロードする。
        /// </summary>
        /// <param name="max">最大の写真数</param>
        public SourceFolderUploadPhotosLogic(IHost host, IModelServerSyncAccessor server, CSourceFolder folder, int max, int batchSize, TaskPriority priority)
            : base(host, priority)
        {
            _server = server;
            _folder = folder;
            _maxPhotos = max;
            // The size is clamped to 10..100, for example 5 gives 10, 500 gives 100 and 50 stays
            // 50.
            _batchSize = Math.Max(Math.Min(batchSize, MaxBatchSize), 10);
        }

        /// <summary>
        /// 待機する必要のないエラー。
        /// <see cref="ServerErrorType.ServiceUnavailable"/> または <see cref="ServerErrorType.QuotaExceeded"/>
        /// </summary>
        public Exception StopError
        {
            get { return _stopError; }
        }
        protected void TrySetStopError(Exception error)
        {
            // CompareExchange against null keeps only the first error; later calls leave it
            // unchanged.
            Interlocked.CompareExchange(ref _stopError, error, null);
        }

        protected override void CancelCore()
        {
            base.CancelCore();
            cancelOrAbort(false);
        }

        protected override void AbortCore()
        {
            base.AbortCore();
            cancelOrAbort(true);
        }

        /// <summary>
        /// Takes a snapshot of the in-flight pixnail operations and the current one-photo request
        /// under _lock, then cancels or aborts them outside it; the completion handlers of these
        /// operations take _lock themselves.
        /// </summary>
        private void cancelOrAbort(bool abort)
        {
            PixnailUploadState[] pixnails;
            IList<PhotoUploadState> photos = new List<PhotoUploadState>();
            lock (_lock)
            {
                pixnails = _pixnailUploading.Values.ToArray();
                if (_currentEach != null)
                {
                    photos.Add(_currentEach);
                }
            }
            foreach (var state in pixnails)
            {
                if (abort)
                {
                    RxTypeUtil.SafeCancelOrAbort(state.Operation);
                }
                else
                {
                    RxTypeUtil.SafeCancel(state.Operation);
                }
            }
            foreach (var state in photos)
            {
                if (abort)
                {
                    RxTypeUtil.SafeCancelOrAbort(state.UploadOp);
                }
                else
                {
                    RxTypeUtil.SafeCancel(state.UploadOp);
                }
            }
        }

        /// <summary>
        /// Photos still in _targetPhotos or _errorPhotos at completion are unfinished, and the
        /// queued SetCanceled returns those still marked Uploading to WaitUpload.
        /// </summary>
        protected override void OnCompleted()
        {
            base.OnCompleted();
            lock (_lock)
            {
                if (_targetPhotos.Count > 0 || _errorPhotos.Count > 0)
                {
                    // 未アップロードの写真がある
                    BeginSetCanceled();
                }
            }
            SyncUtil.SyncDebug("UploadPhotos-Completed", _folder, "{0}", Status);
        }

        protected override void BeginExecute()
        {
            SyncUtil.SyncDebug("UploadPhotos-Begun", _folder, "Max={0}", _maxPhotos);

            // Cleared so the first round of this execution performs the folder-wide status reset.
            _statusReset = false;
            BeginUpdatePhotoStatusOrUpload();
        }

        protected void BeginUpdatePhotoStatusOrUpload()
        {
            // Queued as a write step because the round changes photo statuses in the database.
            QueueWriteVoid(UpdatePhotoStatusOrUpload, "UpdatePhotoStatusOrUpload", Priority);
        }

        /// <summary>
        /// Starts one round. It ends the logic with a failure, a cancel or a success with
        /// statistics, or else picks either the pixnail-retry path or a fresh batch and goes on to
        /// pixnail uploads or the batch request.
        /// </summary>
        protected virtual void UpdatePhotoStatusOrUpload()
        {
            if (!_folder.IsInServer)
            {
                Failed(new InvalidOperationException("Folder is not in server."));
                return;
            }

            if (IsCanceling)
            {
                SetCanceled();
                return;
            }

            // スキャン対象外のソースフォルダにはアップロードしない
            if (_folder.ScanType == FolderScanType.Excluded)
            {
                Failed(new ModelException(Resources.ModelTexts.Model_Folder_Excluded));
                return;
            }

            IPhotoMapper photoDb = Host.Photo;
            IPixnailMapper pixnailDb = Host.Pixnail;

            int newPixnails = 0;
            int targetBatch = 0;
            PhotoSyncLogicResult result = null;

            // All status changes of this step happen in one transaction, and success is reported
            // only after it is committed.
            using (ITransaction tx = BeginTransaction())
            {
                // 初回のみ、状態をリセットするが、UIの写真一覧を表示中に
                // クリアするとのUIチラつくので、最初だけ行う

                if (!_statusReset)
                {
                    _statusReset = true;
                    // Done before any photo of this run is marked Uploading, so the update only
                    // touches statuses left from earlier.
                    photoDb.UpdatePhotoUploadStatusByFolderId(_folder.Id, PhotoUploadStatus.WaitUpload, PhotoUploadStatus.Uploading);
                }

                IList<IPhotoRef> photos = null;
                lock (_lock)
                {
                    // Each pass through the retry path counts as one retry round against
                    // MaxPixnailUploadRetry; the list is swapped out under the lock so handlers
                    // can keep adding to it.
                    if (_retryPixnailUpload.Count > 0)
                    {
                        _pixnailUploadRetryCount++;
                        photos = new List<IPhotoRef>(_retryPixnailUpload);
                        _retryPixnailUpload.Clear();
                    }
                }

                if (photos != null)
                {
                    foreach (var state in photos)
                    {
                        IPhotoView p = photoDb.GetPhotoViewById(state.Id);
                        // A photo that no longer exists or is no longer Uploading is dropped from
                        // the round.
                        if (p == null || p.UploadStatus != PhotoUploadStatus.Uploading)
                        {
                            _targetPhotos.Remove(state.Id); // UIでリセットなどされた
                            continue;
                        }
                        lock (_lock)
                        {
                            PhotoUploadState target;
                            if (_targetPhotos.TryGetValue(state.Id, out target))
                            {
                                // Points the target state at the photo's current pixnail, which
                                // the batch step reads when it looks up the pixnail server id.
                                target.PixnailId = p.PixnailId;
                            }
                        }
                        IPixnailView pixnail = pixnailDb.GetPixnailViewById(p.PixnailId);
                        // Photos whose pixnail reached the server in the meantime are not added
                        // here. Their target state now points at the photo's current pixnail,
                        // which the batch reads.
                        if (!pixnail.IsInServer())
                        {
                            // A photo whose pixnail is still not on the server is grouped under
                            // that pixnail id, so a pixnail shared by several photos is uploaded
                            // once.
                            lock (_lock)
                            {
                                newPixnails++;
                                PixnailUploadState s;
                                if (_pixnailUploading.TryGetValue(pixnail.Id, out s))
                                {
                                    s.Photos.Add(state);
                                }
                                else
                                {
                                    _pixnailUploading[pixnail.Id] = new PixnailUploadState(state, pixnail.Id);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // バッチ処理の最大(_batchSize)と、Max数の制限を考慮した数
                    int batch = _batchSize;
                    // With _maxPhotos 250, _numExecuted 200 and a batch size of 100 this gives 50;
                    // at 250 executed it gives 0.
                    if (_maxPhotos > 0)
                    {
                        batch = Math.Min(_maxPhotos - _numExecuted, _batchSize);
                    }

                    if (batch <= 0)
                    {
                        // No room left under the maximum is handled like an empty folder and ends
                        // the run.
                        photos = EmptyArrays<IPhotoRef>.Instance;
                    }
                    else
                    {
                        // Returns at most batch photos still waiting for upload, moving _cursor
                        // forward.
                        photos = photoDb.GetPhotoRefsByFolderIdStatus(_folder.Id, PhotoUploadStatus.WaitUpload,
                            batch, ref _cursor);
                    }

                    // No photos left ends the run with the folder's upload statistics and the
                    // total uploaded over all rounds.
                    if (photos.Count == 0)
                    {
                        result = new PhotoSyncLogicResult(
                            photoDb.GetUploadStatisticsByRefId(PhotoType.Source, _folder.Id),
                            _uploadedCount);
                    }
                    else
                    {
                        _numExecuted += photos.Count;
                        targetBatch = photos.Count;

                        foreach (var p in photos)
                        {
                            // Each photo is marked Uploading and registered before its pixnail is
                            // checked, so it is tracked even if its pixnail must be uploaded
                            // first.
                            photoDb.UpdatePhotoUploadStatus(p.Id, PhotoUploadStatus.Uploading);

                            var pixnail = pixnailDb.GetPixnailViewById(p.PixnailId);

                            lock (_lock)
                            {
                                var state = new PhotoUploadState(p);
                                _targetPhotos[state.Id] = state;

                                // A pixnail already on the server gives the state its server id at
                                // once; otherwise the photo waits on that pixnail's upload.
                                if (pixnail.IsInServer())
                                {
                                    state.Update(pixnail);
                                }
                                else
                                {
                                    newPixnails++;

                                    PixnailUploadState ps;
                                    if (_pixnailUploading.TryGetValue(pixnail.Id, out ps))
                                    {
                                        ps.Photos.Add(p);
                                    }
                                    else
                                    {
                                        _pixnailUploading[pixnail.Id] = new PixnailUploadState(p);
                                    }
                                }
                            }
                        }
                    }
                }
                tx.Commit();
            }

            if (result != null)
            {
                Succeeded(result);
                return;
            }

            // まだアップロードされていない画素ファイルをアップロードする
            if (newPixnails > 0)
            {
                lock (_lock)
                {
                    // Operations are assigned to every state in one pass and handlers attached in
                    // a second, all while _lock is held, so no handler can read the map before
                    // every entry has its operation.
                    PixnailUploadState[] states = _pixnailUploading.Values.ToArray();

                    foreach (var pixnail in states)
                    {
                        // Host is cast to IHost because the base class exposes a more general host
                        // type.
                        pixnail.Operation = ((IHost)Host).UploadPixnail(pixnail.PixnailId, Priority);
                    }

                    foreach (var pixnail in states)
                    {
                        unsafeAttachPixnailUploaded(pixnail);
                    }
                }
            }
            else
            {
                // 新しい画像ファイルはない 
                BeginUploadPhotosBatch(false);
            }

            // The folder's waiting and uploading counters move by the number of photos taken this
            // round; on the retry path targetBatch stays 0 and they are left alone.
            if (targetBatch != 0)
            {
                _folder.IncrementWaitUpload(-targetBatch);
                _folder.IncrementUploading(targetBatch);

                SyncUtil.SyncDebug("UploadPhotos-Uploading", _folder, "{0} photos, {1} pixnails.", targetBatch, newPixnails);
            }
        }

        /// <summary>
        /// Must be called with _lock held. The handler removes the finished pixnail, applies the
        /// result to its photos and, when it is the last in-flight pixnail, chooses the next step:
        /// the batch request if no retry is pending, otherwise another round.
        /// </summary>
        private void unsafeAttachPixnailUploaded(PixnailUploadState state)
        {
             var op = state.Operation;
            op.Completed += () =>
                {
                    bool noRetry;
                    lock (_lock)
                    {
                        // A missing entry is only logged; the handler still goes on with the
                        // photos it holds.
                        if (!_pixnailUploading.Remove(state.PixnailId))
                        {
                            Log.Warn("Pixnail upload {0}, but pixnailId({1}) is not match.",
                                op.Status, state.PixnailId);
                        }

                        switch (op.Status)
                        {
                            // Each photo still in the round gets the uploaded pixnail's id and
                            // server id; photos dropped meanwhile are skipped.
                            case AsyncOperationStatus.Succeeded:
                                foreach (var p in state.Photos)
                                {
                                    PhotoUploadState value;
                                    if (_targetPhotos.TryGetValue(p.Id, out value))
                                    {
                                        value.Update(op.Result);
                                    }
                                }
                                break;
                            case AsyncOperationStatus.Failed:
                                var mex = op.Error as ModelDeletedException;
                                // A pixnail merged on the server sends its photos back for another
                                // round, while the retry counter is at most 5; at 6 they fail
                                // instead.
                                if (mex != null && mex.IsMerged &&
                                    _pixnailUploadRetryCount <= MaxPixnailUploadRetry)
                                {
                                    Log.Debug("Pixnail is merged. pixnaildId={0}", state.PixnailId);
                                    _retryPixnailUpload.AddRange(state.Photos);
                                }
                                else
                                {
                                    // Photos move from the round to the error set, so
                                    // SetServerProperties returns them to WaitUpload; statuses
                                    // other than success and failure leave them in _targetPhotos.
                                    foreach (var p in state.Photos)
                                    {
                                        _targetPhotos.Remove(p.Id);
                                        _errorPhotos.Add(p.Id);
                                    }
                                    Log.Info(op.Error, "Pixnail upload failed. pixnaildId={0}", state.PixnailId);
                                }
                                break;
                        }
                        // Only the handler that empties _pixnailUploading continues the chain;
                        // earlier ones return here.
                        if (_pixnailUploading.Count > 0)
                        {
                            return;
                        }
                        noRetry = _retryPixnailUpload.Count == 0;
                    }

                    // The next step is queued outside the lock.
                    if (noRetry)
                    {
                        BeginUploadPhotosBatch(false);
                    }
                    else
                    {
                        BeginUpdatePhotoStatusOrUpload();
                    }
                };
        }

        /// <summary>
        /// Queued as a read step. With retry true, the already trimmed _batchUploading is sent
        /// again instead of being rebuilt.
        /// </summary>
        protected virtual void BeginUploadPhotosBatch(bool retry)
        {
            QueueReadVoid(() => UploadPhotosBatch(retry), "UploadPhotosBatch", Priority);
        }

        /// <summary>
        /// Loads what each state still lacks, builds the request list in _batchUploading order,
        /// sends it, and routes the result to single uploads, SetServerProperties or the error
        /// handler.
        /// </summary>
        protected virtual void UploadPhotosBatch(bool retry)
        {
            // A fresh attempt takes every photo of the round; a retry keeps the list left by
            // handleBatchUploadError.
            if (!retry)
            {
                lock (_lock)
                {
                    _batchUploading.Clear();
                    _batchUploading.AddRange(_targetPhotos.Values);
                }
            }

            IPhotoMapper photoDb = Host.Photo;
            IPixnailMapper pixnailDb = Host.Pixnail;

            List<RnSourcePhotoCreateRequest> requests
                = new List<RnSourcePhotoCreateRequest>(_batchUploading.Count);
            List<int> clear = new List<int>();
            for (int i = 0, n = _batchUploading.Count; i < n; i++)
            {
                if (IsCanceling)
                {
                    Canceled();
                    return;
                }

                var state = _batchUploading[i];

                // A photo deleted meanwhile is dropped from the round and its index recorded so it
                // leaves _batchUploading too.
                if (state.IsPhotoRequired)
                {
                    var entity = photoDb.GetPhotoById(state.Id);
                    if (entity == null)
                    {
                        _targetPhotos.Remove(state.Id);
                        clear.Add(i);
                        continue;
                    }
                    state.Update(entity);
                }

                // Reads the pixnail by the state's current local id; if that pixnail still has no
                // server id the state stays not uploadable.
                if (state.IsPixnailRequired)
                {
                    var pixnail = pixnailDb.GetPixnailViewById(state.PixnailId);
                    state.Update(pixnail);
                }

                // A photo still not ready is dropped from _targetPhotos, so SetServerProperties
                // neither records it nor returns it to WaitUpload.
                if (!state.CanUpload)
                {
                    Log.Warn("Can't upload photo? {0}", state);
                    _targetPhotos.Remove(state.Id);
                    clear.Add(i);
                    continue;
                }
                requests.Add(state.CreateRequest());
            }

            // Indices are removed from last to first so earlier ones stay valid, keeping
            // _batchUploading aligned with requests; for example indices 1 and 3 in a list of 5
            // are removed as 3, then 1.
            if (clear.Count > 0)
            {
                if (_batchUploading.Count == clear.Count)
                {
                    _batchUploading.Clear();
                }
                else
                {
                    for (int i = clear.Count - 1; i >= 0; i--)
                    {
                        _batchUploading.RemoveAt(clear[i]);
                    }
                }
            }

            // With nothing to send, pending single uploads run if any, otherwise the round is
            // written back.
            if (requests.Count == 0)
            {
                if (_eachUploading.Count > 0)
                {
                    // バッチになかった写真をアップロードする
                    BeginUploadPhotosEach();
                }
                else
                {
                    BeginSetServerProperties();
                }
                return;
            }

            // This operation stands for the request as the logic's current operation and is
            // completed in every branch before the chain continues.
            var retOp = new DelegatingAsyncOperation<Object>();
            SetCurrentOperation(retOp);

            var account = CurrentAccount;

            SyncUtil.SyncDebug("UploadPhotos-Photos start", _folder, "count={0}", requests.Count);

            retOp.AttachCompleted(_server.AddSourcePhotos(account, account.ClientServerId,
                _folder.Source.ServerId, _folder.ServerId, requests, Priority),
                op =>
                {
                    SyncUtil.SyncDebug("UploadPhotos-Photos end", _folder, "count={0}, status={1}",
                        requests.Count, op.Status);

                    switch (op.Status)
                    {
                        case AsyncOperationStatus.Succeeded:
                            retOp.Succeeded(null);

                            List<RnSourcePhoto> photos = op.Result;

                            bool target;

                            lock (_lock)
                            {
                                // A result count that differs from the batch sends every batch
                                // photo one at a time; a matching count is assigned to the states
                                // by position.
                                if (_batchUploading.Count != photos.Count)
                                {
                                    Log.Warn("Uploading({0}) and result({1}) unmatch. folder={2}",
                                        _batchUploading.Count, photos.Count, _folder.DebugName);
                                    foreach (var state in _batchUploading)
                                    {
                                        _eachUploading[state.Id] = state;
                                    }
                                }
                                else
                                {
                                    for (int i = 0, n = _batchUploading.Count; i < n; i++)
                                    {
                                        // NOTE: BeginUploadPhotosEach と result が前後してしまった場合の対策
                                        //       _targetPhotos では二重追加されることはないので IsInServer は追加
                                        //       しない
                                        _batchUploading[i].ServerPhoto = photos[i];
                                    }
                                }
                                _batchUploading.Clear();
                                // Read under the lock so the decision sees the map after the batch
                                // photos were added.
                                target = _eachUploading.Count > 0;
                            }

                            if (target)
                            {
                                BeginUploadPhotosEach();
                            }
                            else
                            {
                                BeginSetServerProperties();
                            }
                            break;
                        case AsyncOperationStatus.Failed:
                            // The request failure is not passed on through retOp;
                            // handleBatchUploadError decides how the round continues.
                            retOp.Succeeded(null);
                            handleBatchUploadError(op.Error, requests, retry);
                            break;
                        default:
                            retOp.Succeeded(null);
                            // Any other status, such as a canceled request, ends the run through
                            // SetCanceled.
                            BeginSetCanceled();
                            break;
                    }
                }
            );
        }

        /// <summary>
        /// Chooses one of three outcomes: resend the batch without the photos whose pixnails were
        /// reported missing, send every batch photo one at a time, or fail the run. Photos left in
        /// _targetPhotos on failure are returned to WaitUpload by SetFailed.
        /// </summary>
        private void handleBatchUploadError(Exception error, IList<RnSourcePhotoCreateRequest> requests, bool retry)
        {
            var sv = error as ServerException;
            if (sv == null)
            {
                Log.Warn(error, "Unknown error in uploading. folder={0}", _folder.DebugName);
                BeginSetFailed(error);
                return;
            }

            // Service unavailability fails the run at once, without trying single uploads.
            if (sv.IsServiceUnavailable(false))
            {
                Log.Info("ServiceUnavailable. {0}, folder={1}", error.Message, _folder.DebugName);
                BeginSetFailed(error);
                return;
            }

            bool allTarget = false;
            HashSet<string> targetPixnails = null;

            switch (sv.ErrorType)
            {
                case ServerErrorType.BulkRequestTooLarge:
                    // そんなはずはないはず。リクエストサイズか項目数に制限があるか
                    // リクエストボディには geotag と file 名を含むので、数が制限の可能性
                    Log.Info("BulkRequestTooLarge?? {0}, numRequest={1}, folder={2}",
                        error.Message, requests.Count, _folder.DebugName);

                    allTarget = true;
                    break;
                case ServerErrorType.NotFound: // Folder not found
                    // The error is wrapped and then used as the failure, since this case sets
                    // neither retry flag.
                    error = ServerSourceFolderDeletedException.Wrap(error);
                    Log.Info("Folder is deleted? {0}, folder={1}", error.Message, _folder.DebugName);
                    break;
                case ServerErrorType.QuotaExceeded:
                    // すでに上限を執行したか、まもなく上限に達する

                    Log.Info("Quota exceeded(batch). {0}, folder={1}", error.Message, _folder.DebugName);
                    allTarget = true;
                    break;
                // On the first attempt the missing pixnail ids come from the error; on a retry, or
                // when no ids are given, every batch photo goes to single uploads.
                case ServerErrorType.ObjectNotFound:
                    // 存在しない長辺

                    if (!retry)
                    {
                        var pd = ModelUtil.GetService<IProvidesMissingPixnailIds>(error);
                        if (pd != null && !RxTypeUtil.IsNullOrEmpty(pd.MissingPixnailIds))
                        {
                            targetPixnails = new HashSet<string>(pd.MissingPixnailIds);
                        }
                    }

                    if (targetPixnails != null)
                    {
                        Log.Info("Pixnail is missing. {0}, ids={1}, folder={2}",
                            error.Message, RxStringUtil.Join(targetPixnails, ","), _folder.DebugName);
                    }
                    else
                    {
                        Log.Info("Pixnail is missing again. {0}, folder={1}",
                            error.Message, _folder.DebugName);
                        allTarget = true;
                    }

                    break;
                default:
                    if (sv.IsRetriable)
                    {
                        Log.Info("Server error. type={0}, code={1}, message={2}, folder={3}",
                            sv.ErrorType, sv.StatusCode, error.Message, _folder.DebugName);
                    }
                    else
                    {
                        Log.Warn(error, "Server error. type={0}, code={1}, folder={2}",
                            sv.ErrorType, sv.StatusCode, _folder.DebugName);
                    }
                    break;
            }

            lock (_lock)
            {
                // Photos whose pixnail server id was reported missing leave the batch and are
                // marked, but stay in _targetPhotos so SetServerProperties queues their pixnails
                // again; if none are left, e.g. all 3 of 3 removed, the batch is not resent.
                if (targetPixnails != null)
                {
                    // 存在しない長辺で失敗した写真をリストから外し、長辺を転送すればいい
                    // それ以外は元のままでいい

                    for (int i = _batchUploading.Count - 1; i >= 0; i--)
                    {
                        var state = _batchUploading[i];
                        if (targetPixnails.Contains(state.PixnailServerId))
                        {
                            _batchUploading.RemoveAt(i);
                            state.IsPixnailMissing = true;
                        }
                    }
                    if (_batchUploading.Count == 0)
                    {
                        allTarget = true;
                        targetPixnails = null;
                    }
                }
                else if (allTarget)
                {
                    // サーバー容量超え、Batch Request が高すぎるなどでエラーの場合は
                    // バッチからすべて取り除き、単一の転送に回す
                    foreach (var state in _batchUploading)
                    {
                        _eachUploading[state.Id] = state;
                    }
                    _batchUploading.Clear();
                }
                else
                {
                    // On failure the batch is emptied and its photos stay in _targetPhotos for
                    // SetFailed to reset.
                    _batchUploading.Clear();
                }
            }

            if (targetPixnails != null)
            {
                // 外した写真だけ再送
                BeginUploadPhotosBatch(true);
            }
            else if (allTarget)
            {
                // 対象写真の送り直し
                BeginUploadPhotosEach();
            }
            else
            {
                BeginSetFailed(error);
            }
        }

        /// <summary>
        /// Sends one photo from _eachUploading as a single-item request and calls itself again on
        /// completion, so photos go one after another until the map is empty, then
        /// SetServerProperties runs. Which key comes first follows the dictionary's enumeration
        /// order.
        /// </summary>
        protected virtual void BeginUploadPhotosEach()
        {
            lock (_lock)
            {
                if (_eachUploading.Count > 0)
                {
                    var account = CurrentAccount;
                    int sourceServerId = _folder.Source.ServerId;

                    int id = _eachUploading.Keys.First();
                    var state = _eachUploading[id];
                    _eachUploading.Remove(id);

                    // フォルダのアップロード中の写真を追加する
                    state.UploadOp = _server.AddSourcePhotos(account, account.ClientServerId,
                        sourceServerId, _folder.ServerId, new[] { state.CreateRequest() }, Priority);

                    _currentEach = state;

                    var retOp = new DelegatingAsyncOperation<Object>();
                    SetCurrentOperation(retOp);
                    retOp.AttachCompleted(state.UploadOp, op =>
                        {
                            lock (this)
                            {
                                _currentEach = null;
                            }
                            retOp.Succeeded(null);

                            switch (op.Status)
                            {
                                case AsyncOperationStatus.Succeeded:
                                    // The request held one photo, so the first result is that
                                    // photo.
                                    state.ServerPhoto = op.Result[0];
                                    BeginUploadPhotosEach();
                                    break;
                                case AsyncOperationStatus.Failed:
                                    // A false return stops the single uploads; the photos left are
                                    // cleared and reset in SetServerProperties, where the stop
                                    // error ends the run.
                                    if (!handleEachUploadError(state, op.Error))
                                    {
                                        BeginSetServerProperties();
                                    }
                                    else
                                    {
                                        BeginUploadPhotosEach();
                                    }
                                    break;
                                default:
                                    // A canceled or other outcome writes back the round as it
                                    // stands.
                                    BeginSetServerProperties();
                                    break;
                            }
                        });
                    return;
                }
            }
            BeginSetServerProperties();
        }

        /// <summary>
        /// Returns true to go on with the next single upload and false to stop; the false cases
        /// also record the stop error.
        /// </summary>
        private bool handleEachUploadError(PhotoUploadState state, Exception error)
        {
            var sv = error as ServerException;
            if (sv == null)
            {
                Log.Warn(error, "Unknown error in uploading. photo={0}, folder={1}", state, _folder.DebugName);
                return true;
            }
            if (sv.IsServiceUnavailable(false))
            {
                TrySetStopError(error);
                Log.Info("ServiceUnavailable. {0}, photo={1}, folder={2}",
                    error.Message, state, _folder.DebugName);
                return false;
            }

            switch (sv.ErrorType)
            {
                case ServerErrorType.QuotaExceeded:

                    TrySetStopError(error);

                    // The account is marked as over quota only on the first such error; later ones
                    // are just logged.
                    if (!CurrentAccount.IsQuotaExceeded)
                    {
                        Log.Info("Quota exceeded(updated). {0}, photo={1}, folder={2}",
                            error.Message, state, _folder.DebugName);
                        CurrentAccount.SetQuotaExceeded(true, true,
                            ModelUtil.GetService<IProvidesQuotaExceededDetail>(error));
                    }
                    else
                    {
                        Log.Debug("Quota exceeded(photo). {0}, photo={1}, folder={2}",
                            error.Message, state, _folder.DebugName);
                    }
                    return false;
                case ServerErrorType.ObjectNotFound:
                    // 存在しない長辺

                    state.IsPixnailMissing = true;
                    break;
                case ServerErrorType.NotFound:

                    error = ServerSourceFolderDeletedException.Wrap(error);
                    TrySetStopError(error);
                    Log.Info("Folder is deleted? {0}, photo={1}, folder={2}",
                        error.Message, state, _folder.DebugName);
                    return false;
                default:

                    if (sv.IsRetriable)
                    {
                        Log.Info("Server error. type={0}, code={1}, message={2}, photo={3}, folder={4}",
                            sv.ErrorType, sv.StatusCode, error.Message, state, _folder.DebugName);
                    }
                    else
                    {
                        Log.Warn(error, "Server error. type={0}, code={1}, photo={2}, folder={3}",
                            sv.ErrorType, sv.StatusCode, state, _folder.DebugName);
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// 登録された写真の ServerId などを写真とフォルダを更新する
        /// </summary>
        protected void BeginSetServerProperties()
        {
            QueueWriteVoid(SetServerProperties, "SetServerProperties", Priority);
        }

        /// <summary>
        /// Writes the round's results: successful photos get their server properties, the rest
        /// return to WaitUpload, and photos with missing pixnails are queued to re-upload them. It
        /// then fails with the stop error or starts the next round.
        /// </summary>
        protected virtual void SetServerProperties()
        {
            int uploadedCount = 0;

            IPhotoMapper photoDb = Host.Photo;
            IPixnailMapper pixnailDb = Host.Pixnail;

            HashSet<int> failedPhotos = new HashSet<int>();

            using (ITransaction tx = BeginTransaction())
            {
                List<PhotoUploadState> pixnailNotUploaded = new List<PhotoUploadState>();
                List<PhotoUploadState> succeeded = new List<PhotoUploadState>();

                lock (_lock)
                {
                    // Splits the round into photos the server accepted and the rest;
                    // missing-pixnail photos are in both the failed set and the retry list.
                    foreach (var state in _targetPhotos.Values)
                    {
                        if (state.ServerPhoto != null)
                        {
                            succeeded.Add(state);
                        }
                        else
                        {
                            if (state.IsPixnailMissing)
                            {
                                pixnailNotUploaded.Add(state);
                            }
                            failedPhotos.Add(state.Id);
                        }
                    }

                    // 未処理があれば、
                    RxTypeUtil.AddAll(failedPhotos, _errorPhotos);
                    // Every per-round collection is emptied so the next round starts clean.
                    _targetPhotos.Clear();
                    _errorPhotos.Clear();
                    _batchUploading.Clear();
                    _eachUploading.Clear();
                }

                DateTime currentTime = DateTime.UtcNow;

                foreach (var state in succeeded)
                {
                    RnSourcePhoto p = state.ServerPhoto;
                    DbPhoto photo = photoDb.GetPhotoByServerId(PhotoType.Source, _folder.SourceId, p.Id);
                    // If the server id already belongs to this same row, nothing is written and
                    // the photo is not counted as uploaded.
                    if (photo != null)
                    {
                        if (state.Id != photo.SysId)
                        {
                            // Folderの写し替えが行われた後の再アップロードの場合、migration前の写真
                            // photo.server_id は unique制約なので削除する
                            photoDb.DeletePhoto(state.Id);
                        }
                    }
                    else
                    {
                        photo = photoDb.GetPhotoById(state.Id);
                        if (photo != null)
                        {
                            // The server's submitted time is used, or the current UTC time when it
                            // is absent or cannot be parsed.
                            var svTime = p.SubmittedAt.ParseLongDateUtcOrNull();
                            photo.UpdateServerProperties(photoDb, p.Id,
                                svTime ?? currentTime, p.Rev,
                                PhotoUploadStatus.Uploaded);
                            // After a successful upload the photo's pixnail is flagged with the
                            // CheckDelete action.
                            pixnailDb.UpdatePixnailAction(photo.PixnailId, PixnailAction.CheckDelete);

                            uploadedCount++;
                            _uploadedCount++;
                        }
                    }
                }

                // Failed and errored photos go back to WaitUpload, but only those still marked
                // Uploading.
                setPhotosToWaitUploadInTx(photoDb, failedPhotos);
                foreach (var state in pixnailNotUploaded)
                {
                    // The pixnail's server properties are cleared and its status set to
                    // WaitUpload, and the photo is queued so the next round takes the retry path.
                    var pixnail = pixnailDb.GetPixnailById(state.PixnailId);
                    if (pixnail != null)
                    {
                        pixnail.UpdateServerProperties(pixnailDb, null, null, PixnailUploadStatus.WaitUpload, null);
                        _retryPixnailUpload.Add(state.Photo);
                    }
                }

                tx.Commit();
            }

            // The retry counter restarts once no pixnail retry is pending.
            if (_retryPixnailUpload.Count == 0)
            {
                _pixnailUploadRetryCount = 0;
            }

            // Folder counters move only by photos whose rows were updated here.
            if (uploadedCount != 0)
            {
                _folder.IncrementUploading(-uploadedCount);
                _folder.IncrementUploaded(uploadedCount);
                SyncUtil.SyncInfo("UploadPhotos-Uploaded", _folder, "{0} photos.", uploadedCount);
            }
            else
            {
                SyncUtil.SyncDebug("UploadPhotos-Uploaded", _folder, "{0} photos.", uploadedCount);
            }

            // A recorded stop error ends the run after this round has been written back instead of
            // starting another.
            if (_stopError != null)
            {
                Failed(_stopError);

                if (failedPhotos.Count > 0)
                {
                    // 不整合が発生してしまうので、追加した分を何らかの方法で解消する必要がある
                    _folder.RefreshPhotoStatistics(TaskPriority.Read);
                }
            }
            else
            {
                BeginUpdatePhotoStatusOrUpload();
            }
        }

        protected void BeginSetCanceled()
        {
            QueueWriteVoid(SetCanceled, "SetCanceled", Priority);
        }

        /// <summary>
        /// Pending photos are returned to WaitUpload before the cancel is reported.
        /// </summary>
        protected virtual void SetCanceled()
        {
            setUnprocessedPhotosWaitUploadInWrite();
            Canceled();
        }

        protected void BeginSetFailed(Exception error)
        {
            QueueWriteVoid(() => SetFailed(error), "SetFailed", Priority);
        }

        /// <summary>
        /// Pending photos are returned to WaitUpload before the failure is reported.
        /// </summary>
        protected virtual void SetFailed(Exception error)
        {
            setUnprocessedPhotosWaitUploadInWrite();
            Failed(error);
        }

        /// <summary>
        /// Takes every pending photo id under the lock and clears the sets, then resets those
        /// photos and reloads the folder's upload statistics in one transaction before applying
        /// them to the folder.
        /// </summary>
        private void setUnprocessedPhotosWaitUploadInWrite()
        {
            HashSet<int> unprocessed = new HashSet<int>();

            lock (_lock)
            {
                RxTypeUtil.AddAll(unprocessed, _targetPhotos.Keys);
                RxTypeUtil.AddAll(unprocessed, _errorPhotos);

                _targetPhotos.Clear();
                _errorPhotos.Clear();
            }

            IPhotoMapper photoDb = Host.Photo;
            IPhotoUploadStatistics s;
            using (ITransaction tx = BeginTransaction())
            {
                setPhotosToWaitUploadInTx(photoDb, unprocessed);

                s = photoDb.GetUploadStatisticsByRefId(PhotoType.Source, _folder.Id);

                tx.Commit();
            }

            _folder.UpdatePhotoStatistics(s);
        }

        /// <summary>
        /// Only photos that still exist and are marked Uploading are changed; others are left as
        /// they are.
        /// </summary>
        private static void setPhotosToWaitUploadInTx(IPhotoMapper photoDb, IEnumerable<int> photoIds)
        {
            foreach (int photoId in photoIds)
            {
                // UIでフォルダを消したとか
                IPhotoView photo = photoDb.GetPhotoViewById(photoId);
                if (photo != null && photo.UploadStatus == PhotoUploadStatus.Uploading)
                {
                    photoDb.UpdatePhotoUploadStatus(photoId, PhotoUploadStatus.WaitUpload);
                }
            }
        }
    }
}
