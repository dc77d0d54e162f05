/*
 * Drives one import source through staged synchronization: site folders are applied or the status
 * is refreshed, server folders are applied or deleted, the source is prepared for upload, then
 * folders are scanned and synchronized, ending with photo statistics. NextPhase is the step
 * function; each asynchronous step calls it back with the phase it ran in, and stale calls are
 * ignored. ScanNext and NextFolder run scans and per-folder synchronizers concurrently, sharing
 * _lock-guarded sets and _scanResults, so a folder's synchronizer reuses its scan. Each
 * FolderSynchronizer chains scan, populate, prepare and upload, plus batched partial passes. The
 * CanContinue methods decide whether an error stops a folder, switches the run to delete-only, or
 * fails it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Util;
using Zalritia.Common.Logging;
using Scene.Model.Core.Logic;
using Zalritia.Common.Async;
using Scene.Resources;
using Scene.Model.Server;
using Scene.Model.Core.Logic.Sync;
using Scene.Model.Core.Logic.Sync.Photo;
using Scene.Model.Site;

namespace Scene.Model.Core.Entities.Logic
{
    /// <summary>
    /// BeginExecute starts the source-level chain; the run ends through the base class's Succeeded,
    /// Failed or Canceled, which are called from NextPhase, CanContinue and NextFolder.
    /// </summary>
    public class ImportSourceSynchronizeLogic : AsyncCompositeLogicBase<IPhotoSyncResult, ImportSourceSynchronizeLogic.IHost>,
        IProvidesImportSourceSyncPhase
    {
        /// <summary>
        /// Host switches read at each gate. IsSiteApplied and IsServerApplied pick which
        /// folder-apply steps run. IsServerServiceAvailable and IsServerApplied gate server work
        /// through BeginUpdateServer. CanContinueSynchronize decides whether an error aborts the
        /// run. IsQuotaLimited is copied into each FolderSynchronizer when it is created.
        /// </summary>
        public interface IHost : IAsyncCompositeLogicHost
        {
            bool IsServerServiceAvailable { get; }
            bool IsSiteApplied { get; }
            bool IsServerApplied { get; }
            bool CanContinueSynchronize(Exception error);
            bool IsQuotaLimited { get; }
        }

        #region const

        /// <summary>
        /// Batch size for quota-limited populate chunks and for each PartialSynchronizer. A partial
        /// pass starts only when at least this many photos are preparing, or waiting to upload. For
        /// example, a folder with 19 preparing photos gets no pass.
        /// </summary>
        private const int PartialBatchSize = 20;

        #endregion

        #region field

        private readonly CImportSource _source;
        private readonly bool _fullScan;
        /// <summary>
        /// Upper bound on concurrent scans and, while no scan is running, on concurrent folder
        /// synchronizers; the constructor rejects zero or less.
        /// </summary>
        private readonly int _maxExecute;
        /// <summary>
        /// Folders whose photos should be scanned. It is drained once by unsafeGetScanFoldersDesc,
        /// and being in it decides whether a folder synchronizer scans (Full or Diff) or goes
        /// straight to PopulatePhotos.
        /// </summary>
        private readonly ISourceFolderIterator _scanFolders;

        /// <summary>
        /// Lazily built reversed copy of _scanFolders, so taking the last element yields folders in
        /// the iterator's order. It shrinks as scans start and is cleared at completion.
        /// </summary>
        private List<CSourceFolder> _scanFoldersDesc;

        /// <summary>
        /// Counters shared with every FolderSynchronizer and PartialSynchronizer through Result;
        /// handed to Succeeded at the end with statistics attached.
        /// </summary>
        private readonly PhotoSyncResult _result = new PhotoSyncResult();

        /// <summary>
        /// Guards _scanOps, _scanResults, _scanFoldersDesc, _folders and _folderOps.
        /// FolderSynchronizer instances lock on themselves, which is a separate lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Scans in flight; each scan's Completed handler removes it. While this set is non-empty,
        /// NextFolder lets only one folder synchronizer run.
        /// </summary>
        private readonly HashSet<IRxAsyncOperation<IPhotoScanLogicResult>> _scanOps = new HashSet<IRxAsyncOperation<IPhotoScanLogicResult>>();
        /// <summary>
        /// Per folder id: a null placeholder for a folder queued for scanning, then the running or
        /// finished scan, or a synthesized completed operation. It lets ScanNext and the folder's
        /// synchronizer share one scan, and its keys tell NextFolder which folders to scan.
        /// </summary>
        private readonly IDictionary<int, IRxAsyncOperation<IPhotoScanLogicResult>> _scanResults = new Dictionary<int, IRxAsyncOperation<IPhotoScanLogicResult>>();

        /// <summary>
        /// Iterator over every folder to synchronize. It is set from _source.AllScanFolders when
        /// the PrepareSourceUpload step is reached and reset to null once exhausted. Null while
        /// Phase is not Completed tells NextFolder the folder stage may be finishing.
        /// </summary>
        private ISourceFolderIterator _folders;
        /// <summary>
        /// Active synchronizers. BeginUpdateServer, UpdateStatus and
        /// OnCompleted(FolderSynchronizer) check membership to ignore calls from one that was
        /// already removed.
        /// </summary>
        private readonly HashSet<FolderSynchronizer> _folderOps = new HashSet<FolderSynchronizer>();

        #endregion

        #region ctor

        /// <summary>
        /// deleteOnly is stored as an int flag so IsDeleteOnly can flip it atomically later; a
        /// maxExecute of zero or less throws ArgumentException.
        /// </summary>
        public ImportSourceSynchronizeLogic(
            IHost host, CImportSource source, bool fullScan, ISourceFolderIterator scanFolders, bool deleteOnly, int maxExecute, TaskPriority priority)
            : base(host, priority)
        {
            if (maxExecute <= 0)
                throw new ArgumentException("maxExecute <= 0(" + maxExecute + ")");

            _source = source;
            _fullScan = fullScan;
            _deleteOnly = deleteOnly ? 1 : 0;
            _maxExecute = maxExecute;
            _scanFolders = scanFolders;
        }

        #endregion

        /// <summary>
        /// Caller must hold _lock. The first call pulls every folder from _scanFolders, adds a null
        /// placeholder in _scanResults for each, and reverses the list; with no iterator the list
        /// stays empty. For A, B, C it stores C, B, A, so ScanNext takes A first from the end.
        /// </summary>
        private IList<CSourceFolder> unsafeGetScanFoldersDesc()
        {
            if (_scanFoldersDesc == null)
            {
                _scanFoldersDesc = new List<CSourceFolder>();

                if (_scanFolders != null)
                {
                    for (; ; )
                    {
                        var folder = _scanFolders.Next();
                        if (folder == null)
                            break;
                        _scanResults[folder.Id] = null;
                        _scanFoldersDesc.Add(folder);
                    }
                    _scanFoldersDesc.Reverse();
                }
            }

            return _scanFoldersDesc;
        }

        /// <summary>
        /// Runs one folder through ScanPhotos, PopulatePhotos, PrepareFolderUpload and
        /// UploadPhotos. Each step is attached to _operation and started from the previous step's
        /// continuation. Completion, with any outcome, reaches the owner's
        /// OnCompleted(FolderSynchronizer), which removes and disposes it and starts the next
        /// folder. Meanwhile, folder statistic events may start one PartialSynchronizer at a time.
        /// </summary>
        protected class FolderSynchronizer : IDisposable
        {
            #region field

            private readonly ImportSourceSynchronizeLogic _owner;
            private readonly CSourceFolder _folder;
            private readonly DelegatingAsyncOperation<object> _operation;
            private PartialSynchronizer _partialSync;
            private readonly int _partialBatchSize;
            /// <summary>
            /// Copied from the host at construction. While it is true, populate works in
            /// PartialBatchSize chunks and each successful upload loops back to populate. It is
            /// cleared once a chunk processes fewer photos than the batch size.
            /// </summary>
            private bool _quotaLimited;
            /// <summary>
            /// Scan mode actually used; it stays None when the site could not be scanned. Non-Full
            /// modes let populate and upload be skipped when the folder statistics show nothing to
            /// do.
            /// </summary>
            private ScanMode _scan;
            /// <summary>
            /// Int flags behind IsPrepared and IsQuotaExceeded, set with Interlocked because
            /// continuations on other threads write them.
            /// </summary>
            private int _prepared;
            private int _quotaExceeded;
            private int _phase = 4;

            #endregion

            #region member

            /// <summary>
            /// Created with initialReady so Begin can call SetExecuting later. Completed is hooked
            /// here, so every outcome, including cancel and Dispose, detaches folder events, drops
            /// any partial pass and notifies the owner.
            /// </summary>
            public FolderSynchronizer(ImportSourceSynchronizeLogic owner, CSourceFolder folder, int partialBatchSize)
            {
                _owner = owner;
                _folder = folder;
                _partialBatchSize = partialBatchSize;
                _quotaLimited = owner.Host.IsQuotaLimited;
                _operation = new DelegatingAsyncOperation<object>(initialReady: true);
                _operation.Completed += OnCompleted;
            }

            // Lock
            private void attachEvents()
            {
                _folder.PropertiesChanged += onFolderPropertiesChanged;
                _folder.PropertiesReset += onFolderPropertiesReset;
            }

            // not Lock
            protected void OnCompleted()
            {
                lock (this)
                {
                    detachEvents();
                    if (_partialSync != null)
                    {
                        _partialSync.Operation.Cancel();
                        _partialSync = null;
                    }
                }
                _owner.OnCompleted(this);
            }

            // not Lock
            public void Cancel()
            {
                if (RxExtensions.IsCompleted(_operation.Status))
                    return;

                IRxAsyncOperation partial = null;
                lock (this)
                {
                    if (_partialSync != null)
                        partial = _partialSync.Operation;
                }

                partial.SafeCancelOrAbort();
                _operation.SafeCancelOrAbort();
            }


            /// <summary>
            /// Called by the owner after this synchronizer is removed: events are detached, running
            /// work is cancelled, then _operation is marked Canceled.
            /// </summary>
            public void Dispose()
            {
                detachEvents();
                Cancel();
                _operation.Canceled();
            }

            // Lock
            private void detachEvents()
            {
                _folder.PropertiesChanged -= onFolderPropertiesChanged;
                _folder.PropertiesReset -= onFolderPropertiesReset;
            }


            /// <summary>
            /// The owner decides first, and may fail the whole run or switch it to delete-only. A
            /// SiteFolderDeletedException stops only this folder. Either stop cancels this folder's
            /// work and fails _operation. Any other error is logged, and the calling step goes on
            /// to its next step.
            /// </summary>
            protected virtual bool CanContinue(Exception error, string pos)
            {
                if (_owner.CanContinue(error, Folder.DebugName + ":" + pos) == false)
                {
                    SyncUtil.SyncDebug("SyncStopped(Owner)", _folder, "{0}:{1}", pos, error);
                    Cancel();
                    _operation.Failed(error);
                    return false;
                }
                if (error is SiteFolderDeletedException)
                {
                    SyncUtil.SyncDebug("SyncStopped", _folder, "{0}:{1}", pos, error);
                    Cancel();
                    _operation.Failed(error);
                    return false;
                }
                SyncUtil.SyncDebug("SyncError", _folder, "{0}:{1}", pos, error);
                return true;
            }

            #endregion

            #region folder event

            /// <summary>
            /// Statistic changes trigger partial passes: a reset or a PhotoStatistics change
            /// re-evaluates the batch thresholds in tryStartPartial.
            /// </summary>
            private void onFolderPropertiesReset()
            {
                tryStartPartial();
            }

            private void onFolderPropertiesChanged(IPropertyNames names)
            {
                if (names.Contains("PhotoStatistics"))
                    tryStartPartial();

            }

            #endregion
            #region partial

            /// <summary>
            /// Phase changes of a partial pass feed the owner's aggregate phase, since MaxPhase
            /// includes the partial's phase.
            /// </summary>
            protected void OnPhaseChanged(PartialSynchronizer sync)
            {
                UpdateOwnerStatus();
            }

            // not Lock
            protected void OnCompleted(PartialSynchronizer sync)
            {
                lock (this)
                {
                    if (sync != _partialSync)
                        return;
                    _partialSync = null;
                }

                if (sync.Operation.Status == AsyncOperationStatus.Failed)
                {
                    if (LogicUtil.IsQuotaExceeded(sync.Operation.Error))
                    {
                        IsQuotaExceeded = true;
                        if (Phase == ImportSourceSyncPhase.ScanPhotos)
                        {
                            SyncUtil.SyncDebug("Partial", _folder, "QuotaExceeded but continue scan.");
                            return;
                        }
                    }

                    if (CanContinue(sync.Operation.Error, "partial") == false)
                        return;
                }

                tryStartPartial();
            }

            // not Lock
            private void tryStartPartial()
            {
                if (_owner.BeginUpdateServer(this) == false)
                    return;

                lock (this)
                {
                    if (_partialSync != null)
                        return;
                    if (_partialBatchSize <= 0)
                        return;
                    if (IsDeleteOnly)
                        return;
                    if (IsQuotaExceeded)
                        return;
                    if (_operation.Status != AsyncOperationStatus.Executing || _operation.IsCanceling)
                        return;

                    var stat = _folder.PhotoStatistics;
                    // In quota-limited mode a pass needs at least a batch of preparing photos, and
                    // it populates first only when fewer than a batch already wait. With batch 20,
                    // Preparing 25 and WaitUpload 8, the pass starts with populate; with
                    // WaitUpload 30 it starts at prepare.
                    if (_quotaLimited)
                    {
                        if (stat.Preparing < _partialBatchSize)
                            return;
                        var populate = stat.WaitUpload < _partialBatchSize;

                        _partialSync = new PartialSynchronizer(this, _partialBatchSize);
                        _partialSync.Begin(populate);
                        return;
                    }

                    // Outside quota-limited mode, no pass starts while the main chain itself is
                    // preparing or uploading this folder.
                    if (Phase == ImportSourceSyncPhase.PrepareFolderUpload || Phase == ImportSourceSyncPhase.UploadPhotos)
                        return;

                    // Past the main upload phase, only an upload pass can start, and only with at
                    // least a batch waiting to upload.
                    if (Phase >= ImportSourceSyncPhase.UploadPhotos)
                    {
                        if (_quotaLimited)
                            return;
                        if (stat.WaitUpload < _partialBatchSize)
                            return;

                        _partialSync = new PartialSynchronizer(this, _partialBatchSize);
                        _partialSync.Begin(populate: false);
                        return;
                    }

                    // Before the main upload, a batch must be preparing, and the pass populates
                    // first only when fewer than a batch wait to upload.
                    if (stat.Preparing < _partialBatchSize)
                        return;
                    var popu = stat.WaitUpload < _partialBatchSize;

                    _partialSync = new PartialSynchronizer(this, _partialBatchSize);
                    _partialSync.Begin(populate: popu);
                }
            }

            #endregion

            #region property

            /// <summary>
            /// Owner counters; main steps and partial passes both add to them.
            /// </summary>
            protected PhotoSyncResult Result { get { return _owner._result; } }

            public bool IsPrepared { get { return _prepared > 0; } set { Interlocked.Exchange(ref _prepared, value ? 1 : 0); } }

            public bool IsQuotaExceeded { get { return _quotaExceeded > 0; } set { Interlocked.Exchange(ref _quotaExceeded, value ? 1 : 0); } }

            public CSourceFolder Folder { get { return _folder; } }

            protected TaskPriority Priority { get { return _owner.Priority; } }

            // not Lock
            protected bool BeginUpdateServer(ImportSourceSyncPhase phase)
            {
                if (_owner.BeginUpdateServer(this) == false)
                    return false;

                if (phase == ImportSourceSyncPhase.PrepareFolderUpload)
                {
                    if (!_folder.IsInServer && _folder.PhotoStatistics.IsEmpty())
                        return false;
                }
                else if (phase == ImportSourceSyncPhase.UploadPhotos)
                {
                    if (!_folder.IsInServer || IsDeleteOnly)
                        return false;

                    if (_scan != ScanMode.Full)
                    {
                        if (_folder.PhotoStatistics.WaitUpload == 0 && _folder.PhotoStatistics.Uploading == 0)
                            return false;
                    }
                }
                return true;
            }

            protected bool IsDeleteOnly { get { return _owner.IsDeleteOnly; } }

            public ImportSourceSyncPhase Phase { get { return (ImportSourceSyncPhase)_phase; } }
            /// <summary>
            /// Returns the greater of the main phase and the running partial's phase. _partialSync
            /// is read once into a local, without the lock, so the null check and the read see the
            /// same instance.
            /// </summary>
            public ImportSourceSyncPhase MaxPhase
            {
                get
                {
                    var phase = Phase;

                    var sync = _partialSync;
                    if (sync != null)
                    {
                        ImportSourceSyncPhase partial = sync.Phase;
                        if (partial > phase)
                            phase = partial;
                    }

                    return phase;
                }
            }

            // not Lock
            protected bool SetPhase(ImportSourceSyncPhase phase, bool updateOwner)
            {
                int v = (int)phase;
                if (Interlocked.Exchange(ref _phase, v) == v)
                    return false;

                UpdateOwnerStatus();
                return true;
            }

            protected void UpdateOwnerStatus()
            {
                _owner.UpdateStatus(this);
            }

            public IRxAsyncOperation Operation { get { return _operation; } }

            /// <summary>
            /// Single use: a second call throws. Events are attached and the phase is set under the
            /// lock; the scan and the first partial check run after the lock is released.
            /// </summary>
            public IRxAsyncOperation Begin(ScanMode scan)
            {
                // need Synchronized
                lock (this)
                {
                    if (_operation.Status != AsyncOperationStatus.None)
                        throw new InvalidOperationException("Executing");
                    _operation.SetExecuting();
                    attachEvents();

                    _scan = ScanMode.None;
                    SetPhase(ImportSourceSyncPhase.ScanPhotos, false);
                }
                BeginScanPhotos(scan);
                tryStartPartial();

                return _operation;
            }

            /// <summary>
            /// Called when the owner switches to delete-only. During PopulatePhotos it cancels the
            /// operation currently attached to _operation, so that step's continuation runs early.
            /// Other phases notice delete-only at their next gate.
            /// </summary>
            protected internal void OnDeletedOnly()
            {
                lock (this)
                {
                    if (Phase == ImportSourceSyncPhase.PopulatePhotos)
                    {
                        _operation.AttachedOperation.Cancel();
                    }
                }
            }

            // Lock
            private bool unsafeBeginExecute(ImportSourceSyncPhase phase, bool server)
            {
                if (RxExtensions.IsCompleted(_operation.Status))
                    return false;
                if (_operation.IsCanceling)
                {
                    _operation.Canceled();
                    return false;
                }
                if (server && BeginUpdateServer(phase) == false)
                {
                    _operation.Succeeded(null);
                    return false;
                }
                SetPhase(phase, updateOwner: true);
                return true;
            }

            /// <summary>
            /// When the owner cannot scan the site, which also flags the run as scan-skipped, the
            /// folder goes straight to populate. Otherwise it waits on ScanOrResult: a scan
            /// ScanNext already started, a cached result, or a new scan. A continuable failure
            /// still proceeds to populate.
            /// </summary>
            protected void BeginScanPhotos(ScanMode scan)
            {
                if (_owner.BeginScanSite() == false)
                    scan = ScanMode.None;

                if (scan == ScanMode.None)
                {
                    BeginPopulatePhotos();
                    return;
                }
                lock (this)
                {
                    if (unsafeBeginExecute(ImportSourceSyncPhase.ScanPhotos, server: false) == false)
                        return;

                    _scan = scan;

                    _operation.AttachCompleted(_owner.ScanOrResult(_folder.Id), (op) =>
                    {
                        if (op.Status == AsyncOperationStatus.Failed)
                        {
                            if (CanContinue(op.Error,"ScanPhotos") == false)
                                return;
                        }
                        BeginPopulatePhotos();
                    });
                }
            }

            // Lock
            protected void BeginPopulatePhotos()
            {
                if (IsDeleteOnly)
                {
                    BeginPreparePhotos();
                    return;
                }
                lock (this)
                {
                    if (unsafeBeginExecute(ImportSourceSyncPhase.PopulatePhotos, server: false) == false)
                        return;

                    if (_scan != ScanMode.Full && Folder.PhotoStatistics.Preparing == 0)
                    {
                        BeginPreparePhotos();
                        return;
                    }

                    // Populates one PartialBatchSize chunk. A chunk that processes fewer than that
                    // ends limited mode and populates the rest in one call; otherwise the chain
                    // goes to prepare and upload, and upload loops back here. With chunks of 20,
                    // 20, then 5 processed, there are two prepare/upload rounds before limited
                    // mode ends.
                    if (_quotaLimited)
                    {
                        _operation.AttachCompleted(Folder.PopulatePhotos(PartialBatchSize, Priority), op =>
                        {
                            switch (op.Status)
                            {
                                case AsyncOperationStatus.Succeeded:
                                    SyncUtil.SyncDebug("PopulatePhotos", _folder, "succeeded={0}", op.Result);
                                    if (op.Result.Processed < PartialBatchSize)
                                    {
                                        lock (this)
                                        {
                                            _quotaLimited = false;
                                        }
                                        SyncUtil.SyncDebug("PopulatePhotos", _folder, "limited mode end");
                                        BeginPopulatePhotos();
                                        return;
                                    }
                                    break;
                                case AsyncOperationStatus.Failed:
                                    SyncUtil.SyncInfo("PopulatePhotos", _folder, "Failed cause={0}", op.Error);
                                    if (CanContinue(op.Error, "PopulatePhotos") == false)
                                        return;
                                    break;
                            }
                            BeginPreparePhotos();
                        });
                        return;
                    }

                    // The full populate covers what a partial pass would populate, so a pass still
                    // in PopulatePhotos is aborted first.
                    if (_partialSync != null && _partialSync.Phase == ImportSourceSyncPhase.PopulatePhotos)
                    {
                        SyncUtil.SyncDebug("PopulatePhotos", _folder, "Abort partial sync");
                        _partialSync.Operation.SafeCancelOrAbort();
                    }
                    _operation.AttachCompleted(Folder.PopulatePhotos(Priority), op =>
                    {
                        switch (op.Status)
                        {
                            case AsyncOperationStatus.Succeeded:
                                SyncUtil.SyncDebug("PopulatePhotos", _folder, "succeeded={0}", op.Result);
                                break;
                            case AsyncOperationStatus.Failed:
                                SyncUtil.SyncInfo("PopulatePhotos", _folder, "Failed cause={0}", op.Error);
                                if (CanContinue(op.Error, "PopulatePhotos") == false)
                                    return;
                                break;
                        }
                        BeginPreparePhotos();
                    });
                }
            }

            // Lock
            protected void BeginPreparePhotos()
            {
                lock (this)
                {
                    if (_quotaLimited && IsPrepared)
                    {
                        BeginUploadPhotos();
                        return;
                    }

                    if (unsafeBeginExecute(ImportSourceSyncPhase.PrepareFolderUpload, server: true) == false)
                        return;

                    _operation.AttachCompleted(Folder.PrepareUpload(Priority), op =>
                    {
                        switch (op.Status)
                        {
                            case AsyncOperationStatus.Succeeded:
                                IsPrepared = true;
                                Result.IncrementServerDeleted(op.Result);
                                Model.Core.Logic.Sync.SyncUtil.SyncDebug("PrepareFolderUpload", _folder, "succeeded={0}", op.Result);
                                if (IsDeleteOnly)
                                {
                                    _operation.Succeeded(null);
                                    return;
                                }
                                break;
                            case AsyncOperationStatus.Failed:
                                Model.Core.Logic.Sync.SyncUtil.SyncInfo("PrepareFolderUpload", _folder, "Failed cause={0}", op.Error);
                                if (CanContinue(op.Error, "PrepareFolderUpload") == false)
                                    return;
                                if (IsDeleteOnly)
                                {
                                    _operation.Failed(op.Error);
                                    return;
                                }
                                break;
                            default:
                                if (IsDeleteOnly)
                                {
                                    _operation.Canceled();
                                    return;
                                }
                                break;
                        }
                        BeginUploadPhotos();
                    });
                }
            }

            // Lock
            protected void BeginUploadPhotos()
            {
                lock (this)
                {
                    if (unsafeBeginExecute(ImportSourceSyncPhase.UploadPhotos, server: true) == false)
                        return;

                    _operation.AttachCompleted(Folder.UploadPhotos(Priority), op =>
                    {
                        switch (op.Status)
                        {
                            case AsyncOperationStatus.Succeeded:
                                Result.IncrementServerAdded(op.Result.Processed);
                                Model.Core.Logic.Sync.SyncUtil.SyncDebug("UploadPhotos", _folder, "succeeded={0}", op.Result);
                                if (_quotaLimited)
                                {
                                    BeginPopulatePhotos();
                                    return;
                                }
                                _operation.Succeeded(null);
                                break;
                            case AsyncOperationStatus.Failed:
                                Model.Core.Logic.Sync.SyncUtil.SyncInfo("UploadPhotos", _folder, "Failed cause={0}", op.Error);
                                _operation.Failed(op.Error);
                                break;
                            default:
                                _operation.Canceled();
                                break;
                        }
                    });
                }
            }

            #endregion

            #region class PartialSynchronizer

            /// <summary>
            /// A short pass over one batch of a folder: optional populate of batchSize photos,
            /// prepare unless the folder is already prepared, then upload of batchSize photos.
            /// Completion is reported to the folder's OnCompleted(PartialSynchronizer).
            /// </summary>
            protected class PartialSynchronizer
            {
                private readonly FolderSynchronizer _owner;
                private readonly int _batchSize;
                private readonly DelegatingAsyncOperation<object> _operation;
                private int _phase;

                public PartialSynchronizer(FolderSynchronizer owner, int batchSize)
                {
                    _owner = owner;
                    _batchSize = batchSize;
                    _operation = new DelegatingAsyncOperation<object>(initialReady: true);
                }

                /// <summary>
                /// Notifies the folder only when the value changes, so repeated sets cause no extra
                /// owner status updates.
                /// </summary>
                public ImportSourceSyncPhase Phase
                {
                    get { return (ImportSourceSyncPhase)_phase; }
                    set
                    {
                        int v = (int)value;
                        if (Interlocked.Exchange(ref _phase, v) == v)
                            return;

                        _owner.OnPhaseChanged(this);
                    }
                }

                public IRxAsyncOperation Operation { get { return _operation; } }

                /// <summary>
                /// Single use. Completed is hooked before the first step starts, so a step that
                /// finishes at once still reports back.
                /// </summary>
                public IRxAsyncOperation Begin(bool populate)
                {
                    if (_operation.Status != AsyncOperationStatus.None)
                        throw new InvalidOperationException("Begun");

                    _operation.SetExecuting();
                    _operation.Completed += OnCompleted;

                    if (populate)
                        BeginPopulatePhotos();
                    else
                        BeginPreparePhotos();

                    return _operation;
                }

                /// <summary>
                /// Like the folder's unsafeBeginExecute, but without the completed check or a lock.
                /// A pending cancel becomes Canceled, and a refused server gate ends the pass as
                /// Succeeded.
                /// </summary>
                private bool beginExecute(ImportSourceSyncPhase phase, bool server)
                {
                    if (_operation.IsCanceling)
                    {
                        _operation.Canceled();
                        return false;
                    }
                    if (server && _owner.BeginUpdateServer(phase) == false)
                    {
                        _operation.Succeeded(null);
                        return false;
                    }
                    Phase = phase;
                    return true;
                }

                protected void BeginPopulatePhotos()
                {
                    if (beginExecute(ImportSourceSyncPhase.PopulatePhotos, server: false) == false)
                        return;

                    _operation.AttachSucceededVoid(_owner.Folder.PopulatePhotos(_batchSize, _owner.Priority),
                        BeginPreparePhotos);
                }

                protected void BeginPreparePhotos()
                {
                    // Reuses the folder's prepared state: once the main chain or an earlier pass
                    // has prepared the folder, a pass goes straight to upload.
                    if (_owner.IsPrepared)
                    {
                        BeginUploadPhotos();
                        return;
                    }

                    if (beginExecute(ImportSourceSyncPhase.PrepareFolderUpload, server: true) == false)
                        return;

                    _operation.AttachSucceeded(_owner.Folder.PrepareUpload(_owner.Priority), deleted =>
                    {
                        _owner.Result.IncrementServerDeleted(deleted);
                        BeginUploadPhotos();
                    });
                }

                protected void BeginUploadPhotos()
                {
                    if (beginExecute(ImportSourceSyncPhase.UploadPhotos, server: true) == false)
                        return;

                    // The pass succeeds after one batch upload; the folder then decides from fresh
                    // statistics whether to start another.
                    _operation.AttachSucceeded(_owner.Folder.UploadPhotos(_batchSize, _owner.Priority), (stat) =>
                    {
                        _owner.Result.IncrementServerAdded(stat.Processed);
                        _operation.Succeeded(null);
                    });
                }

                protected void OnCompleted()
                {
                    _owner.OnCompleted(this);
                }

                public override string ToString()
                {
                    return "Partial[Folder=" + _owner.Folder.Name + ", Phase=" + Phase + "]";
                }
            }

            #endregion
        }

        /// <summary>
        /// Chosen in NextFolder: Full when the run is a full scan, Diff otherwise, and None when
        /// the folder is not in the scan list. Beyond that, only Full changes behaviour, by
        /// disabling the nothing-to-do shortcuts in populate and upload.
        /// </summary>
        protected enum ScanMode
        {
            Full,
            Diff,
            None,
        }

        /// <summary>
        /// _lastError becomes the run's failure at completion. Once _lastServerUnavailable is set,
        /// BeginUpdateServer refuses all further server work in this run.
        /// </summary>
        private Exception _lastError;
        private Exception _lastServerUnavailable;

        protected Exception LastError { get { return _lastError; } }

        /// <summary>
        /// Null is ignored. With setIfEmpty, CompareExchange keeps the first error, which is how
        /// folder failures are recorded; otherwise the newest error replaces it, as for aborting
        /// errors in CanContinue.
        /// </summary>
        protected void SetLastError(Exception error, bool setIfEmpty)
        {
            if (error == null)
                return;

            if (LogicUtil.IsServiceUnavailable(error) == true)
                Interlocked.Exchange(ref _lastServerUnavailable, error);

            if (setIfEmpty)
                Interlocked.CompareExchange(ref _lastError, error, null);
            else
                Interlocked.Exchange(ref _lastError, error);
        }

        /// <summary>
        /// Set when a site scan or server step was skipped. At completion, if no error was
        /// recorded, they turn the run into a SiteUnavailableException or a server-unavailable
        /// ServerException failure.
        /// </summary>
        private int _scanSkipped = 0;
        private int _serverSkipped = 0;

        protected bool IsScanSkipped { get { return _scanSkipped > 0; } set { Interlocked.Exchange(ref _scanSkipped, value ? 1 : 0); } }
        protected bool IsServerSkipped { get { return _serverSkipped > 0; } set { Interlocked.Exchange(ref _serverSkipped, value ? 1 : 0); } }

        private int _deleteOnly = 0;

        /// <summary>
        /// Acts only on an actual change; switching off does nothing beyond logging. Switching on
        /// notifies a snapshot of the synchronizers taken under _lock, and the calls run outside
        /// _lock because OnDeletedOnly takes each synchronizer's own lock.
        /// </summary>
        public bool IsDeleteOnly
        {
            get { return _deleteOnly > 0; }
            protected set
            {
                int v = value ? 1 : 0;
                if (Interlocked.Exchange(ref _deleteOnly, v) == v)
                    return;

                SyncUtil.SyncInfo("DeleteOnly", _source, "Changed={0}", value);

                if (value) // DeleteOnly mode 
                {
                    FolderSynchronizer[] ops;
                    lock (_lock)
                    {
                        ops = _folderOps.ToArray();
                    }
                    foreach (var o in ops)
                    {
                        o.OnDeletedOnly();
                    }
                }
            }
        }

        #region override AsyncCompositeLogicBase<IPhotoScanLogicResult, IHost>
        private int _phase;

        /// <summary>
        /// Aggregate phase of the run; every change triggers _source.BeginUpdateStatus. NextPhase
        /// compares it with the phase each callback reports, to drop stale callbacks.
        /// </summary>
        public ImportSourceSyncPhase Phase
        {
            get
            {
                return (ImportSourceSyncPhase)_phase;
            }
            set
            {
                int v = (int)value;
                if (Interlocked.Exchange(ref _phase, v) == v)
                    return;

                OnPhaseChanged();
            }
        }
        protected void OnPhaseChanged()
        {
            _source.BeginUpdateStatus();
        }

        /// <summary>
        /// Full scans and unapplied sites start with ApplySiteFolders; otherwise only the source
        /// status is refreshed. Both report back to NextPhase.
        /// </summary>
        protected override void BeginExecute()
        {
            Phase = ImportSourceSyncPhase.ApplySiteFolders;

            if (Host.IsSiteApplied == false || _fullScan)
                BeginApplySiteFolders();
            else
                BeginRefreshStatus();

            OnPhaseChanged();
        }

        /// <summary>
        /// Snapshots synchronizers and scans under _lock and cancels them outside it. Their
        /// completion handlers take _lock again and end in NextFolder, which reports Canceled once
        /// both sets are empty.
        /// </summary>
        protected override void CancelCore()
        {
            FolderSynchronizer[] folders;
            IRxAsyncOperation<IPhotoScanLogicResult>[] scans;
            lock (_lock)
            {
                folders = _folderOps.ToArray();
                scans = _scanOps.ToArray();
            }

            foreach (var f in folders)
                f.Cancel();
            foreach (var s in scans)
                s.SafeCancelOrAbort();

            base.CancelCore();
        }

        #region SyncStat

        /// <summary>
        /// _folderOps is cleared under the lock before disposal, so later callbacks from those
        /// synchronizers find them unregistered and are ignored.
        /// </summary>
        protected override void OnCompleted()
        {
            FolderSynchronizer[] sync;
            lock (_lock)
            {
                sync = this._folderOps.ToArray();
                _folderOps.Clear();
            }

            foreach (var s in sync)
                RxTypeUtil.SafeDispose(s);

            base.OnCompleted();
        }

        /// <summary>
        /// Server gate for a synchronizer: refused once it is no longer registered, then the
        /// run-wide checks apply.
        /// </summary>
        protected virtual bool BeginUpdateServer(FolderSynchronizer folder)
        {
            lock (_lock)
            {
                if (_folderOps.Contains(folder) == false)
                    return false;
            }

            return BeginUpdateServer();
        }

        /// <summary>
        /// Refuses when the server is not applied, the service is down, or a service-unavailable
        /// error was recorded. Each refusal flags IsServerSkipped, which fails the run at
        /// completion unless an earlier error already does.
        /// </summary>
        protected virtual bool BeginUpdateServer()
        {
            if (Host.IsServerApplied == false || Host.IsServerServiceAvailable == false || _lastServerUnavailable != null)
            {
                IsServerSkipped = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Site scans need the site applied and the source in Ready state; each refusal flags
        /// IsScanSkipped.
        /// </summary>
        protected virtual bool BeginScanSite()
        {
            if (Host.IsSiteApplied == false || _source.SiteStatus != SiteStatus.Ready)
            {
                IsScanSkipped = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The Remove result ensures each synchronizer is handled once; it is disposed in any case.
        /// After the run has completed nothing more happens. A folder failure the run can survive
        /// is kept as the first error. Then the next folder and the next queued scans are started.
        /// </summary>
        protected virtual void OnCompleted(FolderSynchronizer folder)
        {
            try
            {
                lock (_lock)
                {
                    if (_folderOps.Remove(folder) == false)
                        return;
                }
            }
            finally
            {
                folder.SafeDispose();
            }

            if (RxExtensions.IsCompleted(Status))
                return;

            if (folder.Operation.Status == AsyncOperationStatus.Failed)
            {
                var error = folder.Operation.Error;
                if (CanContinue(error, "Folder:" + folder.Folder.Name) == false)
                    return;
                SetLastError(error, setIfEmpty: true);
            }
            NextFolder();
            ScanNext();
        }

        /// <summary>
        /// A quota-exceeded error switches the run to delete-only but does not by itself stop it.
        /// An error the host rejects, or a SiteUnavailableException, overwrites the last error and
        /// fails the run.
        /// </summary>
        protected virtual bool CanContinue(Exception error, string pos)
        {
            if (LogicUtil.IsQuotaExceeded(error))
            {
                IsDeleteOnly = true;
            }

            if ((Host.CanContinueSynchronize(error) == false) || error is SiteUnavailableException)
            {
                SetLastError(error, setIfEmpty: false);
                SyncUtil.SyncDebug("SyncAborted", _source, "{0}:{1}", pos, error);
                Failed(error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Computes the run's phase as the greatest MaxPhase over active synchronizers, never below
        /// ScanPhotos; calls from an unregistered synchronizer are ignored. With one folder in
        /// PopulatePhotos and another whose partial pass is in UploadPhotos, the run gets whichever
        /// compares greater.
        /// </summary>
        protected virtual void UpdateStatus(FolderSynchronizer folder)
        {
            var phase = ImportSourceSyncPhase.ScanPhotos;
            lock (_lock)
            {
                if (_folderOps.Contains(folder) == false)
                    return;

                foreach (var f in _folderOps)
                {
                    var fPhase = f.MaxPhase;
                    if (fPhase > phase)
                        phase = fPhase;
                }
            }

            Phase = phase;
        }
        #endregion



        /// <summary>
        /// Starts synchronizers until the concurrency limit is reached, the folder iterator ends,
        /// or cancellation begins; under cancellation it reports Canceled once no scans or
        /// synchronizers remain. When the iterator is exhausted and no synchronizer is left, it
        /// moves to UploadPhotos and calls NextPhase, which completes the run; the Completed check
        /// stops a second completion.
        /// </summary>
        protected void NextFolder()
        {
            for (; ; )
            {
                FolderSynchronizer folderOp = null;
                lock (_lock)
                {
                    if (IsCanceling)
                    {
                        if (_scanOps.Count == 0 && _folderOps.Count == 0)
                            Canceled();
                        break;
                    }

                    if (_folders == null)
                    {
                        if (Phase == ImportSourceSyncPhase.Completed)
                        {
                            break;
                        }
                    }
                    else
                    {
                        int maxExecute;
                        if (_scanOps.Count > 0) // always single execute
                            maxExecute = 1;
                        else
                            maxExecute = _maxExecute;

                        // With maxExecute 3 and one scan in flight, a second folder waits until
                        // the first synchronizer finishes; with no scans, three folders run
                        // together.
                        if (_folderOps.Count >= maxExecute)
                            break;

                        var folder = _folders.Next();
                        if (folder == null)
                        {
                            _folders = null;
                        }
                        else
                        {
                            folderOp = new FolderSynchronizer(this, folder, PartialBatchSize);
                            _folderOps.Add(folderOp);
                        }
                    }
                }

                // No new synchronizer was made. If others are still running, their completion
                // calls NextFolder again.
                if (folderOp == null) // no Folder
                {
                    if (_folderOps.Count != 0)
                        break;

                    Phase = ImportSourceSyncPhase.UploadPhotos;
                    NextPhase(ImportSourceSyncPhase.UploadPhotos);
                    return;
                }

                // Folders listed for scanning have a key in _scanResults, put there by
                // unsafeGetScanFoldersDesc; ScanNext runs it before NextPhase calls NextFolder.
                // Those folders get Full or Diff, and others skip the scan.
                folderOp.Begin(_scanResults.ContainsKey(folderOp.Folder.Id)
                    ? _fullScan ? ScanMode.Full : ScanMode.Diff
                    : ScanMode.None);
            }
        }

        /// <summary>
        /// locking outside
        /// </summary>
        /// <returns>scan が発行された場合true</returns>
        protected bool ScanNext()
        {
            // During cancellation no scan starts; NextFolder checks whether everything has
            // stopped.
            if (IsCanceling)
            {
                NextFolder();
                return false;
            }

            bool completed = false;
            bool result = false;
            lock (_lock)
            {
                var scanOpsDesc = unsafeGetScanFoldersDesc();
                if (scanOpsDesc.Count == 0)
                    return false;

                // Starts scans from the end of the queue while fewer than maxExecute are running.
                // unsafeBeginScan may finish at once (cached, deleted folder, site unavailable,
                // unmodified), which still uses up the queue entry. NextFolder is called only when
                // this loop empties the queue; a later call finds it empty and returns at once.
                while (scanOpsDesc.Count > 0 && _scanOps.Count < _maxExecute)
                {
                    int index = scanOpsDesc.Count - 1;
                    var folder = scanOpsDesc[index];
                    scanOpsDesc.RemoveAt(index);

                    IRxAsyncOperation<IPhotoScanLogicResult> op;
                    if (unsafeBeginScan(folder.Id, out op))
                        result = true;
                }

                completed = scanOpsDesc.Count == 0;
            }
            if (completed)
                NextFolder();

            return result;
        }

        /// <summary>
        /// Gives a synchronizer the scan for its folder: the one already started or cached, or a
        /// new one started now even if the folder is still queued. ScanNext later finds it in
        /// _scanResults and does not start it twice.
        /// </summary>
        protected IRxAsyncOperation<IPhotoScanLogicResult> ScanOrResult(int folderId)
        {
            lock (_lock)
            {
                IRxAsyncOperation<IPhotoScanLogicResult> retOp;
                unsafeBeginScan(folderId, out retOp);
                return retOp;
            }
        }

        /// <summary>
        /// Caller holds _lock. Returns true only when a new scan was started. Otherwise retOp is
        /// the existing operation or a completed one, cached so later callers get the same answer.
        /// A missing folder fails with SiteFolderDeletedException, an unscannable site with
        /// SiteUnavailableException, and a null from DoScanUpdatedOrNull becomes an Unmodified
        /// success with current statistics.
        /// </summary>
        private bool unsafeBeginScan(int folderId, out IRxAsyncOperation<IPhotoScanLogicResult> retOp)
        {
            if (_scanResults.TryGetValue(folderId, out retOp) && retOp != null)
                return false;

            var folder = _source.GetFolderById(folderId);
            if (folder == null)
            {
                retOp = CompletedOperation<IPhotoScanLogicResult>.Failed(new SiteFolderDeletedException());
                _scanResults[folderId] = retOp;
                return false;
            }

            if (BeginScanSite() == false)
            {
                retOp = CompletedOperation<IPhotoScanLogicResult>.Failed(new SiteUnavailableException());
                _scanResults[folderId] = retOp;
                return false;
            }

            var op = this._fullScan ? folder.DoScanPhotos(Priority) : folder.DoScanUpdatedOrNull(Priority);
            if (op == null)
            {
                retOp = CompletedOperation<IPhotoScanLogicResult>.Succeeded(
                    new PhotoSyncLogicResult(folder.PhotoStatistics, PhotoUploadResultType.Unmodified));
                _scanResults[folderId] = retOp;
                return false;
            }

            retOp = op;
            _scanResults[folder.Id] = op;
            _scanOps.Add(op);

            // When a scan ends, it leaves _scanOps and its counts go into _result. A continuable
            // failure still lets ScanNext start the next queued scan. The operation stays in
            // _scanResults for the folder's synchronizer.
            op.Completed += () =>
            {
                lock (_lock)
                {
                    _scanOps.Remove(op);
                }
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        SyncUtil.SyncDebug("ScanPhotos", folder, "succeeded={0}", op.Result);
                        _result.IncrementScanAdded(op.Result.Processed);
                        _result.IncrementScanDeleted(op.Result.Deleted);
                        break;
                    case AsyncOperationStatus.Failed:
                        SyncUtil.SyncInfo("ScanPhotos", folder, "Failed cause={0}", op.Error);
                        if (CanContinue(op.Error, "ScanPhotos") == false)
                            return;
                        break;
                }

                ScanNext();
            };
            return true;
        }
        #region Step

        /// <summary>
        /// Steps that start work return true, and the chain waits for their callback. Steps that
        /// decline return false, and the chain falls through to the next phase within the same
        /// call. Only the phases tested below advance the chain; any other matching phase falls to
        /// the completion block.
        /// </summary>
        protected virtual void NextPhase(ImportSourceSyncPhase current)
        {
            if (IsCanceling)
            {
                Canceled();
                return;
            }

            if (RxExtensions.IsCompleted(Status))
                return;
            if (Phase != current)
                return;

            // If the server is not yet applied, server folders are applied; otherwise they are
            // deleted. Either step is skipped when the service is unavailable.
            if (Phase == ImportSourceSyncPhase.None || Phase == ImportSourceSyncPhase.RefreshStatus)
            {
                if (Host.IsServerApplied == false)
                {
                    if (BeginApplyServerFolders() == true) // wait
                        return;
                }
                else
                {
                    if (BeginDeleteServerFolders() == true) // wait
                        return;
                }

                Phase = ImportSourceSyncPhase.ApplyServerFolders;
            }

            if (Phase == ImportSourceSyncPhase.ApplyServerFolders)
            {
                if (BeginPrepareSourceUpload() == true) // wait
                    return;

                Phase = ImportSourceSyncPhase.PrepareSourceUpload;
            }

            // The folder stage starts once: the first arrival takes AllScanFolders and switches to
            // ScanPhotos. ScanNext runs before NextFolder so scan placeholders exist when
            // NextFolder picks each folder's scan mode.
            if (Phase == ImportSourceSyncPhase.PrepareSourceUpload)
            {
                bool scan = false;
                lock (_lock)
                {
                    if (_folders == null)
                    {
                        scan = true;
                        _folders = _source.AllScanFolders;
                    }
                }
                if (scan)
                {
                    Phase = ImportSourceSyncPhase.ScanPhotos;
                }
                ScanNext();
                NextFolder();
                return;
            }
            // Completion is reached only after the folder iterator is exhausted; any remaining
            // scan queue entries are dropped.
            lock (_lock)
            {
                if (_folders != null)
                    return;

                unsafeGetScanFoldersDesc().Clear();
            }

            Phase = ImportSourceSyncPhase.Completed;

            // Failure precedence: a recorded error first, then a skipped site scan, then skipped
            // server work.
            if (LastError != null)
            {
                Failed(LastError);
                return;
            }
            if (IsScanSkipped)
            {
                Failed(new SiteUnavailableException());
                return;
            }
            if (IsServerSkipped)
            {
                Failed(new ServerException(ServerErrorType.Unknown, ModelTexts.Server_Unavailable));
                return;
            }

            // Full scans record the scan end, and changed runs refresh statistics, before
            // succeeding. A failure of that call is not fatal; the source's current statistics are
            // used instead. Unchanged incremental runs succeed at once.
            if (this._fullScan || _result.IsModified) // 完全に終わったら result を作る
            {
                var retOp = new DelegatingAsyncOperation<object>();
                SetCurrentOperation(retOp);

                retOp.AttachCompleted(
                    this._fullScan ? (IRxAsyncOperation<IPhotoUploadStatistics>)_source.SetSiteScanEnd(Priority) : _source.RefreshPhotoStatistics(Priority),
                    (op) =>
                    {
                        retOp.Succeeded(null);

                        if (op.Status == AsyncOperationStatus.Succeeded)
                        {
                            _result.Statistics = op.Result;
                        }
                        else
                        {
                            _result.Statistics = _source.PhotoStatistics;
                        }

                        Succeeded(_result);
                    }
                    );
                return;
            }
            else
            {
                _result.Statistics = _source.PhotoStatistics;
                Succeeded(_result);
            }
        }


        /// <summary>
        /// Only success advances to NextPhase; a failure or cancel is passed to retOp and the chain
        /// goes no further from here.
        /// </summary>
        protected virtual void BeginApplySiteFolders()
        {
            Phase = ImportSourceSyncPhase.ApplySiteFolders;

            var retOp = new DelegatingAsyncOperation<object>();
            SetCurrentOperation(retOp);
            retOp.AttachCompletedVoid(_source.ApplySiteFolders(false, Priority), (op) =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        retOp.Succeeded(null);
                        SyncUtil.SyncDebug("ApplySiteFolders", _source, "succeeded");
                        NextPhase(ImportSourceSyncPhase.ApplySiteFolders);
                        break;
                    case AsyncOperationStatus.Failed:
                        LogUtil.Info(Log, op.Error, "ApplySiteFolders failed. source={0}", _source);
                        retOp.Failed(op.Error);
                        break;
                    default:
                        retOp.Canceled();
                        break;
                }
            });
        }

        /// <summary>
        /// A refresh that succeeds while the site is not Ready is reported as
        /// SiteUnavailableException and does not advance.
        /// </summary>
        protected virtual void BeginRefreshStatus()
        {
            Phase = ImportSourceSyncPhase.RefreshStatus;

            var retOp = new DelegatingAsyncOperation<object>();
            SetCurrentOperation(retOp);
            retOp.AttachCompletedVoid(_source.RefreshStatus(Priority), (op) =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        if (_source.SiteStatus == SiteStatus.Ready)
                        {
                            retOp.Succeeded(null);
                            SyncUtil.SyncDebug("RefreshStatus", _source, "succeeded({0})", op.Result);
                            NextPhase(ImportSourceSyncPhase.RefreshStatus);
                        }
                        else
                        {
                            SyncUtil.SyncInfo("RefreshStatus", _source, "succeeded({0})", op.Result);
                            retOp.Failed(new SiteUnavailableException());
                        }
                        break;
                    case AsyncOperationStatus.Failed:
                        LogUtil.Info(Log, op.Error, "RefreshStatus failed. source={0}", _source);
                        retOp.Failed(op.Error);
                        break;
                    default:
                        retOp.Canceled();
                        break;
                }
            });
        }

        /// <summary>
        /// Returns false without starting anything when the service is unavailable, so NextPhase
        /// continues directly. A failure the run can survive is treated like success and advances
        /// the chain.
        /// </summary>
        protected virtual bool BeginApplyServerFolders()
        {
            if (Host.IsServerServiceAvailable == false)
                return false;
            Phase = ImportSourceSyncPhase.ApplyServerFolders;

            var retOp = new DelegatingAsyncOperation<object>();
            SetCurrentOperation(retOp);
            retOp.AttachCompletedVoid(_source.ApplyServerFolders(Priority), (op) =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        retOp.Succeeded(null);
                        SyncUtil.SyncDebug("SyncFoldersToServer", _source, "succeeded");
                        NextPhase(ImportSourceSyncPhase.ApplyServerFolders);
                        break;
                    case AsyncOperationStatus.Failed:
                        LogUtil.Info(Log, op.Error, "SyncFoldersToServer failed. source={0}", _source);
                        if (CanContinue(op.Error, "BeginApplyServerFolders") == false)
                        {
                            retOp.Failed(op.Error);
                        }
                        else
                        {
                            retOp.Succeeded(null);
                            NextPhase(ImportSourceSyncPhase.ApplyServerFolders);
                        }
                        break;
                    default:
                        retOp.Canceled();
                        break;
                }
            });
            return true;
        }

        /// <summary>
        /// Same contract as BeginApplyServerFolders. It reports ApplyServerFolders, the phase it
        /// sets, so NextPhase accepts its callback.
        /// </summary>
        protected virtual bool BeginDeleteServerFolders()
        {
            if (Host.IsServerServiceAvailable == false)
                return false;
            Phase = ImportSourceSyncPhase.ApplyServerFolders;

            var retOp = new DelegatingAsyncOperation<object>();
            SetCurrentOperation(retOp);
            retOp.AttachCompletedVoid(_source.DeleteServerFolders(Priority), (op) =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        retOp.Succeeded(null);
                        SyncUtil.SyncDebug("DeleteServerFolders", _source, "succeeded");
                        NextPhase(ImportSourceSyncPhase.ApplyServerFolders);
                        break;
                    case AsyncOperationStatus.Failed:
                        LogUtil.Info(Log, op.Error, "DeleteServerFolders failed. source={0}", _source);
                        if (CanContinue(op.Error, "BeginDeleteServerFolders") == false)
                        {
                            retOp.Failed(op.Error);
                        }
                        else
                        {
                            retOp.Succeeded(null);
                            NextPhase(ImportSourceSyncPhase.ApplyServerFolders);
                        }
                        break;
                    default:
                        retOp.Canceled();
                        break;
                }
            });
            return true;
        }

        /// <summary>
        /// Gated by BeginUpdateServer, so a refused server marks IsServerSkipped and NextPhase
        /// moves on. A failed source preparation is logged, and the chain advances anyway.
        /// </summary>
        protected virtual bool BeginPrepareSourceUpload()
        {
            if (BeginUpdateServer() == false)
                return false;
            Phase = ImportSourceSyncPhase.PrepareSourceUpload;

            var retOp = new DelegatingAsyncOperation<object>();
            SetCurrentOperation(retOp);
            retOp.AttachCompletedVoid(_source.PrepareUpload(Priority), (op) =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        retOp.Succeeded(null);
                        SyncUtil.SyncDebug("PrepareSourceUpload", _source, "succeeded");
                        NextPhase(ImportSourceSyncPhase.PrepareSourceUpload);
                        break;
                    case AsyncOperationStatus.Failed:
                        retOp.Succeeded(null);
                        LogUtil.Info(Log, op.Error, "PrepareSourceUpload failed. source={0}", _source);
                        NextPhase(ImportSourceSyncPhase.PrepareSourceUpload);
                        break;
                    default:
                        retOp.Canceled();
                        break;
                }
            });
            return true;
        }


        #endregion

        #endregion
    }
}
