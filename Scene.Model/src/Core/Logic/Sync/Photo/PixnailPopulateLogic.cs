/*
 * Fills in one pixnail, looked up by id, from the source photos behind it: it gathers the photos
 * whose site and folder are ready, opens one on its site, stores its full properties if the
 * pixnail lacks them, writes the pixnail image to a local output file and marks the pixnail as
 * waiting for upload. Steps chain through callbacks, alternating queued database reads and writes
 * with asynchronous site calls, and end in Succeeded or Failed. When a site call returns nothing
 * or fails, the current photo is dropped and the step retries with the next one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Entities.Impl;
using Scene.Model.Image;
using Scene.Model.Site;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Photo {
    public class PixnailPopulateLogic : ModelLogicBase<IPixnailRef, ISyncLogicHost> {
        private readonly int _pixnailId;
        private IPixnailView _pixnail;
        /// <summary>
        /// Candidates not yet tried, taken from the end. Its lock also guards _current, _sitePhoto
        /// and _lastError, which callbacks change.
        /// </summary>
        private readonly IList<PhotoSite> _photos = new List<PhotoSite>();
        private readonly IModelImageAccessor _image;

        /// <summary>
        /// _current and _sitePhoto are the candidate in use and its opened file. They are kept so
        /// the properties step and the save step read the same file, and resetCurrent clears both
        /// to move on.
        /// </summary>
        private PhotoSite _current;
        private IPhotoFile _sitePhoto;
        /// <summary>
        /// Created once and kept across candidate retries; disposed in OnCompleted.
        /// </summary>
        private IOutputFileRef _output;
        private IPhotoFileFullProperties _props;

        /// <summary>
        /// Error from the latest failed candidate, reported when the list runs out; cleared each
        /// time a new candidate is tried.
        /// </summary>
        private Exception _lastError;

        public PixnailPopulateLogic(ISyncLogicHost host, IModelImageAccessor image, int pixnailId, TaskPriority priority) : base(host, priority) {
            _pixnailId = pixnailId;
            _image = image;
        }

        protected override void BeginExecute() {
            BeginGetSitePhotos();
        }

        /// <summary>
        /// Disposing the opened file makes the next BeginGetPhotoFile pop a fresh candidate.
        /// Monitor locks are reentrant, so this may run while the lock is already held.
        /// </summary>
        private void resetCurrent() {
            lock (_photos) {
                _current = null;
                _sitePhoto = _sitePhoto.SafeDispose();
            }
        }

        /// <summary>
        /// Releases the output file and any opened photo file, whether the run succeeded or failed.
        /// </summary>
        protected override void OnCompleted() {
            _output = _output.SafeDispose();
            resetCurrent();
            base.OnCompleted();
        }

        protected void BeginGetSitePhotos() {
            QueueReadVoid(GetSitePhotos, "GetSitePhotos", Priority);
        }

        /// <summary>
        /// Runs as queued read work. It exits in this order: missing pixnail, already able to wait
        /// for upload, no source photos, no usable candidate. After that, properties are fetched
        /// first if missing; otherwise the image is saved directly.
        /// </summary>
        protected virtual void GetSitePhotos() {
            IPixnailMapper pm = Host.Pixnail;
            IPhotoMapper m = Host.Photo;
            _pixnail = pm.GetPixnailViewById(_pixnailId);
            if (_pixnail == null) {
                Failed(new ModelDeletedException());
                return;
            }

            if (canWaitUpload(_pixnail)) {
                Succeeded(_pixnail);
                return;
            }

            IList<DbPhoto> photos = m.GetSourcePhotosByPixnailId(_pixnailId);
            if (photos.Count == 0) {
                Log.Info("Pixnail with no source photos.id={0}", _pixnail);
                Failed(new ModelDeletedException());
                return;
            }
            // A photo is a candidate only if its source exists and is Ready, its folder is found
            // and the folder has a site; the others are skipped with a log line.
            foreach (DbPhoto p in photos) {
                CImportSource src = Host.GetRuntimeSource(p.ContainerId);
                if (src == null) {
                    Log.Warn("Photo without source? sourceId={0}", p.ContainerId);
                    continue;
                }
                if (src.SiteStatus != SiteStatus.Ready) {
                    Log.Debug("Site is not ready. photoId={0}, site={1}, status={2}", p.SysId, src, src.SiteStatus);
                    continue;
                }
                CSourceFolder folder = src.GetFolderById(p.RefId1);
                if (folder == null) {
                    Log.Warn("Photo without folder? source={0}, folder={1}", src, p.RefId1);
                    continue;
                }
                if (folder.Site == null) {
                    Log.Debug("SiteFolder is not ready. photoId={0}, site={1}, folder={2}", p.SysId, src, folder);
                    continue;
                }

                _photos.Add(new PhotoSite{
                    Photo = p,
                    Folder = folder,
                });
            }

            // Photos exist but none is reachable, so the failure is SiteUnavailable rather than
            // ModelDeleted.
            if (_photos.Count == 0) {
                Log.Debug("Pixnail with no active source photos.id={0}", _pixnail);
                Failed(new SiteUnavailableException());
                return;
            }

            if (!isPropertiesReady(_pixnail)) {
                BeginGetSiteProperties();
                return;
            }

            BeginSavePixnail();
        }

        /// <summary>
        /// Returns the cached file if one is open. Otherwise it opens the next candidate's file,
        /// and on a null result or an error it drops that candidate and chains another attempt into
        /// the same returned operation. The caller sees one operation that ends with the first file
        /// opened, or fails when none is left.
        /// </summary>
        protected IRxAsyncOperation<IPhotoFile> BeginGetPhotoFile() {
            PhotoSite cur;
            ISiteFolder site;
            while (true) {
                lock (_photos) {
                    if (_sitePhoto != null) {
                        return CompletedOperation<IPhotoFile>.Succeeded(_sitePhoto);
                    }
                    if (_current == null) {
                        if (_photos.Count == 0) {
                            Log.Debug("Pixnail with no active source photos.id={0}", _pixnail);
                            // Example: with two candidates, the first one tried fails with an
                            // error and the second returns null. Choosing the second cleared
                            // _lastError, so the result is SiteUnavailableException. Had only the
                            // first existed, its error would be returned.
                            return CompletedOperation<IPhotoFile>.Failed(_lastError ?? new SiteUnavailableException());
                        }
                        int i = _photos.Count - 1;
                        _current = _photos[i];
                        _photos.RemoveAt(i);
                    }
                    cur = _current;
                    site = _current.Folder.Site;
                    // The folder's site can be gone since GetSitePhotos checked it; such a
                    // candidate is dropped and the loop picks another.
                    if (site == null) {
                        resetCurrent();
                        continue;
                    }
                    _lastError = null;
                }

                DelegatingAsyncOperation<IPhotoFile> retOp = new DelegatingAsyncOperation<IPhotoFile>();
                retOp.AttachCompleted<IPhotoFile>(site.GetPhotoFile(new SourceFolderFileRefImpl(cur.Photo), Priority), op => {
                    switch (op.Status) {
                        case AsyncOperationStatus.Succeeded:
                            if (op.Result == null) {
                                Log.Debug("No PhotoFile. folder={0}, photo={1}", cur.Folder, cur.Photo.FileName);
                                resetCurrent();
                                retOp.Attach(BeginGetPhotoFile());
                                break;
                            }
                            lock (_photos) {
                                _sitePhoto = op.Result;
                            }
                            retOp.Succeeded(op.Result);
                            break;
                        case AsyncOperationStatus.Failed:
                            if (op.Error is ImageUnavailableException || op.Error is SiteException) {
                                Log.Info("Failed to get PhotoFile. folder={0}, photo={1}, cause={2}", cur.Folder, cur.Photo.FileName, op.Error.Message);
                            } else {
                                LogUtil.Info(Log, op.Error, "Failed to get PhotoFile. folder={0}, photo={1}", cur.Folder, cur.Photo.FileName);
                            }
                            resetCurrent();
                            lock (_photos) {
                                _lastError = op.Error;
                            }
                            retOp.Attach(BeginGetPhotoFile());
                            break;
                        default:
                            retOp.Canceled();
                            break;
                    }
                });

                return retOp;
            }
        }

        /// <summary>
        /// Registers the operation as current, then reads full properties from the opened file. A
        /// null result or a failure drops the candidate and restarts this method, which stops once
        /// BeginGetPhotoFile has no candidate left to give.
        /// </summary>
        protected void BeginGetSiteProperties() {
            DelegatingAsyncOperation<IPhotoFileFullProperties> retOp = new DelegatingAsyncOperation<IPhotoFileFullProperties>();
            SetCurrentOperation(retOp);
            retOp.AttachSucceeded<IPhotoFile>(BeginGetPhotoFile(), file => retOp.AttachCompleted<IPhotoFileFullProperties>(file.GetFullProperties(Priority), op => {
                switch (op.Status) {
                    case AsyncOperationStatus.Succeeded:
                        _props = op.Result;
                        // retOp is completed before the next step starts, because that step
                        // registers its own current operation.
                        retOp.Succeeded(_props);
                        if (_props == null) {
                            resetCurrent();
                            BeginGetSiteProperties();
                        } else {
                            BeginUpdatePhotoProperties();
                        }
                        break;
                    case AsyncOperationStatus.Failed:
                        if (op.Error is ImageUnavailableException || op.Error is SiteException) {
                            Log.Info("Failed to GetFullProperties. file={0}, cause={1}.", file, op.Error.Message);
                        } else {
                            LogUtil.Info(Log, op.Error, "Failed to GetFullProperties. file={0}", file);
                        }
                        // This attempt's operation is ended here, with null, before the retry
                        // below registers a new one.
                        retOp.Succeeded((IPhotoFileFullProperties) null);
                        lock (_photos) {
                            // ReSharper disable once AssignNullToNotNullAttribute
                            _lastError = op.Error;
                        }
                        resetCurrent();
                        BeginGetSiteProperties();
                        break;
                    default:
                        retOp.Canceled();
                        break;
                }
            }));
        }

        protected void BeginUpdatePhotoProperties() {
            QueueWriteVoid(UpdatePhotoProperties, "UpdatePhotoProperties", Priority);
        }

        /// <summary>
        /// Runs as queued write work in one transaction. The pixnail is re-read, and if the row
        /// already has properties nothing is rewritten; only the commit and the follow-up step run.
        /// </summary>
        protected virtual void UpdatePhotoProperties() {
            using (ITransaction tx = BeginTransaction()) {
                IPhotoMapper m = Host.Photo;
                IPixnailMapper pm = Host.Pixnail;
                DbPixnail pixnail = pm.GetPixnailById(_pixnailId);
                if (pixnail == null) {
                    Failed(new ModelDeletedException());
                    // Returning inside the using disposes the transaction without a commit.
                    return;
                }
                _pixnail = pixnail;

                if (!isPropertiesReady(pixnail)) {
                    // A different digest means the file matches other pixnails. If SyncUtil picks
                    // one of those under another id, this pixnail's photos move to it, the change
                    // is committed and the run fails with IsMerged set.
                    if (!string.Equals(pixnail.Digest, _props.Digest, StringComparison.Ordinal)) {
                        DbPixnail target = SyncUtil.GetMostAvailablePixnail(pm.GetPixnailsByDigest(_props.Digest));
                        if (target != null && target.SysId != _pixnailId) {
                            SyncUtil.UpdatePhotoPixnail(m, pm, _pixnailId, target);
                            tx.Commit();
                            Failed(new ModelDeletedException {
                                IsMerged = true
                            });
                            return;
                        }
                    }

                    // Copies the properties, the current candidate's folder and the opened file
                    // into the pixnail, then pushes the pixnail to each photo that allows
                    // updating.
                    SyncUtil.UpdatePixnail(pm, pixnail, CurrentAccount, _current.Folder, _sitePhoto, _props);
                    foreach (DbPhoto p in m.GetPhotosByPixnailId(_pixnailId)) {
                        if (p.CanUpdate) {
                            p.UpdatePixnail(m, pixnail);
                        }
                    }

                    if (canWaitUpload(pixnail)) {
                        pixnail.UpdateUploadStatus(pm, PixnailUploadStatus.WaitUpload);
                    }
                }

                tx.Commit();
            }

            // Checked on the re-read row after the commit: with a server id, or with the image
            // already local, there is nothing to save.
            if (canWaitUpload(_pixnail)) {
                Succeeded(_pixnail);
                return;
            }

            BeginSavePixnail();
        }

        /// <summary>
        /// The first call creates the output file and calls itself once the file exists; later
        /// calls, retries included, reuse it. Only a successful create continues the chain here.
        /// </summary>
        protected void BeginSavePixnail() {
            if (_output == null) {
                var op = _image.CreatePixnailFileForWrite(_pixnail, PhotoImageLevel.Pixnail, Priority);
                SetCurrentOperation(op);
                op.Completed += () => {
                    if (op.Status == AsyncOperationStatus.Succeeded) {
                        // Interlocked.Exchange stores the new file and disposes whatever was
                        // stored before.
                        Interlocked.Exchange(ref _output, op.Result).SafeDispose();
                        BeginSavePixnail();
                    }
                };
            } else {
                DelegatingAsyncOperation<object> retOp = new DelegatingAsyncOperation<object>();
                SetCurrentOperation(retOp);
                retOp.AttachSucceeded<IPhotoFile>(BeginGetPhotoFile(), file => retOp.AttachCompletedVoid(file.SavePixnailAs(_output, PhotoImageLevel.Pixnail, Priority), op => {
                    switch (op.Status) {
                        case AsyncOperationStatus.Succeeded:
                            retOp.Succeeded(null);
                            BeginUpdateImageProperties();
                            break;
                        // A failed save drops the candidate, records the error and retries with
                        // the next candidate into the same output file.
                        case AsyncOperationStatus.Failed:
                            LogUtil.Info(Log, op.Error, "Failed to get PhotoFile. file={0}", file);
                            retOp.Succeeded(null);
                            resetCurrent();
                            lock (_photos) {
                                // ReSharper disable once AssignNullToNotNullAttribute
                                _lastError = op.Error;
                            }
                            BeginSavePixnail();
                            break;
                        default:
                            retOp.Canceled();
                            break;
                    }
                }));
            }
        }

        protected void BeginUpdateImageProperties() {
            QueueWriteVoid(UpdateImageProperties, "UpdateImageProperties", Priority);
        }

        /// <summary>
        /// Adds the Pixnail level to local availability and sets WaitUpload in one update, unless
        /// the re-read row can already wait for upload.
        /// </summary>
        protected virtual void UpdateImageProperties() {
            using (ITransaction tx = BeginTransaction()) {
                IPixnailMapper pm = Host.Pixnail;
                DbPixnail pixnail = pm.GetPixnailById(_pixnailId);
                if (pixnail == null) {
                    Failed(new ModelDeletedException());
                    return;
                }
                _pixnail = pixnail;

                if (!canWaitUpload(pixnail)) {
                    pixnail.UpdateLocalAvailability(pm, ModelExtensions.Add(PhotoImageLevel.Pixnail, pixnail.LocalAvailability), PixnailUploadStatus.WaitUpload);
                }

                tx.Commit();
            }

            Succeeded(_pixnail);
        }

        /// <summary>
        /// True when the pixnail has a server id, or when it has properties and a local pixnail
        /// image. Example: no server id, InfoLevel at Properties and no local image gives false, so
        /// the image is saved.
        /// </summary>
        private static bool canWaitUpload(IPixnailView pixnail) {
            if (pixnail.ServerId != null) {
                return true;
            }
            if (!isPropertiesReady(pixnail)) {
                return false;
            }
            if (!isPixnailReady(pixnail)) {
                return false;
            }
            return true;
        }

        private static bool isPixnailReady(IPixnailView pixnail) {
            return ModelExtensions.IsAvailable(PhotoImageLevel.Pixnail, pixnail.LocalAvailability);
        }

        private static bool isPropertiesReady(IPixnailView pixnail) {
            return pixnail.InfoLevel >= PhotoInfoLevel.Properties;
        }

        /// <summary>
        /// Pairs a source photo row with the folder through which its site is reached.
        /// </summary>
        private class PhotoSite {
            public DbPhoto Photo { get; set; }

            public CSourceFolder Folder { get; set; }
        }
    }
}
