/*
 * Scans one source folder in batches and brings the stored photo records in line with the files
 * the site folder reports. After the site scan yields an iterator, each batch is read into the
 * shared entry list and then matched, classified and populated by the base class. ImportPhotos
 * then writes the batch in one transaction, releases the entries and asks for the next batch. An
 * empty batch ends the loop: records not touched during the scan are deleted, the folder's scan
 * date is stored, and the result carries the running added and deleted counts.
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Site;
using Scene.Model.Values;
using Scene.Resources;

namespace Scene.Model.Core.Logic.Sync.Photo
{
    /// <summary>フォルダ内の全画像を検査する処理をカプセル化するロジックです。</summary>
    public class SourceFolderScanPhotosLogic : SourceFolderScanPhotosLogicBase<IPhotoScanLogicResult>
    {
        /// <summary>
        /// Number of files requested from the iterator per batch; a zero or negative constructor
        /// value becomes 100.
        /// </summary>
        private readonly int _batchSize;
        private IPhotoFileIterator _photoIterator;
        /// <summary>
        /// Net change to the folder's preparing count within the current batch: +1 per recorded
        /// addition and -1 per deleted record. It is applied and reset to zero after each commit.
        /// </summary>
        private int _preparingChanges = 0;
        /// <summary>
        /// Running totals over the whole scan rather than per batch, so the per-batch debug log and
        /// the final result both report cumulative numbers.
        /// </summary>
        private int _addedCount = 0, _deletedCount = 0;


        /// <summary>新しい SourceFolderScanPhotosLogic クラスの
        /// インスタンスを初期化します。</summary>
        public SourceFolderScanPhotosLogic(ISyncLogicHost host,
            CSourceFolder sourceFolder, ISiteFolder siteFolder, int batchSize, TaskPriority priority)
            : base(host, sourceFolder, siteFolder, priority)
        {
            _batchSize = (batchSize <= 0) ? 100 : batchSize;
        }


        protected override void BeginExecuteCore()
        {
            BeginGetPhotoIterator();
        }

        protected override void OnCompleted()
        {
            // The iterator is disposed before the base completion, which also releases any entries
            // still held from an unfinished batch.
            _photoIterator = RxTypeUtil.SafeDispose(_photoIterator);
            base.OnCompleted();
        }


        protected void BeginGetPhotoIterator()
        {
            var op = _siteFolder.BeginScan(Priority);
            SetCurrentOperation(op);
            // If the scan does not succeed, this handler does nothing and the batch chain never
            // starts.
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    _photoIterator = op.Result;
                    BeginGetSitePhotos();
                }
            };
        }


        protected void BeginGetSitePhotos()
        {
            // Checked at every batch boundary, so a cancel requested during a write is honored
            // before the next read from the site.
            if (IsCanceling)
            {
                Canceled();
                return;
            }
            var op = _photoIterator.Next(_batchSize, Priority);
            SetCurrentOperation(op);
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    var siteImages = op.Result;
                    var batch = _entries;
                    // An empty batch is the iterator's end signal, so the finishing step runs
                    // instead of another classification round.
                    if (siteImages.Count == 0)
                    {
                        BeginDeleteUnscannedAndEnd();
                        return;
                    }
                    // _entries was emptied by ReleaseEntries after the previous batch, so it holds
                    // only this batch.
                    foreach (var siteImage in siteImages) batch.Add(new PhotoEntry(siteImage));
                    BeginGetModelPhotos();
                }
            };
        }

        protected override void OnGetModelPhotosCompleted()
        {
            BeginPopulateSitePhotos();
        }

        protected override void OnPopulateSitePhotosCompleted()
        {
            BeginImportPhotos();
        }


        protected void BeginImportPhotos()
        {
            QueueWriteVoid(ImportPhotos, "ImportPhotos", Priority);
        }

        protected virtual void ImportPhotos()
        {
            if (IsCanceling)
            {
                Canceled();
                return;
            }
            // The folder may have been excluded while the scan was running; the whole scan then
            // fails without writing this batch.
            if (_modelFolder.ScanType == FolderScanType.Excluded)
            {
                Failed(new ModelException(ModelTexts.Model_Folder_Excluded));
                return;
            }
            // Records written in this batch carry the refreshed time, which is never earlier than
            // _scanStart.
            UpdateNow();
            using (var tx = BeginTransaction())
            {
                var photoDb = Host.Photo;
                var syncDb = Host.SyncData;
                foreach (var entry in _entries)
                {
                    var op = entry.PopulateOp;
                    if (op != null)
                    {
                        // Only entries whose full properties were requested have an operation, and
                        // its outcome is turned into Props or a final status here. A succeeded
                        // fetch returning null means the file is gone. A canceled or otherwise
                        // unfinished fetch leaves the record as it is.
                        switch (op.Status)
                        {
                            case AsyncOperationStatus.Succeeded:
                                entry.Props = op.Result;
                                if (entry.Props == null)
                                {
                                    entry.Status = PhotoStatus.Deleted;
                                }
                                break;
                            case AsyncOperationStatus.Failed:
                                HandlePopulateError(photoDb, entry, op);
                                break;
                            default:
                                entry.Status = PhotoStatus.Unchanged;
                                break;
                        }
                    }
                    switch (entry.Status)
                    {
                        case PhotoStatus.Added:
                            HandleAdded(entry);
                            // A file skipped for its name gets no record and is not counted.
                            if (entry.Model != null)
                            {
                                _preparingChanges++;
                                _addedCount++;
                            }
                            break;
                        case PhotoStatus.Changed:
                            HandleChanged(entry);
                            break;
                        case PhotoStatus.Deleted:
                            // A deleted file with no record, such as a new file whose properties
                            // could not be read, needs no write.
                            if (entry.Model != null)
                            {
                                var photoRef = photoDb.GetPhotoRefById(entry.Model.SysId);
                                if (photoRef != null)
                                {
                                    SyncUtil.DeleteSourcePhotoInTx(photoDb, syncDb, photoRef);
                                    _preparingChanges--;
                                    _deletedCount++;
                                }
                            }
                            break;
                        default:
                            // Unchanged or unresolved entries with a record only get their scan
                            // date touched. This is what keeps them out of the records queried
                            // with the scan start at the end.
                            if (entry.Model != null)
                            {
                                photoDb.UpdatePhotoLastScanDate(entry.Model.SysId, _now);
                            }
                            break;
                    }
                }
                tx.Commit();
            }
            ReleaseEntries();
            // Example: a batch with three recorded additions and one deletion gives +2 here, and
            // the reset makes the next batch start from zero.
            if (_preparingChanges != 0)
            {
                _modelFolder.IncrementPreparing(_preparingChanges);
                _preparingChanges = 0;
                SyncUtil.SyncDebug("ScanPhotos-Import", _modelFolder,
                    "{0} added, {1} deleted.", _addedCount, _deletedCount);
            }
            // Loops back for the next batch; the chain ends only through the empty-batch branch,
            // cancellation or failure.
            BeginGetSitePhotos();
        }


        protected void BeginDeleteUnscannedAndEnd()
        {
            QueueWriteVoid(DeleteUnscannedAndEnd, "DeleteUnscannedAndEnd", Priority);
        }

        protected virtual void DeleteUnscannedAndEnd()
        {
            // The scan start captured in BeginExecute, converted back to a DateTime, is both the
            // cutoff for the records removed here and the folder's new last scan date.
            var scanStart = RxTypeUtil.FromJavaTime(_scanStart);
            IPhotoUploadStatistics stat;
            using (var tx = BeginTransaction())
            {
                var photoDb = Host.Photo;
                var syncDb = Host.SyncData;
                var folderDb = Host.SourceFolder;
                scanStart = RxTypeUtil.FromJavaTime(_scanStart);
                // Records of this folder not touched since the scan began belong to files the site
                // no longer listed.
                foreach (var photoRef in photoDb.GetUnscannedPhotosByFolderId(_folderId, scanStart))
                {
                    SyncUtil.DeleteSourcePhotoInTx(photoDb, syncDb, photoRef);
                    _deletedCount++;
                }
                folderDb.UpdateSourceFolderLastScanDate(_modelFolder.Id, scanStart);
                // Read inside the transaction after the deletions, so the statistics already
                // reflect them.
                stat = photoDb.GetUploadStatisticsByRefId(PhotoType.Source, _folderId);
                tx.Commit();
            }
            // Logged at info level only when the scan changed something; otherwise only at debug
            // level.
            if ((_addedCount != 0) || (_deletedCount != 0))
            {
                SyncUtil.SyncInfo("ScanPhotos-End", _modelFolder,
                    "{0} added, {1} deleted.", _addedCount, _deletedCount);
            }
            else
            {
                SyncUtil.SyncDebug("ScanPhotos-End", _modelFolder,
                    "{0} added, {1} deleted.", _addedCount, _deletedCount);
            }
            _modelFolder.SetLastScanDate(scanStart);
            Succeeded(new PhotoSyncLogicResult(stat, _addedCount, _deletedCount));
        }
    }
}
