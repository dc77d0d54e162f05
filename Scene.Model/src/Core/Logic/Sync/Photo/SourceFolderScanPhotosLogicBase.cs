/*
 * Supplies the per-batch steps shared by folder photo scans: matching site files to stored
 * records, deciding which are new, changed or unchanged, fetching full properties where needed,
 * and writing added or changed records. A derived class fills _entries with one PhotoEntry per
 * site file and calls BeginGetModelPhotos. The queued read, the dispatched classification and the
 * completion of the last property fetch then hand control back through the abstract completion
 * hooks. The write helpers run inside the derived class's transaction. Pending fetches are kept in
 * a locked set, so cancellation can stop them and the last completion can continue the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Image;
using Scene.Model.Site;
using Scene.Model.Validations;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Photo
{
    public abstract class SourceFolderScanPhotosLogicBase<T> : ModelLogicBase<T, ISyncLogicHost>
    {
        /// <summary>
        /// Outcome of classifying one file; Unknown is only the default before classification runs.
        /// </summary>
        protected enum PhotoStatus
        {
            Unknown,
            Unchanged,
            Changed,
            Added,
            Deleted
        }

        /// <summary>
        /// State of one site file during a batch: the stored record it matches, the properties
        /// known so far and any pending full-property fetch. Disposing it disposes the site file,
        /// so an entry must not be used after ReleaseEntries.
        /// </summary>
        protected class PhotoEntry : IDisposable
        {
            public PhotoStatus Status;
            public SitePhoto Model;
            public IPhotoFile Site;
            public IPhotoFileBaseProperties Props;
            public IRxAsyncOperation<IPhotoFileFullProperties> PopulateOp;

            public PhotoEntry()
            {
            }

            public PhotoEntry(IPhotoFile site)
            {
                Site = site;
            }

            public void Dispose()
            {
                var siteImage = Site;
                RxTypeUtil.SafeDispose(siteImage);
            }
        }

        protected readonly CSourceFolder _modelFolder;
        protected readonly ISiteFolder _siteFolder;
        protected readonly int _folderId;

        /// <summary>
        /// Holds the current batch only; it is emptied after each batch and on completion.
        /// </summary>
        protected readonly IList<PhotoEntry> _entries = new List<PhotoEntry>();
        /// <summary>
        /// Fixed when the scan starts and kept as the cutoff for the final removal of records not
        /// seen.
        /// </summary>
        protected long _scanStart;
        /// <summary>
        /// Time written to records; UpdateNow moves it forward but never backward.
        /// </summary>
        protected DateTime _now;

        /// <summary>
        /// Entries whose full-property fetch is still running. It is locked because fetch
        /// completion handlers change it and cancellation reads it.
        /// </summary>
        private readonly HashSet<PhotoEntry> _populating = new HashSet<PhotoEntry>();


        public SourceFolderScanPhotosLogicBase(ISyncLogicHost host,
            CSourceFolder modelFolder, ISiteFolder siteFolder, TaskPriority priority)
            : base(host, priority)
        {
            _modelFolder = modelFolder;
            _siteFolder = siteFolder;
            _folderId = _modelFolder.Id;
        }


        protected override void BeginExecute()
        {
            _now = DateTime.UtcNow;
            _scanStart = _now.ToJavaTime();
            BeginExecuteCore();
        }

        protected abstract void BeginExecuteCore();


        protected override void CancelCore()
        {
            base.CancelCore();
            // Stops pending property fetches in addition to whatever the base cancellation does.
            cancelPopulating();
        }

        private void cancelPopulating()
        {
            // The operations are copied under the lock and canceled after it is released.
            // Cancellation may raise Completed handlers that take the same lock, so it does not
            // run while the lock is held.
            IList<ICancelable> ops;
            lock (_populating)
            {
                if (_populating.Count == 0) return;
                ops = new List<ICancelable>();
                foreach (var entry in _populating)
                {
                    var op = entry.PopulateOp;
                    if (op != null) ops.Add(op);
                }
            }
            foreach (var op in ops) op.SafeCancel();
        }


        protected override void OnCompleted()
        {
            ReleaseEntries();
            base.OnCompleted();
        }

        protected void ReleaseEntries()
        {
            lock (_entries)
            {
                foreach (var entry in _entries) entry.Dispose();
                _entries.Clear();
            }
        }

        protected void UpdateNow()
        {
            // If the clock reads earlier than the stored time, the stored time is kept, so _now
            // never falls back before _scanStart.
            var now = DateTime.UtcNow;
            if (now > _now) _now = now;
        }


        protected void BeginGetModelPhotos()
        {
            QueueReadVoid(GetModelPhotos, "GetModelPhotos", Priority);
        }

        protected virtual void GetModelPhotos()
        {
            UpdateNow();
            var photoDb = Host.Photo;
            foreach (var entry in _entries)
            {
                if (IsCanceling)
                {
                    Canceled();
                    return;
                }
                // Records are found by the site file's query name within this folder. No match
                // leaves Model null, which marks the file as new.
                entry.Model = photoDb.GetSitePhotoByFileName(_folderId, entry.Site.QueryName);
            }
            OnGetModelPhotosCompleted();
        }

        protected abstract void OnGetModelPhotosCompleted();


        protected void BeginPopulateSitePhotos()
        {
            DispatchVoid(PopulateSitePhotos, "PopulateSitePhotos", Priority);
        }

        protected virtual void PopulateSitePhotos()
        {
            var anyPop = false;
            foreach (var entry in _entries)
            {
                if (IsCanceling)
                {
                    Canceled();
                    return;
                }
                // Example: a stored photo whose file is not modified is Unchanged and needs
                // nothing more. A modified one becomes Changed with Props still null, so it always
                // gets a full-property fetch. A new file takes its base properties and is fetched
                // only when those are missing.
                if (entry.Model != null)
                {
                    entry.Status = entry.Site.IsModified(entry.Model) ? PhotoStatus.Changed : PhotoStatus.Unchanged;
                    if (entry.Status == PhotoStatus.Unchanged) continue;
                }
                else
                {
                    entry.Status = PhotoStatus.Added;
                    entry.Props = entry.Site.BaseProperties;
                }
                if (entry.Props == null)
                {
                    entry.PopulateOp = entry.Site.GetFullProperties(Priority);
                    lock (_populating)
                    {
                        _populating.Add(entry);
                    }
                    anyPop = true;
                }
            }
            // Handlers are attached only after every fetch is in the set; attaching them inside
            // the loop could let an early completion find the set empty and continue before later
            // fetches were registered. The set is copied because the handlers remove entries from
            // it.
            if (anyPop)
            {
                PhotoEntry[] populating;
                lock (_populating)
                {
                    populating = _populating.ToArray();
                }
                foreach (var entry in populating) attachPopulateCompleted(entry);
            }
            else
            {
                // With no fetch pending, the batch continues at once.
                OnPopulateSitePhotosCompleted();
            }
        }

        private void attachPopulateCompleted(PhotoEntry e)
        {
            e.PopulateOp.Completed += () =>
            {
                // Completions arriving after the logic has finished, such as after a failure or
                // cancel, are ignored.
                if (Status.IsCompleted()) return;
                var finished = false;
                lock (_populating)
                {
                    _populating.Remove(e);
                    finished = _populating.Count == 0;
                }
                var op = e.PopulateOp;
                // An unavailable site makes the remaining fetches pointless, so all of them are
                // canceled and the whole scan fails. Other failures stay on the operation and are
                // resolved per entry in HandlePopulateError.
                if (op.Status == AsyncOperationStatus.Failed && op.Error is SiteUnavailableException)
                {
                    cancelPopulating();
                    Failed(op.Error);
                }
                else if (finished)
                {
                    // Only the completion that empties the set continues the chain, so the hook
                    // runs once per batch.
                    OnPopulateSitePhotosCompleted();
                }
            };
        }

        protected abstract void OnPopulateSitePhotosCompleted();



        /// <summary>
        /// Decides a status for an entry whose fetch failed. Unchanged keeps an existing record and
        /// only touches its scan date, while a new file with no record gets no write and is met
        /// again as new in a later scan. Deleted removes an existing record.
        /// </summary>
        protected void HandlePopulateError(IPhotoMapper photoDb, PhotoEntry entry, IRxAsyncOperation<IPhotoFileFullProperties> op)
        {
            var imgException = op.Error as ImageException;
            if (imgException != null)
            {
                // An unsupported image whose record already has a valid server ID is kept rather
                // than deleted.
                if ((imgException is UnsupportedImageException) && (entry.Model != null))
                {
                    var photoRef = photoDb.GetPhotoRefById(entry.Model.SysId);
                    if ((photoRef != null) && ModelConstants.IsValidServerId(photoRef.ServerId))
                    {
                        entry.Status = PhotoStatus.Unchanged;
                        return;
                    }
                }
                // A non-retriable image error marks the file as gone; for a new file this only
                // skips it.
                if (!imgException.IsRetriable)
                {
                    if (entry.Model == null)
                    {
                        Log.Debug("Photo is unavailable. folder=[{0}], name={1}, cause={2}",
                            _modelFolder.DebugName, entry.Site.FileName, UserException.GetRawError(op.Error).Message);
                    }
                    else
                    {
                        Log.Info("Photo is unavailable and delete. folder=[{0}], name={1}, cause={2}",
                            _modelFolder.DebugName, entry.Site.FileName, UserException.GetRawError(op.Error).Message);
                    }
                    entry.Status = PhotoStatus.Deleted;
                    return;
                }
            }
            if (entry.Model == null)
            {
                Log.Debug("Failed to get photo properties. folder=[{0}], name={1}, cause={2}",
                    _modelFolder.DebugName, entry.Site.FileName, UserException.GetRawError(op.Error).Message);
            }
            else
            {
                Log.Info(op.Error, "Failed to get photo properties. folder=[{0}], name={1}",
                    _modelFolder.DebugName, entry.Site.FileName);
            }
            entry.Status = PhotoStatus.Unchanged;
        }


        /// <summary>
        /// Runs inside the write transaction. A pixnail with the same digest is reused when full
        /// properties are known; with only base properties no lookup is made and a new pixnail is
        /// created.
        /// </summary>
        protected void HandleAdded(PhotoEntry e)
        {
            var photoDb = Host.Photo;
            var pixnailDb = Host.Pixnail;
            var props = e.Props;
            var fullProps = props as IPhotoFileFullProperties;
            var siteImage = e.Site;

            try
            {
                // A file name rejected by validation leaves Model null, which ImportPhotos treats
                // as a skipped file.
                PhotoValidation.Model.SourceFileName.Check(siteImage.FileName);
            }
            catch (UserException)
            {
                Log.Warn("Add skiped, Invalid filename={0}, folder={1}", siteImage.FileName, siteImage.Folder.FullPath);
                return;
            }

            DbPixnail modelPixnail = null;
            if (fullProps != null)
            {
                modelPixnail = pixnailDb.GetPixnailsByDigest(fullProps.Digest).FirstOrDefault();
            }

            if (modelPixnail == null)
            {
                modelPixnail = SyncUtil.CreatePixnail(pixnailDb, CurrentAccount, _modelFolder, siteImage, props, _now);
            }

            var dbPhoto = SyncUtil.CreatePhoto(photoDb, modelPixnail, props, siteImage, CurrentAccount, _modelFolder, _now);
            e.Model = new SitePhoto(dbPhoto);
        }


        protected void HandleChanged(PhotoEntry e)
        {
            var photoDb = Host.Photo;
            var pixnailDb = Host.Pixnail;
            // The cast holds because a Changed entry reaches here only with Props from a succeeded
            // full-property fetch; any other fetch outcome changes its status first.
            var siteProps = (IPhotoFileFullProperties)e.Props;
            var photoRef = e.Model;


            var dbPixnail = pixnailDb.GetPixnailById(photoRef.PixnailId);
            // With an equal digest the stored image is still current, so only the scan date is
            // touched.
            if (string.Equals(dbPixnail.Digest, siteProps.Digest))
            {
                photoDb.UpdatePhotoLastScanDate(photoRef.SysId, _now);
                return;
            }


            var photo = photoDb.GetPhotoById(photoRef.SysId);

            // A record that cannot be updated is replaced: it is deleted, then created again from
            // the file by HandleAdded, which sets e.Model to the new record.
            if (!photo.CanUpdate)
            {
                SyncUtil.DeleteSourcePhotoInTx(photoDb, Host.SyncData, photo);
                HandleAdded(e);
                return;
            }

            
            // A pixnail without a digest is filled in place. Otherwise a pixnail for the new
            // digest is used: an existing one is reused and refreshed only when it is updatable
            // and has less than partial information, or a new one is created.
            if (dbPixnail.Digest == null)
            {
                SyncUtil.UpdatePixnail(pixnailDb, dbPixnail, CurrentAccount, _modelFolder, e.Site, siteProps);
            }
            else
            {
                dbPixnail = pixnailDb.GetPixnailsByDigest(siteProps.Digest).FirstOrDefault();
                if (dbPixnail == null)
                {
                    dbPixnail = SyncUtil.CreatePixnail(pixnailDb, CurrentAccount, _modelFolder, e.Site, siteProps, _now);
                }
                else if (dbPixnail.CanUpdate && (dbPixnail.InfoLevel < PhotoInfoLevel.Partial))
                {
                    SyncUtil.UpdatePixnail(pixnailDb, dbPixnail, CurrentAccount, _modelFolder, e.Site, siteProps);
                }
            }
            // The photo record is updated from the file with the pixnail chosen above.
            SyncUtil.UpdatePhoto(photoDb, pixnailDb, photo, dbPixnail, siteProps, e.Site, _now);
        }
    }
}
