/*
 * Moves a source folder's photos out of the Preparing upload status in batches, as a chain of
 * queued write steps. UpdatePhotoStatusOrPopulate reads a batch inside a transaction. Photos whose
 * pixnail is already LocalOnly or later become WaitUpload, and the rest are grouped by pixnail
 * into PopulateOp entries. After the commit, one host PopulatePixnail call is started per entry.
 * The last completion handler to finish queues SetPopulated, or else queues
 * UpdatePhotoStatusOrPopulate again, so the cycle repeats until a fetch returns nothing.
 * _populatingOps also serves as the lock for the shared lists, because completion handlers touch
 * them too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Site;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Photo
{
    public class SourceFolderPopulatePhotosLogic : ModelLogicBase<IPhotoSyncLogicResult, ISyncLogicHost>
    {
        /// <summary>
        /// Bound on consecutive retry rounds for photos whose pixnail was merged. The completion
        /// handler compares it with &lt;= against _populateRetryCount, so failures seen at counts 0
        /// through 5 are still re-queued.
        /// </summary>
        private const int MaxPopulateRetry = 5;

        /// <summary>
        /// Host the logic casts its Host to when it starts pixnail population after the batch
        /// transaction has committed.
        /// </summary>
        public interface IHost : ISyncLogicHost, IBasicLogicHost, IAsyncCompositeLogicHost {
            IRxAsyncOperation<IPixnailRef> PopulatePixnail(int pixnailId, TaskPriority priority);
        }

        private readonly CSourceFolder _folder;

        private readonly int _batchSize;

        private readonly int _maxPhotos;

        /// <summary>
        /// Total photos fetched so far, counted against _maxPhotos to shrink the last batch.
        /// </summary>
        private int _numExecuted;

        // query
        private object _cursor;

        /// <summary>
        /// Number of consecutive rounds that re-read photos from _retryPopulate. It goes back to 0
        /// once a pass reaches a normal batch fetch.
        /// </summary>
        private int _populateRetryCount;

        /// <summary>
        /// Pending populate operations keyed by pixnail id, so photos that share a pixnail wait on
        /// one call. It is also the lock object guarding _retryPopulate, _populated and
        /// _populateRetryCount updates.
        /// </summary>
        private readonly IDictionary<int, PopulateOp> _populatingOps = new Dictionary<int, PopulateOp>();

        /// <summary>
        /// Photos whose populate failed with a merged-deletion error; they are re-read by id at the
        /// start of the next round.
        /// </summary>
        private readonly List<IPhotoRef> _retryPopulate = new List<IPhotoRef>();

        /// <summary>
        /// Photos whose pixnail populate succeeded, waiting for SetPopulated to move them to
        /// WaitUpload.
        /// </summary>
        private readonly List<IPhotoRef> _populated = new List<IPhotoRef>();

        /// <summary>
        /// Running count of photos moved to WaitUpload in this run, reported in the final result.
        /// </summary>
        private int _populatedPhotoCount;

        /// <summary>
        /// Photos of the current round that share one pixnail; Operation stays null until the batch
        /// transaction commits.
        /// </summary>
        private class PopulateOp
        {
            public readonly int PixnailId;

            public IRxAsyncOperation<IPixnailRef> Operation;

            public readonly IList<IPhotoRef> Photos = new List<IPhotoRef>();

            public PopulateOp(IPhotoRef photo)
            {
                PixnailId = photo.PixnailId;
                Photos.Add(photo);
            }
        }

        public SourceFolderPopulatePhotosLogic(IHost host, CSourceFolder folder, int max, int batchSize, TaskPriority priority) : base(host, priority)
        {
            _folder = folder;
            _maxPhotos = max;
            _batchSize = batchSize;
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
        /// Snapshots the pending operations under the lock, so the dictionary may change while each
        /// one is canceled. Abort uses SafeCancelOrAbort and a plain cancel uses SafeCancel.
        /// </summary>
        private void cancelOrAbort(bool abort)
        {
            PopulateOp[] opList;
            lock (_populatingOps)
            {
                opList = _populatingOps.Values.ToArray();
            }
            foreach (var op in opList)
            {
                if (abort)
                {
                    RxTypeUtil.SafeCancelOrAbort(op.Operation);
                } else {
                    RxTypeUtil.SafeCancel(op.Operation);
                }
            }
        }

        protected override void BeginExecute()
        {
            BeginUpdatePhotoStatusOrPopulate();
        }

        protected void BeginUpdatePhotoStatusOrPopulate()
        {
            QueueWriteVoid(UpdatePhotoStatusOrPopulate, "UpdatePhotoStatusOrPopulate", Priority);
        }

        /// <summary>
        /// Runs as a queued write. It fetches and classifies batches until one needs populating or
        /// no Preparing photos are left, then either finishes with a result or starts the populate
        /// calls.
        /// </summary>
        protected virtual void UpdatePhotoStatusOrPopulate()
        {
            if (IsCanceling)
            {
                Canceled();
                return;
            }

            if (_folder.ScanType == FolderScanType.Excluded)
            {
                Failed(new ModelException(Resources.ModelTexts.Model_Folder_Excluded));
                return;
            }

            int numUpdated = 0;
            var photoMapper = Host.Photo;
            var pixnailMapper = Host.Pixnail;

            PhotoSyncLogicResult result = null;

            using (var t = BeginTransaction())
            {
                IList<IPhotoRef> photos;
                do
                {
                    photos = null;
                    lock (_populatingOps)
                    {
                        // A non-empty retry list comes from merged pixnails. Each photo is re-read
                        // by id so its current view is used, and photos that vanished or left
                        // Preparing are dropped.
                        if (_retryPopulate.Count > 0)
                        {
                            _populateRetryCount++;
                            photos = new List<IPhotoRef>(_retryPopulate.Count);
                            foreach (var i in _retryPopulate)
                            {
                                var p = photoMapper.GetPhotoViewById(i.Id);

                                if (p != null && p.UploadStatus == PhotoUploadStatus.Preparing)
                                {
                                    photos.Add(p);
                                }
                            }
                            _retryPopulate.Clear();
                        }
                    }

                    // If any retried photo still needs populating, stop here and start those calls
                    // before fetching more.
                    if (!RxTypeUtil.IsNullOrEmpty(photos) && populateOrUpdateStatus(photos, ref numUpdated)) {
                        break; // 情報が変わったら終わる（再度始めからやりなおす）
                    }
                    // Reached only when no retry round started population, so the
                    // consecutive-retry count starts over.
                    _populateRetryCount = 0;

                    // Example: with _maxPhotos 250, _numExecuted 200 and _batchSize 100, min(50,
                    // 100) gives 50. With _maxPhotos at 0 or less there is no cap and the full
                    // batch size is used.
                    int retrieveMax = _batchSize;
                    if (_maxPhotos > 0)
                    {
                        retrieveMax = Math.Min(_maxPhotos - _numExecuted, _batchSize);
                    }

                    // Once the cap is reached, this is treated as an empty fetch so the run ends
                    // with a result.
                    if (retrieveMax <= 0)
                    {
                        photos = EmptyArrays<IPhotoRef>.Instance;
                    } else {
                        // _cursor is passed by ref so each call continues after the previous
                        // batch.
                        photos = photoMapper.GetPhotoRefsByFolderIdStatus(_folder.Id, PhotoUploadStatus.Preparing, retrieveMax, ref _cursor);
                    }
                    // No photos are left, so the result is built from the folder's upload
                    // statistics inside the same transaction and the loop ends.
                    if (photos.Count == 0)
                    {
                        result = new PhotoSyncLogicResult(photoMapper.GetUploadStatisticsByRefId(PhotoType.Source, _folder.Id), _populatedPhotoCount);
                        break;
                    }
                    // Counted before classification, so photos moved straight to WaitUpload also
                    // use up the cap. The loop repeats while a whole batch is handled without any
                    // population.
                    _numExecuted += photos.Count;
                } while (!populateOrUpdateStatus(photos, ref numUpdated));

                t.Commit();
            }
            if (result != null)
            {
                Succeeded(result);
            } else {
                // もしかしたらTransaction内で処理が終わっていたものもある
                lock (_populatingOps)
                {
                    // Starting and attaching both happen under the lock, so a completion handler
                    // that takes the lock waits until every pending entry has its operation and
                    // handler.
                    PopulateOp[] opList = _populatingOps.Values.ToArray();
                    foreach (var i in opList)
                    {
                        i.Operation = ((IHost)Host).PopulatePixnail(i.PixnailId, Priority);
                    }
                    foreach (var i in opList)
                    {
                        unsafeAttachPopulated(i);
                    }
                }
                // Photos moved straight to WaitUpload in this pass shift the folder counters from
                // Preparing to WaitUpload.
                if (numUpdated != 0)
                {
                    _folder.IncrementPreparing(-numUpdated);
                    _folder.IncrementWaitUpload(numUpdated);
                    SyncUtil.SyncDebug("PopulatePhotos-UpdateStatus", _folder, "{0} updated.", numUpdated);
                }
            }
        }

        /// <summary>
        /// Returns true when at least one photo's pixnail is below LocalOnly. Those photos go into
        /// _populatingOps, joining an existing entry for the same pixnail. The rest are set to
        /// WaitUpload and counted in numChanged.
        /// </summary>
        private bool populateOrUpdateStatus(IList<IPhotoRef> photos, ref int numChanged)
        {
            var photoMapper = Host.Photo;
            var pixnailMapper = Host.Pixnail;
            bool isPopulating = false;
            foreach (var i in photos)
            {
                var pixnail = pixnailMapper.GetPixnailViewById(i.PixnailId);
                if (pixnail.UploadStatus >= PixnailUploadStatus.LocalOnly)
                {
                    numChanged++;
                    _populatedPhotoCount++;
                    photoMapper.UpdatePhotoUploadStatus(i.Id, PhotoUploadStatus.WaitUpload);
                } else {
                    isPopulating = true;
                    lock (_populatingOps) {
                        PopulateOp populate;
                        if (_populatingOps.TryGetValue(pixnail.Id, out populate))
                        {
                            populate.Photos.Add(i);
                        } else {
                            _populatingOps[pixnail.Id] = new PopulateOp(i);
                        }
                    }
                }
            }
            return isPopulating;
        }

        /// <summary>
        /// Called while holding the _populatingOps lock and after Operation is set. The handler it
        /// attaches drives the next step once the last pending operation finishes.
        /// </summary>
        private void unsafeAttachPopulated(PopulateOp populate)
        {
            var op = populate.Operation;
            op.Completed += () =>
                {
                    lock(_populatingOps)
                    {
                        _populatingOps.Remove(populate.PixnailId);
                        // Operations ending in any other status leave their photos in neither
                        // list.
                        switch (op.Status)
                        {
                            case AsyncOperationStatus.Succeeded:
                                _populated.AddRange(populate.Photos);
                            break;
                            case AsyncOperationStatus.Failed:
                            var deleted = op.Error as ModelDeletedException;
                            // Only a merged pixnail is retried, and only while the consecutive
                            // retry count is at most MaxPopulateRetry. Other failures are logged,
                            // and their photos are not updated in this run.
                            if (deleted != null && deleted.IsMerged && _populateRetryCount <= MaxPopulateRetry) {
                                // 再度photoRefを取得して、populateし直す。
                                Log.Debug("Pixnail is merged. pixnailId={0}", populate.PixnailId);
                                _retryPopulate.AddRange(populate.Photos);
                            } else {
                                LogUtil.Info(Log, op.Error, "Pixnail populate failed. pixnailId={0}",
                                             populate.PixnailId);
                            }
                            break;
                        }
                        // Only the handler that empties the dictionary goes on to queue the next
                        // step.
                        if (_populatingOps.Count > 0)
                        {
                            return;
                        }
                    };

                    // Populated photos go through SetPopulated, which queues the next round
                    // itself. Otherwise the next round starts directly and picks up any retries.
                    if (_populated.Count > 0)
                    {
                        BeginSetPopulated();
                    } else {
                        BeginUpdatePhotoStatusOrPopulate();
                    }
                };
        }

        protected void BeginSetPopulated()
        {
            QueueWriteVoid(SetPopulated, "SetPopulated", Priority);
        }

        /// <summary>
        /// Runs as a queued write after a round of populate calls has finished.
        /// </summary>
        protected virtual void SetPopulated()
        {
            if (IsCanceling)
            {
                Canceled();
                return;
            }

            if (_folder.ScanType == FolderScanType.Excluded)
            {
                Failed(new ModelException(Resources.ModelTexts.Model_Folder_Excluded));
                return;
            }
            
            // populateが終わったメタデータのステータスを更新
            int numUpdated = 0;
            var photoMapper = Host.Photo;
            var pixnailMapper = Host.Pixnail;
            using (var t = BeginTransaction())
            {
                lock (_populatingOps)
                {
                    foreach (var i in _populated)
                    {
                        var photo = photoMapper.GetPhotoViewById(i.Id);
                        // Each photo is re-read and re-checked, because it may have changed or
                        // been deleted after its populate finished. Photos that no longer qualify
                        // are only dropped from the list.
                        if (photo != null && photo.UploadStatus == PhotoUploadStatus.Preparing
                           && pixnailMapper.GetPixnailViewById(photo.PixnailId).UploadStatus >= PixnailUploadStatus.LocalOnly)
                        {
                            numUpdated++;
                            _populatedPhotoCount++;
                            photoMapper.UpdatePhotoUploadStatus(photo.Id, PhotoUploadStatus.WaitUpload);
                        }
                    }
                    _populated.Clear();
                }
                t.Commit();
            }

            if (numUpdated != 0)
            {
                _folder.IncrementPreparing(-numUpdated);
                _folder.IncrementWaitUpload(numUpdated);
                SyncUtil.SyncDebug("PopulatePhotos-Populated", _folder, "{0} updated.", numUpdated);
            }

            // Continues with the next batch; _cursor keeps its position from the earlier fetches.
            BeginUpdatePhotoStatusOrPopulate();
        }
    }
}
