/*
 * Rescans a source folder for a given set of changed and deleted files, instead of walking the
 * whole folder. Files named as updated are fetched from the site folder. Those found become
 * entries that pass through the base class's model-photo lookup and site-photo populate steps, and
 * those not found join the deleted set. ImportPhotos then applies everything in one transaction:
 * entries mark their names as still present, and remaining deleted names are removed from the
 * database. Each entry is then added, changed, deleted or stamped with a scan date according to
 * its status.
 */
using System;
using System.Collections.Generic;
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
    public class SourceFolderScanChangedPhotosLogic : SourceFolderScanPhotosLogicBase<IPhotoScanLogicResult>
    {
        /// <summary>
        /// Added and deleted counts reported in the final result.
        /// </summary>
        private int _addedCount;

        private int _deletedCount;

        /// <summary>
        /// Both maps are keyed by QueryName with ordinal comparison, so names differing only in
        /// case stay separate.
        /// </summary>
        private readonly IDictionary<string, ISourceFolderFileRef> _deleted = new Dictionary<string, ISourceFolderFileRef>(StringComparer.Ordinal);

        private readonly IDictionary<string, ISourceFolderFileRef> _updated = new Dictionary<string, ISourceFolderFileRef>(StringComparer.Ordinal);

        public SourceFolderScanChangedPhotosLogic(ISyncLogicHost host, CSourceFolder modelFolder, ISiteFolder siteFolder, ICollection<ISourceFolderFileRef> updated, ICollection<ISourceFolderFileRef> deleted, TaskPriority priority)
            : base(host, modelFolder, siteFolder, priority)
        {
            addAll(_updated, updated);
            addAll(_deleted, deleted);
        }

        /// <summary>
        /// A null source is ignored, and a repeated QueryName keeps the last file ref.
        /// </summary>
        private static void addAll(IDictionary<string,ISourceFolderFileRef> dst, ICollection<ISourceFolderFileRef> src)
        {
            if (src == null) return;
            foreach (var i in src)
            {
                dst[i.QueryName] = i;
            }
        }

        protected override void BeginExecuteCore()
        {
            if (RxTypeUtil.IsNullOrEmpty(_updated))
            {
                // updatedがなければ、削除されたファイルを取ったりせずに、そのまま終わる。
                BeginImportPhotos();
                return;
            }

            var op = _siteFolder.GetPhotoFiles(_updated.Values, Priority);
            SetCurrentOperation(op);
            op.Completed += () =>
                {
                    if (op.Status == AsyncOperationStatus.Succeeded)
                    {
                        // Each returned file is removed from _updated, so afterwards _updated
                        // holds only the names the site folder did not return.
                        foreach (var i in op.Result)
                        {
                            _updated.Remove(i.QueryName);
                            _entries.Add(new PhotoEntry(i));
                        }

                        // updatedにあるが、写真を取得できなかったものはdeletedと扱う。
                        // (GetPhotoFilesとGetModelPhotoの間に削除された場合を想定)
                        addAll(_deleted, _updated.Values);

                        // When nothing was found, the model lookup and populate steps are skipped
                        // and only deletions are applied.
                        if (_entries.Count == 0)
                        {
                            BeginImportPhotos();
                        } else {
                            BeginGetModelPhotos();
                        }
                    }
                };
        }

        /// <summary>
        /// The chain runs model-photo lookup, then site-photo populate, then import.
        /// </summary>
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

        /// <summary>
        /// Runs as a queued write, and all database changes happen in one transaction committed
        /// before Succeeded.
        /// </summary>
        protected virtual void ImportPhotos()
        {
            if (IsCanceling)
            {
                Canceled();
                return;
            }

            UpdateNow();
            IPhotoUploadStatistics stat;
            using (var t = BeginTransaction())
            {
                var photoMapper = Host.Photo;
                var syncDataMapper = Host.SyncData;
                foreach (var i in _entries)
                {
                    // The populate result decides the entry's status. Null properties mean the
                    // file is gone, and a failure goes to HandlePopulateError. Any other status,
                    // such as canceled, leaves the photo Unchanged.
                    var populateOp = i.PopulateOp;
                    if (populateOp != null)
                    {
                        switch (populateOp.Status) {
                            case AsyncOperationStatus.Succeeded:
                                i.Props = populateOp.Result;
                                if (i.Props == null)
                                {
                                    i.Status = PhotoStatus.Deleted;
                                }
                                break;
                            case AsyncOperationStatus.Failed:
                                HandlePopulateError(photoMapper, i, populateOp);
                                break;
                            default:
                                i.Status = PhotoStatus.Unchanged;
                                break;
                        }
                    }
                    // Any name that reached an entry is taken out of the deleted set, so a file
                    // listed as both updated and deleted is not deleted by name here; the entry's
                    // own status decides.
                    _deleted.Remove(i.Site.QueryName);
                }
                // Remaining names are looked up by file name in this folder. A name with no stored
                // photo is skipped and not counted.
                foreach (var i in _deleted.Values)
                {
                    var photo = photoMapper.GetPhotoRefByFileName(_folderId, i.QueryName);
                    if (photo != null)
                    {
                        SyncUtil.DeleteSourcePhotoInTx(photoMapper, syncDataMapper, photo);
                        _deletedCount++;
                    }
                }

                foreach (var i in _entries)
                {
                    switch (i.Status)
                    {
                        case PhotoStatus.Added:
                            HandleAdded(i);
                            // Counted as added only when HandleAdded left a model photo on the
                            // entry.
                            if (i.Model != null)
                                _addedCount++;
                            break;
                        case PhotoStatus.Changed:
                            HandleChanged(i);
                            break;
                        case PhotoStatus.Deleted:
                            // An entry marked Deleted is removed through its model photo's id, but
                            // only if it has one and that photo still exists.
                            if (i.Model != null)
                            {
                                var photo = photoMapper.GetPhotoRefById(i.Model.SysId);
                                if (photo != null)
                                {
                                    SyncUtil.DeleteSourcePhotoInTx(photoMapper, syncDataMapper, photo);
                                    _deletedCount++;
                                }
                            }
                            break;
                        default:
                            // Unchanged entries with a model photo get their last scan date set to
                            // _now.
                            if (i.Model != null)
                            {
                                photoMapper.UpdatePhotoLastScanDate(i.Model.SysId, _now);
                            }
                            break;
                    }
                }
                // Statistics are read inside the transaction, so they include the changes above.
                stat = photoMapper.GetUploadStatisticsByRefId(PhotoType.Source, _folderId);

                t.Commit();
            }
            SyncUtil.SyncDebug("ScanChanged-End", _modelFolder, "{0} added, {1} deleted.", _addedCount, _deletedCount);
            Succeeded(new PhotoSyncLogicResult(stat, _addedCount, _deletedCount));
        }
    }
}
