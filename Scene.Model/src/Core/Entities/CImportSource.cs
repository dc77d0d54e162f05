/*
 * Models one import source: a snapshot of its database entity, a tree of source folders indexed by
 * id and by relative path, photo upload statistics, and a computed status. Each long-running job
 * (site folder apply, server folder apply and delete, status and statistics refresh, upload
 * preparation, synchronize) runs through its own executor class, which calls a virtual *Core
 * method that forwards to the IImportSourceHost. ModelHost adapts that host for the folders and
 * for ImportSourceSynchronizeLogic. Site events either update a known folder or queue a site
 * folder apply to discover an unknown one. The status is recomputed through the dispatcher after
 * syncs, site changes and download-flag changes. Folder maps and statistics are guarded by the
 * base class read/write lock, and single flags are written with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities.Impl;
using Scene.Model.Core.Entities.Logic;
using Scene.Model.Core.Logic.Sync.Photo;
using Scene.Model.Core.Site;
using Scene.Model.Site;
using Scene.Model.Core.Logic.Sync;
using Scene.Model.Server.Values;
using Scene.Model.Values;
using Scene.Model.Values.Requests;

namespace Scene.Model.Core.Entities
{
    /// <summary>
    /// Lines up the in-memory folder tree with the site and the server and reports progress; most
    /// public operations return an operation and complete later.
    /// </summary>
    public class CImportSource
        : CoreModelEntity, ISiteModelImportSource, IImportSourceRef
    {
        #region nested types
        /// <summary>
        /// Services the source forwards to. The Host property casts the constructor's host to this
        /// type, so that host must implement it.
        /// </summary>
        public interface IImportSourceHost : IHost
        {
            bool IsNetworkAvailable { get; }
            CAccount Account { get; }
            IRxAsyncOperation UpdateSource(int sourceId, ImportSourceUpdateRequest request, bool background, TaskPriority priority);
            IRxAsyncOperation<IPhotoUploadStatistics> GetSourcePhotoStatistics(int sourceId, TaskPriority priority);
            IRxAsyncOperation<IPhotoUploadStatistics> SetSourceScanEnd(int sourceId, TaskPriority priority);

            IRxAsyncOperation ApplySiteFolders(CImportSource source, CSourceFolder from, bool scanOnAdded, TaskPriority priority);
            IRxAsyncOperation ApplyServerFolders(CImportSource source, TaskPriority priority);
            IRxAsyncOperation DeleteServerFolders(CImportSource source, TaskPriority priority);
            IRxAsyncOperation PrepareUploadSourcePhotos(CImportSource source, TaskPriority priority);

            IRxAsyncOperation<CSourceFolder> AddFolder(CSourceFolder parent, ISiteFolderTree child, TaskPriority priority);

            /// <summary>
            /// Passed as the concurrency limit to ImportSourceSynchronizeLogic in SynchronizeCore.
            /// </summary>
            int MaxConcurrentFolderSync { get; }

            /// <summary>
            /// Called from UpdateStatusInModel only when the computed status differs from the
            /// stored one.
            /// </summary>
            void OnSourceStatusChanged(CImportSource source, SourceStatus status);

            IRxAsyncOperation UpdateFolder(int folderId, SourceFolderUpdateRequest request, TaskPriority priority);
            IRxAsyncOperation DeleteFolder(int folderId, TaskPriority priority);
            IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, ICollection<ISourceFolderFileRef> updated, ICollection<ISourceFolderFileRef> deleted, TaskPriority priority);
            IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, TaskPriority priority);
            IRxAsyncOperation<IPhotoSyncLogicResult> PopulateFolderPhotos(CSourceFolder folder, int max, TaskPriority priority);
            IRxAsyncOperation<IPhotoSyncLogicResult> UploadFolderPhotos(CSourceFolder folder, int max, TaskPriority priority);
            IRxAsyncOperation<IPhotoSyncLogicResult> DownloadFolderPhotos(CSourceFolder folder, TaskPriority priority);
            IRxAsyncOperation<int> PrepareUploadFolderPhotos(CSourceFolder folder, TaskPriority priority);

            IRxAsyncOperation<bool> QueryFolderExistsInServer(CSourceFolder folder, TaskPriority priority);
            IRxAsyncOperation<IList<int>> ExcludeFolderScan(CSourceFolder folder, TaskPriority priority);
            IRxAsyncOperation<IList<int>> IncludeFolderScan(CSourceFolder folder, bool recursively, TaskPriority priority);
            IRxAsyncOperation<IPhotoUploadStatistics> GetFolderPhotoStatistics(int folderId, TaskPriority priority);
        }

        /// <summary>
        /// FullScan and ResetScan both walk the whole tree with ScanFolderIterator and run the
        /// logic with fullScan true. DiffScan visits only the folder ids queued for it. A waiting
        /// ResetScan absorbs every other request in SynchronizeExecutor.
        /// </summary>
        public enum ScanMode
        {
            FullScan = 0,
            DiffScan = 1,
            ResetScan = 2,
        }

        /// <summary>
        /// Adapter handed to every CSourceFolder and to ImportSourceSynchronizeLogic. Most members
        /// forward to the owner's Host. The exclude and include calls add completion hooks, and
        /// RequestScan queues a diff scan on the owner.
        /// </summary>
        protected class ModelHost : CSourceFolder.ISourceFolderHost, ImportSourceSynchronizeLogic.IHost
        {
            private readonly CImportSource _owner;

            public ModelHost(CImportSource owner)
            {
                _owner = owner;
            }

            public IRxAsyncOperation UpdateFolder(int folderId, SourceFolderUpdateRequest request, TaskPriority priority)
            {
                return _owner.Host.UpdateFolder(folderId, request, priority);
            }

            public IRxAsyncOperation DeleteFolder(int folderId, TaskPriority priority)
            {
                return _owner.Host.DeleteFolder(folderId, priority);
            }

            public IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, ICollection<ISourceFolderFileRef> updated, ICollection<ISourceFolderFileRef> deleted, TaskPriority priority)
            {
                return _owner.Host.ScanFolderPhotos(folder, updated, deleted, priority);
            }

            public IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, TaskPriority priority)
            {
                return _owner.Host.ScanFolderPhotos(folder, priority);
            }

            public IRxAsyncOperation<IPhotoSyncLogicResult> PopulateFolderPhotos(CSourceFolder folder, int max, TaskPriority priority)
            {
                return _owner.Host.PopulateFolderPhotos(folder, max, priority);
            }

            public IRxAsyncOperation<IPhotoSyncLogicResult> UploadFolderPhotos(CSourceFolder folder, int max, TaskPriority priority)
            {
                return _owner.Host.UploadFolderPhotos(folder, max, priority);
            }

            public IRxAsyncOperation<int> PrepareUploadFolderPhotos(CSourceFolder folder, TaskPriority priority)
            {
                return _owner.Host.PrepareUploadFolderPhotos(folder, priority);
            }

            public IRxAsyncOperation<bool> QueryFolderExistsInServer(CSourceFolder folder, TaskPriority priority)
            {
                return _owner.Host.QueryFolderExistsInServer(folder, priority);
            }

            /// <summary>
            /// Exposed under the name DownloadPhotos, but forwards to the host's
            /// DownloadFolderPhotos.
            /// </summary>
            public IRxAsyncOperation<IPhotoSyncLogicResult> DownloadPhotos(CSourceFolder folder, TaskPriority priority)
            {
                return _owner.Host.DownloadFolderPhotos(folder, priority);
            }

            public IModelDispatcher Dispatcher
            {
                get { return _owner.Host.Dispatcher; }
            }

            public IRxAsyncOperation<IList<int>> ExcludeFolderScan(CSourceFolder folder, TaskPriority priority)
            {
                // The hook acts only on success: onFolderExcluded drops the returned ids from a
                // pending diff scan and refreshes the statistics.
                var op = _owner.Host.ExcludeFolderScan(folder, priority);
                op.Completed += () =>
                    {
                        if (op.Status == AsyncOperationStatus.Succeeded)
                            _owner.onFolderExcluded(op.Result);
                    };
                return op;
            }

            public IRxAsyncOperation<IList<int>> IncludeFolderScan(CSourceFolder folder, bool recursively, TaskPriority priority)
            {
                // On success, each returned folder id that is still in the tree asks for its own
                // scan through onFolderIncluded.
                var op = _owner.Host.IncludeFolderScan(folder, recursively, priority);
                op.Completed += () =>
                    {
                        if (op.Status == AsyncOperationStatus.Succeeded)
                            _owner.onFolderIncluded(op.Result);
                    };
                return op;
            }

            public IRxAsyncOperation<IPhotoUploadStatistics> GetFolderPhotoStatistics(int folderId, TaskPriority priority)
            {
                return _owner.Host.GetFolderPhotoStatistics(folderId, priority);
            }

            /// <summary>
            /// Adds the folder to a waiting diff scan but does not start the executor. Then it asks
            /// the account client to synchronize with fullScan false.
            /// </summary>
            public void RequestScan(CSourceFolder folder)
            {
                _owner._synchronize.ScanFolder(folder.Id);
                _owner.RequestScanToClient(false);
            }

            /// <summary>
            /// True only when the account is authorized and the network is available.
            /// </summary>
            public bool IsServerServiceAvailable
            {
                get
                {
                    return _owner.Host.Account.IsAuthorized
                        && _owner.Host.IsNetworkAvailable;
                }
            }

            /// <summary>
            /// True only once the site folder executor has recorded a successful apply from the
            /// root.
            /// </summary>
            public bool IsSiteApplied
            {
                get { return _owner._siteFolderApply.Status == FolderSyncStatus.Sync; }
            }

            /// <summary>
            /// True once a server folder apply has succeeded; a later failure does not clear it.
            /// </summary>
            public bool IsServerApplied
            {
                get { return _owner._serverFolderApply.Status == FolderSyncStatus.Sync; }
            }

            /// <summary>
            /// The account client decides whether an error still lets the sync continue.
            /// </summary>
            public bool CanContinueSynchronize(Exception error)
            {
                return _owner.Host.Account.Client.CanContinueSynchronize(error);
            }

            public bool IsQuotaLimited
            {
                get { return _owner.Host.Account.IsQuotaLimited; }
            }
        }

        /// <summary>
        /// Routes updates queued by TryUpdate (Changed or Reset) back into UpdateInModel, passing
        /// the changed property names along.
        /// </summary>
        private class Updator : ModelUpdator<CImportSource, DbImportSource>
        {
            public Updator(CImportSource owner)
                : base(owner)
            {
            }

            /// <summary>
            /// A null properties set means a full reload, and an empty set means nothing to notify;
            /// UpdateInModel handles both cases.
            /// </summary>
            protected override void Update(DbImportSource entity, HashSet<string> properties)
            {
                _owner.UpdateInModel(entity, properties);
            }
        }

        /// <summary>
        /// Single-instance wrapper around RefreshStatusCore. A failure is only logged, and the
        /// status stays as it was.
        /// </summary>
        private class RefreshStatusExecutor : SingleAsyncExecutor<SourceStatus>
        {
            private readonly CImportSource _owner;

            public RefreshStatusExecutor(CImportSource owner)
                : base(false)
            {
                _owner = owner;
            }

            protected override IRxAsyncOperation<SourceStatus> DoBegin(TaskPriority priority, out object state)
            {
                state = null;
                // The result is the status computed on the dispatcher once the site accessor has
                // refreshed.
                return _owner.RefreshStatusCore(priority);
            }

            protected override void OnCompleted(IRxAsyncOperation<SourceStatus> op, object state)
            {
                base.OnCompleted(op, state);

                if (op.Status == AsyncOperationStatus.Failed)
                    Log.Info(op.Error, "RefreshStatus failed. {0}", _owner);
            }
        }

        /// <summary>
        /// Single-instance wrapper around RefreshPhotoStatisticsCore; failures are only logged.
        /// </summary>
        private class RefreshPhotoStatisticsExecutor : SingleAsyncExecutor<IPhotoUploadStatistics>
        {
            private readonly CImportSource _owner;

            public RefreshPhotoStatisticsExecutor(CImportSource owner)
                : base(false)
            {
                _owner = owner;
            }

            protected override IRxAsyncOperation<IPhotoUploadStatistics> DoBegin(TaskPriority priority, out object state)
            {
                state = null;
                return _owner.RefreshPhotoStatisticsCore(priority);
            }

            protected override void OnCompleted(IRxAsyncOperation<IPhotoUploadStatistics> op, object state)
            {
                base.OnCompleted(op, state);

                if (op.Status == AsyncOperationStatus.Failed)
                    Log.Info(op.Error, "RefreshPhotoStatistics failed. {0}", _owner);
            }
        }

        /// <summary>
        /// Keeps an ordered queue of pending synchronize requests and merges compatible ones, so
        /// that repeated requests share one operation. DoBegin takes the head of the queue and runs
        /// SynchronizeCore. OnCompleted starts the next run while requests remain. Every access to
        /// _waiting is made under lock(this).
        /// </summary>
        private class SynchronizeExecutor : SingleAsyncExecutor<IPhotoSyncResult>
        {
            /// <summary>
            /// One pending request. Callers get Operation before the run starts, and DoBegin later
            /// attaches the real sync to it.
            /// </summary>
            private class State
            {
                public readonly ScanMode Mode;
                /// <summary>
                /// Mutable so that merging can clear it: once any merged request wants more than
                /// deletions, the whole state runs the full work.
                /// </summary>
                public bool DeleteOnly;
                public readonly UncancelableDelegatingAsyncOperation<IPhotoSyncResult> Operation
                    = new UncancelableDelegatingAsyncOperation<IPhotoSyncResult>(false, true);
                /// <summary>
                /// Used only by DiffScan states. The ids become the FoldersIterator input when the
                /// state runs.
                /// </summary>
                public readonly HashSet<int> FolderIds = new HashSet<int>();

                public State(ScanMode mode, bool deleteOnly)
                {
                    Mode = mode;
                    DeleteOnly = deleteOnly;
                }

                /// <summary>
                /// A waiting ResetScan accepts any mode; otherwise the modes must be equal.
                /// Example: a waiting DiffScan state gets TryMerge(FullScan, …) and returns false,
                /// so the caller queues a new state; TryMerge(DiffScan, false, 7) adds 7 and clears
                /// DeleteOnly. A reset state records no ids because it scans everything.
                /// </summary>
                public bool TryMerge(ScanMode mode, bool deleteOnly, int? folderId)
                {
                    if (Mode != ScanMode.ResetScan && Mode != mode)
                        return false;

                    if (!deleteOnly)
                        DeleteOnly = false;

                    if (Mode == ScanMode.DiffScan && folderId != null)
                        FolderIds.Add(folderId.Value);

                    return true;
                }

                public override string ToString()
                {
                    return "Synchronize[mode=" + Mode
                        + ", deleteOnly=" + DeleteOnly
                        + ", folders=" + string.Join(",", FolderIds)
                        + "]";
                }
            }

            private readonly CImportSource _owner;
            private readonly List<State> _waiting = new List<State>();

            public SynchronizeExecutor(CImportSource owner)
                : base(false)
            {
                _owner = owner;
            }

            /// <summary>
            /// Empties the queue under the lock, then cancels the dropped operations outside it and
            /// cancels or aborts the running one. Returns true when nothing was running, or when
            /// the running operation is already complete after the cancel.
            /// </summary>
            public bool CancelAll()
            {
                State[] cancels;
                IRxAsyncOperation cur;
                lock (this)
                {
                    cancels = _waiting.ToArray();
                    _waiting.Clear();
                    cur = Current;
                }

                foreach (var c in cancels)
                    c.Operation.Canceled();
                if (cur == null)
                    return true;

                RxTypeUtil.SafeCancelOrAbort(cur);
                return cur.Status.IsCompleted();
            }

            /// <summary>
            /// Null when idle, or when the running operation does not provide
            /// IProvidesImportSourceSyncPhase. calcNewStatus maps the phase to a SourceStatus.
            /// </summary>
            public ImportSourceSyncPhase? CurrentPhase
            {
                get
                {
                    var op = Current;
                    if (op == null)
                        return null;

                    var provPhase = op.GetService<IProvidesImportSourceSyncPhase>();
                    if (provPhase == null)
                        return null;

                    return provPhase.Phase;
                }
            }

            public bool IsWaiting
            {
                get
                {
                    lock (this)
                    {
                        return _waiting.Count > 0;
                    }
                }
            }

            /// <summary>
            /// Merges into the first waiting state that accepts a DiffScan. A waiting ResetScan
            /// also accepts one and records no id. If none accepts, a new DiffScan state with this
            /// id is appended. Nothing is started here.
            /// </summary>
            public void ScanFolder(int folderId)
            {
                lock (this)
                {
                    var exist = _waiting.FirstOrDefault(s => s.TryMerge(ScanMode.DiffScan, false, folderId));
                    if (exist != null)
                        return;

                    exist = new State(ScanMode.DiffScan, false);
                    exist.FolderIds.Add(folderId);
                    _waiting.Add(exist);
                }
            }

            /// <summary>
            /// Touches only the first waiting DiffScan state. The state is dropped and its
            /// operation canceled only when no ids remain. Example: state {3,5}: cancel 3 leaves
            /// {5}; cancel 5 empties it, so it is removed and canceled. A DiffScan state queued
            /// with no ids is removed by any call.
            /// </summary>
            public void CancelScanFolder(int folderId)
            {
                State scan;
                lock (this)
                {
                    scan = _waiting.FirstOrDefault(s => s.Mode == ScanMode.DiffScan);
                    if (scan == null)
                        return;

                    scan.FolderIds.Remove(folderId);
                    if (scan.FolderIds.Count > 0)
                        return;
                    _waiting.Remove(scan);
                }

                scan.Operation.Canceled();
            }

            /// <summary>
            /// Does nothing if a reset is already waiting. Otherwise the whole queue is replaced by
            /// one reset state. Because false is passed in, that state is never delete-only. The
            /// superseded operations are canceled outside the lock rather than merged.
            /// </summary>
            public void ResetScan()
            {
                IList<State> cancels = null;
                lock (this)
                {
                    if (_waiting.Any(s => s.Mode == ScanMode.ResetScan))
                        return;
                    unsafeClearAndResetScan(false, out cancels);
                }
                if (cancels != null)
                {
                    foreach (var c in cancels)
                        c.Operation.Canceled();
                }
            }

            /// <summary>
            /// Enqueues or merges without starting a run; the returned operation completes when the
            /// state is eventually run.
            /// </summary>
            public IRxAsyncOperation<IPhotoSyncResult> Queue(ScanMode scan, bool deleteOnly, TaskPriority priority)
            {
                var state = queueImpl(scan, deleteOnly);
                return state.Operation;
            }

            /// <summary>
            /// Same as Queue, but then calls Begin so the executor starts if it is idle.
            /// </summary>
            public IRxAsyncOperation<IPhotoSyncResult> Execute(ScanMode scan, bool deleteOnly, TaskPriority priority)
            {
                var state = queueImpl(scan, deleteOnly);
                
                Begin(priority);

                return state.Operation;
            }

            /// <summary>
            /// ResetScan merges into a waiting reset or else clears the queue into a new one. Other
            /// modes merge into the first waiting state that accepts them, a waiting reset
            /// included, or else are appended. Operations displaced by a reset are canceled after
            /// the lock is released.
            /// </summary>
            private State queueImpl(ScanMode scan, bool deleteOnly)
            {
                State state;
                IList<State> cancels = null;
                lock (this)
                {
                    if (scan == ScanMode.ResetScan)
                    {
                        state = _waiting.FirstOrDefault(s => s.Mode == ScanMode.ResetScan);
                        if (state != null)
                        {
                            state.TryMerge(scan, deleteOnly, null);
                        }
                        else
                        {
                            state = unsafeClearAndResetScan(deleteOnly, out cancels);
                        }
                    }
                    else
                    {
                        state = _waiting.FirstOrDefault(s => s.TryMerge(scan, deleteOnly, null));
                        if (state == null)
                        {
                            state = new State(scan, deleteOnly);
                            _waiting.Add(state);
                        }
                    }
                }

                if (cancels != null)
                {
                    foreach (var c in cancels)
                        c.Operation.Canceled();
                }
                return state;
            }

            /// <summary>
            /// Caller must hold lock(this). The new reset state stays delete-only only if requested
            /// and every waiting state was delete-only. Example: waiting [Diff(deleteOnly=true),
            /// Full(false)] plus request true gives a reset with false. The displaced states go out
            /// for canceling; the out value is null when the queue was empty.
            /// </summary>
            private State unsafeClearAndResetScan(bool deleteOnly, out IList<State> toCancelOrNull)
            {
                foreach (var s in _waiting)
                {
                    if (!s.DeleteOnly)
                        deleteOnly = false;
                }

                var state = new State(ScanMode.ResetScan, deleteOnly);
                if (_waiting.Count > 0)
                    toCancelOrNull = _waiting.ToArray();
                else
                    toCancelOrNull = null;
                _waiting.Clear();
                _waiting.Add(state);

                return state;
            }

            /// <summary>
            /// Takes the head of the queue. If the queue is empty, a fresh DiffScan with no folder
            /// ids is run; its FoldersIterator yields nothing. Returning the state's own Operation
            /// means callers who got it from Queue see this run's result.
            /// </summary>
            protected override IRxAsyncOperation<IPhotoSyncResult> DoBegin(TaskPriority priority, out object state)
            {
                State cur;
                lock (this)
                {
                    if (_waiting.Count > 0)
                    {
                        cur = _waiting[0];
                        _waiting.RemoveAt(0);
                    }
                    else
                    {
                        cur = new State(ScanMode.DiffScan, false);
                    }
                }

                state = cur;

                // Applies the priority of this run to an operation that callers may have received
                // at a different priority.
                var changePriority = cur.Operation.GetService<ISupportChangePriority>();
                if (changePriority != null)
                    changePriority.ChangePriority(priority, false);

                var op = _owner.SynchronizeCore(cur.Mode, cur.DeleteOnly, cur.FolderIds, priority);
                cur.Operation.Attach(op);

                return cur.Operation;
            }

            /// <summary>
            /// After each run: log a failure, run again at High priority if more states are
            /// waiting, and recompute the status through the dispatcher.
            /// </summary>
            protected override void OnCompleted(IRxAsyncOperation<IPhotoSyncResult> op, object state)
            {
                base.OnCompleted(op, state);

                if (op.Status == AsyncOperationStatus.Failed)
                    Log.Info(op.Error, "Synchronize failed. {0}", _owner);

                if (IsWaiting)
                    Begin(TaskPriority.High);

                _owner.BeginUpdateStatus();
            }
        }

        /// <summary>
        /// Stored as an int in the executors so writes can go through Interlocked.Exchange.
        /// </summary>
        private enum FolderSyncStatus
        {
            Unknown, Sync, Error
        }

        /// <summary>
        /// Queues relative paths whose folders should be re-read from the site, collapsing entries
        /// that cover one another. Each run pops one entry, resolves its folder and calls
        /// ApplySiteFoldersCore. Status records whether an apply from the root has succeeded or
        /// failed.
        /// </summary>
        private class ApplySiteFoldersExecutor : SingleAsyncExecutor<CSourceFolder>
        {
            private int _status;
            private readonly CImportSource _owner;

            #region FolderEntry
            private class FolderEntry
            {
                public string RelativePath;
                public bool ScanOnAdded;
                public readonly UncancelableDelegatingAsyncOperation<CSourceFolder> Operation;

                public FolderEntry(string relativePath, bool scanOnAdded)
                {
                    RelativePath = relativePath;
                    ScanOnAdded = scanOnAdded;
                    Operation = new UncancelableDelegatingAsyncOperation<CSourceFolder>(false, true);
                }
            }
            #endregion

            /// <summary>
            /// Order matters: DoBegin always takes the first entry.
            /// </summary>
            private readonly LinkedList<FolderEntry> _folders = new LinkedList<FolderEntry>();

            public ApplySiteFoldersExecutor(CImportSource owner)
                : base(false)
            {
                _owner = owner;
            }

            public bool IsWaiting
            {
                get
                {
                    lock (this)
                    {
                        return _folders.Count > 0;
                    }
                }
            }

            public IRxAsyncOperation BeginApplyAll(bool scanOnAdded, TaskPriority priority)
            {
                return BeginApply("/", scanOnAdded, priority);
            }

            /// <summary>
            /// If a queued path equals the new one or is its ancestor, the new request is already
            /// covered. If the new path is an ancestor of a queued one, that entry widens to the
            /// new path. Example: queued "/a/b", apply "/a" turns the entry into "/a"; a later
            /// "/a/b/c" is covered by it. scanOnAdded is only ever turned on by a merge. Covered
            /// callers share the entry's operation.
            /// </summary>
            public IRxAsyncOperation BeginApply(string relativePath, bool scanOnAdded, TaskPriority priority)
            {
                IRxAsyncOperation op = null;
                lock (this)
                {
                    FolderEntry folder = null;
                    for (var cur = _folders.First; cur != null; cur = cur.Next)
                    {
                        folder = cur.Value;
                        if (pathStartsWith(relativePath, folder.RelativePath))
                        {
                            break; // no need to update
                        }

                        if (pathStartsWith(folder.RelativePath, relativePath))
                        {
                            folder.RelativePath = relativePath;
                            break;
                        }

                        folder = null; // continue finding
                    }

                    if (folder == null)
                    {
                        folder = new FolderEntry(relativePath, scanOnAdded);
                        _folders.AddLast(folder);
                    }
                    else if (scanOnAdded)
                    {
                        folder.ScanOnAdded = true;
                    }

                    op = folder.Operation;
                }

                // Raises the priority of a shared operation, then calls Begin.
                var changePriority = op.GetService<ISupportChangePriority>();
                if (changePriority != null)
                    changePriority.ChangePriority(priority, false);
                Begin(priority);
                return op;
            }

            /// <summary>
            /// Ordinal prefix test on path segments: the path must equal the prefix, or continue
            /// with '/'. Example: ("/a/b", "/a") is true; ("/ab", "/a") is false.
            /// </summary>
            private bool pathStartsWith(string path, string prefix)
            {
                if (!path.StartsWith(prefix, StringComparison.Ordinal))
                    return false;

                if (path.Length == prefix.Length)
                    return true;

                return path[prefix.Length] == '/';
            }

            /// <summary>
            /// Pops entries until one resolves. With no entry left, it applies from the root with a
            /// fresh operation that no caller holds. A null path means the root. A path no longer
            /// in the tree has its operation canceled, and the loop tries the next entry. The
            /// chosen folder becomes the state for OnCompleted.
            /// </summary>
            protected override IRxAsyncOperation<CSourceFolder> DoBegin(TaskPriority priority, out object state)
            {
                UncancelableDelegatingAsyncOperation<CSourceFolder> op;
                bool scanOnAdded;
                CSourceFolder folder;
                for (;;)
                {
                    op = null;
                    scanOnAdded = false;
                    string folderPath = null;

                    lock (this)
                    {
                        var first = _folders.First;
                        if (first != null)
                        {
                            var f = first.Value;
                            folderPath = f.RelativePath;
                            scanOnAdded = f.ScanOnAdded;
                            op = f.Operation;
                            _folders.Remove(first);
                        }
                    }

                    if (op == null)
                    {
                        folder = _owner.Root;
                        op = new UncancelableDelegatingAsyncOperation<CSourceFolder>(false);
                        break;
                    }

                    if (folderPath == null)
                    {
                        folder = _owner.Root;
                        break;
                    }

                    folder = _owner.GetFolderByRelativePath(folderPath);
                    if (folder != null)
                        break;

                    op.Canceled();
                }
                
                state = folder;

                // When the core apply succeeds, the operation completes with the folder that was
                // applied.
                op.AttachSucceededVoid(_owner.ApplySiteFoldersCore(folder, scanOnAdded, priority),
                    () => op.Succeeded(folder));

                return op;
            }

            /// <summary>
            /// Runs after every apply. Until the root apply has an outcome, each completion
            /// refreshes the statistics. The executor restarts at Low priority while entries wait.
            /// A root success or failure sets Status. A failed subfolder with ModelDeletedException
            /// returns before onSiteOpFailed. A null state on failure is handled like the root.
            /// Canceled completions change nothing.
            /// </summary>
            protected override void OnCompleted(IRxAsyncOperation<CSourceFolder> op, object state)
            {
                base.OnCompleted(op, state);

                if (Status == FolderSyncStatus.Unknown)
                    _owner.RefreshPhotoStatistics(TaskPriority.High);

                if (IsWaiting)
                    Begin(TaskPriority.Low);

                var folder = state as CSourceFolder;
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        if (folder != null)
                        {
                            if (folder.IsRoot)
                            {
                                SyncUtil.SyncDebug("ImportSource-SyncSite", _owner, "succeeded");
                                Status = FolderSyncStatus.Sync;
                            }
                            else
                            {
                                SyncUtil.SyncDebug("ImportSource-SyncFolder", folder, "succeeded");
                            }
                        }
                        _owner.onSiteOpSucceeded();
                        break;
                    case AsyncOperationStatus.Failed:
                        if (folder != null && !folder.IsRoot)
                        {
                            Log.Info(op.Error, "Failed to sync site folders. {0}, Path={1}", _owner, folder.Path);
                            if (op.Error is ModelDeletedException)
                                return;
                        }
                        else
                        {
                            Log.Info(op.Error, "Failed to sync site folders. {0}", _owner);
                            Status = FolderSyncStatus.Error;
                        }
                        _owner.onSiteOpFailed(op.Error);
                        break;
                }
            }

            /// <summary>
            /// Written with Interlocked, read plainly. IsSiteApplied and GetFolderTree read it;
            /// UpdateInModel resets it to Unknown when the source path moves.
            /// </summary>
            public FolderSyncStatus Status
            {
                get { return (FolderSyncStatus)_status; }
                set { Interlocked.Exchange(ref _status, (int)value); }
            }
        }

        /// <summary>
        /// Runs the server folder apply. Every completion clears IsPhotoDownloading. A failure sets
        /// Error only while the status is still Unknown, so Sync survives later failures.
        /// </summary>
        private class ApplyServerFoldersExecutor : SingleAsyncExecutor
        {
            private readonly CImportSource _owner;
            private int _status;

            public ApplyServerFoldersExecutor(CImportSource owner)
                : base(false)
            {
                _owner = owner;
            }

            protected override IRxAsyncOperation DoBeginVoid(TaskPriority priority, out object state)
            {
                state = null;
                return _owner.SyncServerFoldersCore(priority);
            }

            protected override void OnCompleted(IRxAsyncOperation<object> op, object state)
            {
                base.OnCompleted(op, state);

                // Clearing the flag only acts when it was set: the account reloads and the status
                // is recomputed.
                _owner.IsPhotoDownloading = false;

                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        Status = FolderSyncStatus.Sync;
                        break;
                    case AsyncOperationStatus.Failed:
                        Log.Info(op.Error, "Failed to sync server folders. {0}", _owner);
                        if (Status == FolderSyncStatus.Unknown)
                            Status = FolderSyncStatus.Error;
                        break;
                }
            }

            public FolderSyncStatus Status
            {
                get { return (FolderSyncStatus)_status; }
                set { Interlocked.Exchange(ref _status, (int)value); }
            }
        }

        /// <summary>
        /// Runs the server folder delete. After a success it runs once more at Low priority if the
        /// base reports that a request was skipped while it was busy; failures are only logged.
        /// </summary>
        private class DeleteServerFoldersExecutor : SingleAsyncExecutor
        {
            private readonly CImportSource _owner;

            public DeleteServerFoldersExecutor(CImportSource owner)
                : base(false)
            {
                _owner = owner;
            }

            protected override IRxAsyncOperation DoBeginVoid(TaskPriority priority, out object state)
            {
                state = null;
                return _owner.DeleteServerFoldersCore(priority);
            }

            protected override void OnCompleted(IRxAsyncOperation<object> op, object state)
            {
                base.OnCompleted(op, state);

                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        if (IsRequestSkipped)
                            Begin(TaskPriority.Low);
                        return;
                    case AsyncOperationStatus.Failed:
                        Log.Info(op.Error, "Failed to delete server folders. {0}", _owner);
                        return;
                }
            }
        }

        /// <summary>
        /// Single-instance wrapper around PrepareUploadCore; failures are only logged.
        /// </summary>
        private class PrepareUploadExecutor : SingleAsyncExecutor
        {
            private readonly CImportSource _owner;

            public PrepareUploadExecutor(CImportSource owner)
                : base(false)
            {
                _owner = owner;
            }

            protected override IRxAsyncOperation DoBeginVoid(TaskPriority priority, out object state)
            {
                state = null;
                return _owner.PrepareUploadCore(priority);
            }

            protected override void OnCompleted(IRxAsyncOperation<object> op, object state)
            {
                base.OnCompleted(op, state);

                if (op.Status == AsyncOperationStatus.Failed)
                    Log.Info(op.Error, "PrepareUpload failed. folder={0}", _owner);
            }
        }

        /// <summary>
        /// Iterates a fixed list of folder ids for a diff scan. The ids are copied at construction,
        /// so later changes to the caller's collection do not affect it. A null or DbNull
        /// collection gives an empty iterator.
        /// </summary>
        protected class FoldersIterator : ISourceFolderIterator
        {
            private readonly CImportSource _owner;
            private readonly int[] _folderIds;
            private int _index = -1;

            public FoldersIterator(CImportSource owner, ICollection<int> folderIds)
            {
                _owner = owner;
                if (RxTypeUtil.IsNullOrDbNull(folderIds))
                {
                    _folderIds = EmptyArrays<int>.Instance;
                }
                else
                {
                    _folderIds = folderIds.ToArray();
                }
            }

            /// <summary>
            /// Skips ids that are no longer in the tree and folders marked Excluded. Returns null
            /// past the end, and again on every later call.
            /// </summary>
            public CSourceFolder Next()
            {
                CSourceFolder folder;
                do
                {
                    _index += 1;
                    if (_index >= _folderIds.Length)
                        return null;

                    folder = _owner.GetFolderById(_folderIds[_index]);
                }
                while (folder == null || folder.ScanType == FolderScanType.Excluded);

                return folder;
            }
        }

        /// <summary>
        /// Walks the live tree for a full or reset scan. The root comes first. The _processed set
        /// makes each folder come back at most once, and folders whose ScanType is Excluded are
        /// never returned. Folders added while the walk is running can still be reached.
        /// </summary>
        protected class ScanFolderIterator : ISourceFolderIterator
        {
            private readonly CSourceFolder _root;
            private CSourceFolder _next;
            private readonly HashSet<int> _processed = new HashSet<int>();

            public ScanFolderIterator(CSourceFolder root)
            {
                _root = root;
                _next = root;
                _processed.Add(root.Id);
            }

            /// <summary>
            /// Returns the prepared folder and computes its successor at once. When nothing follows
            /// from the current position, the search restarts from the root so that folders added
            /// elsewhere are still found. Returns null once a search finds nothing new.
            /// </summary>
            public CSourceFolder Next()
            {
                if (_next == null)
                    return null;

                _processed.Add(_next.Id);

                var ret = _next;
                _next = findNext(_next);
                if (_next == null)
                    _next = findNext(_root);

                return ret;
            }

            /// <summary>
            /// Tries the first child first. An excluded or already-seen child is descended into, so
            /// its own descendants are still tried. After that it goes up the ancestors and returns
            /// the first new, non-excluded child at any level. Each folder's Children is read under
            /// that folder's read lock, which is released before recursing.
            /// </summary>
            private CSourceFolder findNext(CSourceFolder current)
            {
                current.BeginRead();
                CSourceFolder n;
                try
                {
                    n = current.Children.FirstOrDefault();
                }
                finally
                {
                    current.EndRead();
                }

                if (n != null)
                {
                    if (_processed.Add(n.Id) && n.ScanType != FolderScanType.Excluded)
                        return n;
                    n = findNext(n);
                    if (n != null)
                        return n;
                }

                for (var p = current.Parent; p != null; p = p.Parent)
                {
                    p.BeginRead();
                    try
                    {
                        foreach (var c in p.Children)
                        {
                            if (_processed.Add(c.Id) && c.ScanType != FolderScanType.Excluded)
                                return c;
                        }
                    }
                    finally
                    {
                        p.EndRead();
                    }
                }
                return null;
            }
        }
        #endregion

        #region Update*

        /// <summary>
        /// Rejects the same instance, and entities with a different SysId. Null properties queue a
        /// full reset; otherwise a set of changed names. True means the update was queued.
        /// </summary>
        internal bool TryUpdate(DbImportSource source, ICollection<string> properties)
        {
            if (source == _source)
                return false;
            if (source.SysId != _source.SysId)
                return false;

            if (properties != null)
                _sourceUpdate.Changed(source, properties);
            else
                _sourceUpdate.Reset(source);
            return true;
        }

        /// <summary>
        /// Swaps in the new entity under the write lock. A null set (full reload) resets both lazy
        /// property maps and checks the path. An empty set sends no notification. Otherwise derived
        /// names are added: DefaultScan adds IsDefaultScan, LastScanDate adds IsScanCompleted. This
        /// adds to the caller's set. Notifications go out after the lock is released.
        /// </summary>
        protected virtual void UpdateInModel(DbImportSource newEntity, HashSet<string> properties)
        {
            var notifyChanged = true;
            BeginWrite();
            try
            {
                Interlocked.Exchange(ref _source, newEntity);

                var checkFolders = false;
                if (properties == null)
                {
                    _localProperties.Reset();
                    _serverProperties.Reset();
                    checkFolders = true;
                }
                else if (properties.Count == 0)
                {
                    notifyChanged = false;
                }
                else
                {
                    if (properties.Contains("LocalProperty"))
                        _localProperties.Reset();

                    if (properties.Contains("ClientProperty"))
                        _serverProperties.Reset();

                    if (properties.Contains("DefaultScan"))
                        properties.Add("IsDefaultScan");

                    if (properties.Contains("LastScanDate"))
                        properties.Add("IsScanCompleted");

                    if (properties.Contains("Path"))
                        checkFolders = true;
                }

                // If the site's full path no longer matches the entity path, the site tree must be
                // applied again from scratch. Resetting the status to Unknown also makes
                // GetFolderTree reload.
                if (checkFolders && _root.Site != null
                    && !string.Equals(_root.Site.FullPath, _source.Path, StringComparison.Ordinal))
                {
                    _siteFolderApply.Status = FolderSyncStatus.Unknown;
                    _root.ResetSite(true);
                }
            }
            finally
            {
                EndWrite();
            }

            if (notifyChanged)
                _sourceUpdate.NotifyChanged(properties);
        }
        #endregion

        /// <summary>
        /// IsScanCompleted also depends on the statistics, which change without an entity update.
        /// When their completeness has flipped since the last notification, the name is added
        /// unless it is already present. The last value starts at true, so a first incomplete
        /// result notifies.
        /// </summary>
        protected override void NotifyPropertiesChangedInModel(IPropertyNames properties)
        {
            var isCompleted = _photoStatistics.IsCompleted;
            if (_lastPhotoStatisticsCompleted != isCompleted
                && !properties.Contains("IsScanCompleted"))
            {
                _sourceUpdate.NotifyChanged("IsScanCompleted");
            }
            _lastPhotoStatisticsCompleted = isCompleted;

            base.NotifyPropertiesChangedInModel(properties);
        }

        /// <summary>
        /// Builds the subtree recursively and registers each folder in both maps. It is called only
        /// from the constructor, before the object is shared, so it takes no lock.
        /// </summary>
        private void initChildFolders(CSourceFolder parent, IList<DbSourceFolder> folders)
        {
            foreach (var childRaw in folders)
            {
                var child = new CSourceFolder(_modelHost, this, parent, childRaw);
                parent.AddChild(child, true);

                _pathToFolder[child.RelativePath] = child;
                _idToFolder[child.Id] = child;

                var children = childRaw.Children;
                if (children != null)
                    initChildFolders(child, children);
            }
        }

        /// <summary>
        /// Does nothing for the instance already registered (the return still passes through
        /// EndWrite, and nothing is notified). A different instance with the same id has its old
        /// path entry removed, so a moved folder does not leave a stale path.
        /// </summary>
        internal void OnFolderAdded(CSourceFolder folder)
        {
            BeginWrite();
            try
            {
                CSourceFolder old;
                if (_idToFolder.TryGetValue(folder.Id, out old))
                {
                    if (old == folder)
                        return;
                    _pathToFolder.Remove(old.RelativePath);
                }

                _pathToFolder[folder.RelativePath] = folder;
                _idToFolder[folder.Id] = folder;
            }
            finally
            {
                EndWrite();
            }

            _sourceUpdate.NotifyChanged("FolderCount");
            _sourceUpdate.NotifyChanged("Folders");
        }

        /// <summary>
        /// Drops the folder and its whole subtree from both maps, then notifies the folder changes
        /// and refreshes the statistics.
        /// </summary>
        internal void OnFolderRemoved(CSourceFolder folder)
        {
            BeginWrite();
            try
            {
                unsafeRemoveFolderRecursively(folder);
            }
            finally
            {
                EndWrite();
            }

            _sourceUpdate.NotifyChanged("FolderCount");
            _sourceUpdate.NotifyChanged("Folders");

            RefreshPhotoStatistics(TaskPriority.High);
        }

        /// <summary>
        /// Caller must hold the write lock. Each folder is disposed before its Children are read
        /// for the recursion.
        /// </summary>
        private void unsafeRemoveFolderRecursively(CSourceFolder f)
        {
            _idToFolder.Remove(f.Id);
            _pathToFolder.Remove(f.RelativePath);
            f.SafeDispose();

            var children = f.Children;
            if (children.IsNullOrEmpty())
                return;

            foreach (var c in children)
            {
                unsafeRemoveFolderRecursively(c);
            }
        }

        public CSourceFolder GetFolderById(int folderId)
        {
            BeginRead();
            try
            {
                CSourceFolder folder;
                return _idToFolder.TryGetValue(folderId, out folder) ? folder : null;
            }
            finally
            {
                EndRead();
            }
        }

        public CSourceFolder GetFolderByRelativePath(string relativePath)
        {
            BeginRead();
            try
            {
                CSourceFolder folder;
                return _pathToFolder.TryGetValue(relativePath, out folder) ? folder : null;
            }
            finally
            {
                EndRead();
            }
        }

        /// <summary>
        /// False when the id is unknown; otherwise the folder decides.
        /// </summary>
        internal bool TryUpdate(DbSourceFolder folder, ICollection<string> properties)
        {
            var target = GetFolderById(folder.SysId);
            if (target == null)
                return false;

            return target.TryUpdate(folder, properties);
        }

        /// <summary>
        /// The root, which has no parent, is never deleted. The removal goes through the parent,
        /// and the statistics refresh only when it succeeds.
        /// </summary>
        internal bool TryDeleteFolder(int folderId)
        {
            var folder = GetFolderById(folderId);
            if (folder == null)
                return false;

            var parent = folder.Parent;
            if (parent == null)
                return false;

            if (!parent.RemoveChildById(folderId))
                return false;

            RefreshPhotoStatistics(TaskPriority.High);
            return true;
        }

        /// <summary>
        /// Returns Root at once when the tree has been applied and no reload was asked for, or when
        /// the site is not Ready. Otherwise it queues an apply from the root and succeeds with Root
        /// once that apply completes.
        /// </summary>
        public IRxAsyncOperation<CSourceFolder> GetFolderTree(bool reload, TaskPriority priority)
        {
            if (!reload && _siteFolderApply.Status == FolderSyncStatus.Sync)
                return CompletedOperation<CSourceFolder>.Succeeded(Root);

            if (SiteStatus != SiteStatus.Ready)
                return CompletedOperation<CSourceFolder>.Succeeded(Root);

            var retOp = new DelegatingAsyncOperation<CSourceFolder>();
            retOp.AttachCompletedVoid(ApplySiteFolders(false, priority), op => retOp.Succeeded(Root));
            return retOp;
        }

        #region properties
        /// <summary>
        /// The constructor's host, cast on every access.
        /// </summary>
        protected IImportSourceHost Host
        {
            get { return (IImportSourceHost)_host; }
        }

        /// <summary>
        /// Swaps the accessor atomically. A different previous accessor that is still watching is
        /// stopped. The status update that follows may start watching the new accessor once it is
        /// Ready.
        /// </summary>
        public ISiteAccessor Site
        {
            get { return _site; }
            internal set
            {
                var lastSite = Interlocked.Exchange(ref _site, value);
                if (lastSite != null && lastSite != value && lastSite.IsWatching)
                {
                    lastSite.EndWatch();
                }
                BeginUpdateStatus();
            }
        }

        public int Id
        {
            get { return _source.SysId; }
        }

        public CSourceFolder Root
        {
            get { return _root; }
        }

        public int ServerId
        {
            get { return _source.ServerId; }
        }

        public bool IsDefaultScan
        {
            get { return _source.DefaultScan; }
        }

        internal string SortKey
        {
            get { return _source.SortKey; }
        }

        public bool IsInServer
        {
            get { return _source.IsInServer; }
        }

        public SiteType SiteType
        {
            get { return _source.SiteType; }
        }

        public string DeviceId
        {
            get { return _source.DeviceId; }
        }

        public string Path
        {
            get { return _source.Path; }
        }

        public string Caption
        {
            get { return _source.Caption; }
        }

        public string Name
        {
            get { return _source.Name; }
        }

        public SourceStatus Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Unsupported when no site accessor is attached.
        /// </summary>
        public SiteStatus SiteStatus
        {
            get 
            {
                var accessor = _site;
                if (accessor == null)
                    return SiteStatus.Unsupported;
                return accessor.Status;
            }
        }

        public string ServerType
        {
            get { return _source.ServerType; }
        }

        /// <summary>
        /// Null when the stored value fails ModelConstants.IsValidDateTime.
        /// </summary>
        public DateTime? LastScanDate
        {
            get 
            {
                var ts = _source.LastScanDate;
                if (!ModelConstants.IsValidDateTime(ts))
                    return null;
                return ts;
            }
        }

        /// <summary>
        /// Returns the dictionary's own value collection, which reflects later changes; it is not a
        /// copy.
        /// </summary>
        public ICollection<CSourceFolder> Folders
        {
            get { return _idToFolder.Values; }
        }

        public int FolderCount
        {
            get
            {
                BeginRead();
                try
                {
                    return _idToFolder.Count;
                }
                finally
                {
                    EndRead();
                }
            }
        }

        /// <summary>
        /// Requires both complete statistics and a valid last scan date.
        /// </summary>
        public bool IsScanCompleted
        {
            get
            {
                if (!_photoStatistics.IsCompleted)
                    return false;
                return LastScanDate != null;
            }
        }

        private int _photoDownloading;
        /// <summary>
        /// Stored as an int so the change can be detected atomically. Work happens only on a real
        /// change: turning it off reloads the account at High priority, and either change schedules
        /// a status update.
        /// </summary>
        internal bool IsPhotoDownloading
        {
            get { return _photoDownloading > 0; }
            set
            {
                var newValue = value ? 1 : 0;
                if (Interlocked.Exchange(ref _photoDownloading, newValue) != newValue)
                {
                    if (!value)
                    {
                        Host.Account.Reload(TaskPriority.High);
                    }
                    BeginUpdateStatus();
                }
            }
        }

        internal string DebugName
        {
            get
            {
                var sb = new StringBuilder(256);
                sb.Append("Id=").Append(Id).Append("(").Append(ServerId).Append(")")
                        .Append(", Status=").Append(Status)
                        .Append(", Path=").Append(Path);
                return sb.ToString();
            }
        }
        #endregion
        
        #region SetSiteScanEnd
        /// <summary>
        /// Marks the scan end on the host, and on success uses the returned statistics as the new
        /// snapshot.
        /// </summary>
        internal IRxAsyncOperation<IPhotoUploadStatistics> SetSiteScanEnd(TaskPriority priority)
        {
            var op = Host.SetSourceScanEnd(Id, priority);
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                    UpdatePhotoStatistics(op.Result);
            };
            return op;
        }
        #endregion

        #region Status
        public IRxAsyncOperation<SourceStatus> RefreshStatus(TaskPriority priority)
        {
            return _refreshStatus.Begin(priority);
        }

        /// <summary>
        /// With no accessor it returns the current status at once. Otherwise it refreshes the
        /// accessor's status, then recomputes on the dispatcher and succeeds with the result. An
        /// exception there fails the operation, and canceling the result cancels the dispatched
        /// work.
        /// </summary>
        protected virtual IRxAsyncOperation<SourceStatus> RefreshStatusCore(TaskPriority priority)
        {
            var accessor = Site;
            if (accessor == null)
                return CompletedOperation<SourceStatus>.Succeeded(Status);

            var retOp = new DelegatingAsyncOperation<SourceStatus>();
            retOp.AttachSucceeded(accessor.RefreshStatus(priority), s =>
            {
                var op = Dispatch(() =>
                {
                    try
                    {
                        UpdateStatusInModel();
                        retOp.Succeeded(Status);
                    }
                    catch (Exception ex)
                    {
                        retOp.Failed(ex);
                    }
                }, false);
                retOp.SetCancelOp(op);
            });
            return retOp;
        }

        /// <summary>
        /// Runs UpdateStatusInModel through Dispatch, the same way RefreshStatusCore does.
        /// </summary>
        public void BeginUpdateStatus()
        {
            Dispatch(UpdateStatusInModel, false);
        }

        /// <summary>
        /// Notifies and calls the host only when the computed status changes. It then handles
        /// site-status transitions: becoming Ready queues a low-priority full scan (unless the last
        /// recorded value is Unknown) and starts watching; leaving Ready stops watching, and a
        /// failure there is only logged.
        /// </summary>
        protected void UpdateStatusInModel()
        {
            var newStatus = calcNewStatus();
            if (_status != newStatus)
            {
                SyncUtil.SyncDebug("ImportSource-Status", this, "{0}->{1}", _status, newStatus);

                _status = newStatus;
                _sourceUpdate.NotifyChanged("Status");
                Host.OnSourceStatusChanged(this, newStatus);
            }

            var curSiteStatus = SiteStatus;
            if (_lastSiteStatus != curSiteStatus)
            {
                if (curSiteStatus == SiteStatus.Ready)
                {
                    if (_lastSiteStatus != SiteStatus.Unknown)
                    {
                        Synchronize(ScanMode.FullScan, false, TaskPriority.Low);
                    }
                    tryStartWatch();
                }
                else if (_lastSiteStatus == SiteStatus.Ready)
                {
                    try
                    {
                        var site = _site;
                        if (site != null && site.IsWatching)
                            site.EndWatch();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Warn(Log, ex, "EndWatch on SiteStatus changed. failed. {0}", this);
                    }
                }
                
                _lastSiteStatus = curSiteStatus;
                _sourceUpdate.NotifyChanged("SiteStatus");
            }
        }

        /// <summary>
        /// Watches only a writable accessor in Ready state. Returns true even when it was already
        /// watching.
        /// </summary>
        private bool tryStartWatch()
        {
            var site = Site;
            if (site == null || site.IsReadOnly)
                return false;

            if (site.Status != SiteStatus.Ready)
                return false;

            if (!site.IsWatching)
                site.StartWatch(TaskPriority.High);

            return true;
        }

        /// <summary>
        /// The first match wins: downloading; no site (Initializing until the site apply has an
        /// outcome, then Unsupported); a read-only site whose scan is done and that is not syncing
        /// (Completed); a running sync phase; a terminal site status; waiting requests (WaitScan);
        /// quota; server reachability; otherwise Idle.
        /// </summary>
        private SourceStatus calcNewStatus()
        {
            if (IsPhotoDownloading)
                return SourceStatus.Downloading;

            var site = _site;
            if (site == null)
            {
                if (_siteFolderApply.Status == FolderSyncStatus.Unknown)
                    return SourceStatus.Initializing;
                return SourceStatus.Unsupported;
            }

            if (site.IsReadOnly)
            {
                if (!_synchronize.IsExecuting && IsScanCompleted)
                    return SourceStatus.Completed;
            }

            var curPhase = _synchronize.CurrentPhase;
            if (curPhase != null)
            {
                switch (curPhase.Value)
                {
                    case ImportSourceSyncPhase.ApplySiteFolders:
                    case ImportSourceSyncPhase.RefreshStatus:
                    case ImportSourceSyncPhase.ApplyServerFolders:
                        return SourceStatus.Initializing;
                    case ImportSourceSyncPhase.ScanPhotos:
                        return SourceStatus.Scanning;
                    case ImportSourceSyncPhase.PopulatePhotos:
                        return SourceStatus.Populating;
                    case ImportSourceSyncPhase.PrepareFolderUpload:
                        return SourceStatus.Uploading;
                    case ImportSourceSyncPhase.UploadPhotos:
                        return SourceStatus.Uploading;
                }
            }

            switch (site.Status)
            {
                case SiteStatus.Deleted:
                    return SourceStatus.Deleted;
                case SiteStatus.Detached:
                    return SourceStatus.Detached;
                case SiteStatus.Offline:
                    return SourceStatus.Offline;
                case SiteStatus.Unsupported:
                    return SourceStatus.Unsupported;
            }

            if (_synchronize.IsWaiting)
                return SourceStatus.WaitScan;

            var account = Host.Account;

            // Quota matters only while photos are left to upload. Example: Uploaded 90 of 100
            // gives QuotaExceeded; 100 of 100 falls through.
            if (account.IsQuotaExceeded)
            {
                if (PhotoStatistics.Uploaded < PhotoStatistics.GetTotal())
                    return SourceStatus.QuotaExceeded;
            }
            if (!account.IsAuthorized || !Host.IsNetworkAvailable || account.Client.IsClientObsolete)
                return SourceStatus.ModelServerUnavailable;

            return SourceStatus.Idle;
        }
        #endregion

        #region PhotoStatistics
        /// <summary>
        /// Stays false until the first full statistics snapshot is applied. Until then the
        /// Increment methods and folder resets are ignored.
        /// </summary>
        private int _photoStatisticsLoaded;
        internal bool IsPhotoStatisticsLoaded
        {
            get { return _photoStatisticsLoaded > 0; }
            set { Interlocked.Exchange(ref _photoStatisticsLoaded, value ? 1 : 0); }
        }

        private readonly PhotoUploadStatisticsImpl _photoStatistics = new PhotoUploadStatisticsImpl();
        /// <summary>
        /// Baseline for the IsScanCompleted change check in NotifyPropertiesChangedInModel.
        /// </summary>
        private bool _lastPhotoStatisticsCompleted = true;

        public IPhotoUploadStatistics PhotoStatistics
        {
            get { return _photoStatistics; }
        }

        /// <summary>
        /// Copies the old values, marks the statistics loaded and applies the new snapshot under
        /// the write lock. Only a real change is reported, with the new and old values, to the
        /// account client and to listeners.
        /// </summary>
        protected internal virtual void UpdatePhotoStatistics(IPhotoUploadStatistics stat)
        {
            BeginWrite();

            IPhotoUploadStatistics org;
            bool changed;
            try
            {
                org = _photoStatistics.Clone();

                if (!IsPhotoStatisticsLoaded)
                    IsPhotoStatisticsLoaded = true;

                changed = _photoStatistics.Update(stat);
            }
            finally
            {
                EndWrite();
            }

            if (changed)
            {
                Host.Account.Client.OnSourcePhotoStatisticsReset(this, _photoStatistics, org, !IsPhotoDownloading);
                _sourceUpdate.NotifyChanged("PhotoStatistics");
            }
        }

        /// <summary>
        /// Adds the per-counter difference between a folder's new and old statistics. Example: the
        /// folder's Uploaded goes 4→10 and WaitUpload 8→2, so the source gets Uploaded +6 and
        /// WaitUpload −6. Ignored until a full snapshot is loaded.
        /// </summary>
        internal void OnFolderPhotoStatisticsReset(IPhotoUploadStatistics cur, IPhotoUploadStatistics org)
        {
            if (!IsPhotoStatisticsLoaded)
                return;

            IPhotoUploadStatistics source;
            var changed = false;
            BeginWrite();
            try
            {
                source = _photoStatistics.Clone();

                changed |= _photoStatistics.IncrementUnknown(cur.Unknown - org.Unknown);
                changed |= _photoStatistics.IncrementPreparing(cur.Preparing - org.Preparing);
                changed |= _photoStatistics.IncrementUnavailable(cur.Unavailable - org.Unavailable);
                changed |= _photoStatistics.IncrementWaitUpload(cur.WaitUpload - org.WaitUpload);
                changed |= _photoStatistics.IncrementUploading(cur.Uploading - org.Uploading);
                changed |= _photoStatistics.IncrementUploaded(cur.Uploaded - org.Uploaded);
            }
            finally
            {
                EndWrite();
            }

            if (changed)
            {
                Host.Account.Client.OnSourcePhotoStatisticsReset(this, _photoStatistics, source, !IsPhotoDownloading);
                _sourceUpdate.NotifyChanged("PhotoStatistics");
            }
        }

        /// <summary>
        /// A zero diff or unloaded statistics are ignored. Otherwise the counter is changed under
        /// the lock, then the account client gets the same diff and listeners are notified. The
        /// other Increment methods follow the same pattern.
        /// </summary>
        internal void IncrementPreparing(int diff)
        {
            if (diff == 0)
                return;

            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                _photoStatistics.IncrementPreparing(diff);
            }
            finally
            {
                EndWrite();
            }

            Host.Account.Client.IncrementPreparing(this, diff);
            _sourceUpdate.NotifyChanged("PhotoStatistics");
        }

        internal void IncrementWaitUpload(int diff)
        {
            if (diff == 0)
                return;

            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                _photoStatistics.IncrementWaitUpload(diff);
            }
            finally
            {
                EndWrite();
            }

            Host.Account.Client.IncrementWaitUpload(this, diff);
            _sourceUpdate.NotifyChanged("PhotoStatistics");
        }

        /// <summary>
        /// Unlike the other counters, this also passes to the account client whether no download is
        /// in progress.
        /// </summary>
        internal void IncrementUploaded(int diff)
        {
            if (diff == 0)
                return;

            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                _photoStatistics.IncrementUploaded(diff);
            }
            finally
            {
                EndWrite();
            }

            Host.Account.Client.IncrementUploaded(this, diff, !IsPhotoDownloading);
            _sourceUpdate.NotifyChanged("PhotoStatistics");
        }

        internal void IncrementUploading(int diff)
        {
            if (diff == 0)
                return;

            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                _photoStatistics.IncrementUploading(diff);
            }
            finally
            {
                EndWrite();
            }

            Host.Account.Client.IncrementUploading(this, diff);
            _sourceUpdate.NotifyChanged("PhotoStatistics");
        }

        public IRxAsyncOperation<IPhotoUploadStatistics> RefreshPhotoStatistics(TaskPriority priority)
        {
            return _refreshPhotoStatistics.Begin(priority);
        }

        /// <summary>
        /// Fetches the statistics from the host and, on success, applies them as the new snapshot.
        /// </summary>
        protected virtual IRxAsyncOperation<IPhotoUploadStatistics> RefreshPhotoStatisticsCore(TaskPriority priority)
        {
            var op = Host.GetSourcePhotoStatistics(Id, priority);

            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                    UpdatePhotoStatistics(op.Result);
            };
            return op;
        }
        #endregion

        #region Synchronize
        /// <summary>
        /// Queues or merges the request without starting it, then asks the account client to
        /// synchronize; that request is full unless the mode is DiffScan.
        /// </summary>
        public IRxAsyncOperation<IPhotoSyncResult> Synchronize(ScanMode scan, bool deleteOnly, TaskPriority priority)
        {
            var op = _synchronize.Queue(scan, deleteOnly, priority);

            RequestScanToClient(scan != ScanMode.DiffScan);
            return op;
        }

        protected virtual void RequestScanToClient(bool fullScan)
        {
            Host.Account.Client.SynchronizeSource(Id, fullScan, TaskPriority.High);
        }
        
        /// <summary>
        /// Queues and starts a run at once; a request that merged into an existing state shares
        /// that state's result.
        /// </summary>
        protected internal IRxAsyncOperation<IPhotoSyncResult> DoSynchronize(ScanMode scan, bool deleteOnly,
            TaskPriority priority)
        {
            return _synchronize.Execute(scan, deleteOnly, priority);
        }

        /// <summary>
        /// DiffScan iterates only the ids queued for it, while the other modes walk the whole tree.
        /// Watching is tried first so that site changes during the scan arrive as events.
        /// </summary>
        protected virtual IRxAsyncOperation<IPhotoSyncResult> SynchronizeCore(ScanMode scan, bool deleteOnly,
            ICollection<int> folderIds, TaskPriority priority)
        {
            ISourceFolderIterator iter;
            if (scan == ScanMode.DiffScan)
                iter = new FoldersIterator(this, folderIds);
            else
                iter = new ScanFolderIterator(Root);

            tryStartWatch();

            return new ImportSourceSynchronizeLogic(_modelHost, this,
                scan != ScanMode.DiffScan, iter, deleteOnly,
                Host.MaxConcurrentFolderSync, priority).ExecuteAsync();
        }

        /// <summary>
        /// Refreshes the status only when nothing was running or the running sync ended on cancel.
        /// </summary>
        internal void CancelSynchronizeAll()
        {
            if (_synchronize.CancelAll())
            {
                RefreshStatus(TaskPriority.High);
            }
        }
        #endregion

        #region SiteFolders
        public IRxAsyncOperation ApplySiteFolders(bool scanOnAdded, TaskPriority priority)
        {
            return _siteFolderApply.BeginApplyAll(scanOnAdded, priority);
        }

        /// <summary>
        /// Queues only this folder's subtree, merged with other queued paths by prefix.
        /// </summary>
        public IRxAsyncOperation ApplySiteFolders(CSourceFolder folder, bool scanOnAdded, TaskPriority priority)
        {
            return _siteFolderApply.BeginApply(folder.RelativePath, scanOnAdded, priority);
        }

        protected virtual IRxAsyncOperation ApplySiteFoldersCore(CSourceFolder from, bool scanOnAdded, TaskPriority priority)
        {
            return Host.ApplySiteFolders(this, from, scanOnAdded, priority);
        }

        /// <summary>
        /// After a successful apply, a site that exists but is not yet Ready gets its status
        /// refreshed.
        /// </summary>
        private void onSiteOpSucceeded()
        {
            if (IsDisposed)
                return;

            var site = _site;
            if (site == null || site.Status == SiteStatus.Ready)
                return;

            RefreshStatus(TaskPriority.High);
        }

        /// <summary>
        /// After a failure, the status is refreshed only when the site was Ready and the error is a
        /// SiteException.
        /// </summary>
        private void onSiteOpFailed(Exception error)
        {
            if (IsDisposed)
                return;

            var site = _site;
            if (site == null || site.Status != SiteStatus.Ready)
                return;

            if (!(error is SiteException))
                return;

            RefreshStatus(TaskPriority.High);
        }
        #endregion

        #region ServerFolders
        public IRxAsyncOperation ApplyServerFolders(TaskPriority priority)
        {
            return _serverFolderApply.Begin(priority);
        }

        protected virtual IRxAsyncOperation SyncServerFoldersCore(TaskPriority priority)
        {
            return Host.ApplyServerFolders(this, priority);
        }

        public IRxAsyncOperation DeleteServerFolders(TaskPriority priority)
        {
            return _serverFolderDelete.Begin(priority);
        }

        protected virtual IRxAsyncOperation DeleteServerFoldersCore(TaskPriority priority)
        {
            return Host.DeleteServerFolders(this, priority);
        }
        #endregion

        #region PrepareUpload
        public IRxAsyncOperation PrepareUpload(TaskPriority priority)
        {
            return _prepareUpload.Begin(priority);
        }

        protected virtual IRxAsyncOperation PrepareUploadCore(TaskPriority priority)
        {
            return Host.PrepareUploadSourcePhotos(this, priority);
        }
        #endregion

        #region UpdateSourceProperties
        /// <summary>
        /// The request carries only the caption; the host call is otherwise the same as in
        /// UpdateDefaultScan.
        /// </summary>
        public IRxAsyncOperation UpdateCaption(string caption, bool background, TaskPriority priority)
        {
            var request = new ImportSourceUpdateRequest {Caption = caption};
            return Host.UpdateSource(Id, request, background, priority);
        }

        public IRxAsyncOperation UpdateDefaultScan(bool defaultScan, bool background, TaskPriority priority)
        {
            var request = new ImportSourceUpdateRequest { IsDefaultScan = defaultScan };
            return Host.UpdateSource(Id, request, background, priority);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Removes the excluded ids from the waiting diff scan; the state is canceled if none
        /// remain. The statistics are then refreshed.
        /// </summary>
        private void onFolderExcluded(ICollection<int> folderIds)
        {
            foreach (var folderId in folderIds)
                _synchronize.CancelScanFolder(folderId);
            RefreshPhotoStatistics(TaskPriority.High);
        }

        /// <summary>
        /// Ids that are no longer in the tree are skipped.
        /// </summary>
        private void onFolderIncluded(ICollection<int> folderIds)
        {
            foreach (var folderId in folderIds)
            {
                var folder = GetFolderById(folderId);
                if (folder != null)
                    folder.RequestScan();
            }
        }
        #endregion

        /// <summary>
        /// Reads the entity field once, so every value comes from the same snapshot even if
        /// UpdateInModel swaps it during the call. The root folder adds its type and client
        /// property.
        /// </summary>
        internal RnImportSourceCreateRequest CreateServerCreateRequest()
        {
            var entity = _source;
            
            var request = new RnImportSourceCreateRequest
            {
                Type = entity.ServerType,
                Name = entity.Caption,
                Path = entity.Path,
                SortKey = entity.SortKey,
                ClientProperty = entity.ClientProperty
            };

            var rootEntity = _root.CreateServerCreateRequest();
            request.RootFolderType = rootEntity.Type;
            request.RootFolderClientProperty = rootEntity.ClientProperty;

            return request;
        }

        /// <summary>
        /// Derives the parent path from the last '/'. Example: "/a/b" gives "/a", and "/a" gives
        /// "/". A path without '/' is logged and ignored. A known parent is re-applied alone;
        /// otherwise the whole source is applied.
        /// </summary>
        private IRxAsyncOperation ensureSourceFolder(string relativePath, bool scanOnAdded, string operation)
        {
            var iSep = relativePath.LastIndexOf('/');
            if (iSep < 0)
            {
                Log.Debug("Unknown folder path from site. operation={0}, relativePath={1}", operation, relativePath);
                return CompletedOperation<IRxAsyncOperation>.Succeeded(null);
            }

            var parentPath = iSep == 0 ? "/"
                : relativePath.Substring(0, iSep);

            CSourceFolder parent = GetFolderByRelativePath(parentPath);
            if (parent == null)
                return ApplySiteFolders(scanOnAdded, TaskPriority.High);
            
            return ApplySiteFolders(parent, scanOnAdded, TaskPriority.High);
        }

        #region SiteEvents
        /// <summary>
        /// Each read returns a new iterator that starts at the root.
        /// </summary>
        internal ISourceFolderIterator AllScanFolders
        {
            get { return new ScanFolderIterator(_root); }
        }

        public override string ToString()
        {
            return "CImportSource[id=" + _source.SysId + ", type=" + _source.SiteType
                + ", deviceId=" + _source.DeviceId + ", path=" + _source.Path + "]";
        }

        IDictionary<string, string> ISiteModelImportSource.LocalProperties
        {
            get { return _localProperties.Value; }
        }

        IDictionary<string, string> ISiteModelImportSource.ServerProperties
        {
            get { return _serverProperties.Value; }
        }

        ISiteModelSourceFolder ISiteModelImportSource.Root
        {
            get { return Root; }
        }

        /// <summary>
        /// Both maps null completes at once. Otherwise the request is sent as a background update.
        /// </summary>
        IRxAsyncOperation ISiteModelImportSource.UpdateProperties(IDictionary<string, string> local, IDictionary<string, string> server, TaskPriority priority)
        {
            if (local == null && server == null)
                return CompletedOperation<object>.Succeeded(null);

            var request = new ImportSourceUpdateRequest { LocalProperties = local, ClientProperties = server };
            return Host.UpdateSource(Id, request, true, priority);
        }

        IRxAsyncOperation ISiteModelImportSource.UpdatePath(string path, string name, TaskPriority priority)
        {
            var request = new ImportSourceUpdateRequest { Path = path, Name = name };
            return Host.UpdateSource(Id, request, true, priority);
        }

        ISiteModelSourceFolder ISiteModelImportSource.GetFolderByRelativePath(string relativePath)
        {
            return GetFolderByRelativePath(relativePath);
        }

        /// <summary>
        /// A known folder takes the file directly. An unknown folder is discovered by applying from
        /// its parent with scanOnAdded set.
        /// </summary>
        void ISiteModelImportSource.OnFileAdded(IPhotoFileRef ev)
        {
            var folder = GetFolderByRelativePath(ev.FolderRelativePath);
            if (folder != null)
            {
                folder.AddFile(ev);
            }
            else
            {
                ensureSourceFolder(ev.FolderRelativePath, true, "OnFileAdded");
            }
        }

        void ISiteModelImportSource.OnFileModified(IPhotoFileRef ev)
        {
            var folder = GetFolderByRelativePath(ev.FolderRelativePath);
            if (folder != null)
            {
                folder.UpdateFile(ev);
            }
            else
            {
                ensureSourceFolder(ev.FolderRelativePath, true, "OnFileModified");
            }
        }

        /// <summary>
        /// Deletions in folders the tree does not know are ignored.
        /// </summary>
        void ISiteModelImportSource.OnFileDeleted(IPhotoFileRef ev)
        {
            var folder = GetFolderByRelativePath(ev.FolderRelativePath);
            if (folder != null)
            {
                folder.DeleteFile(ev);
            }
        }

        /// <summary>
        /// Already known folders are ignored; otherwise the parent is re-applied to pick the folder
        /// up.
        /// </summary>
        void ISiteModelImportSource.OnFolderAdded(ISiteFolderRef ev)
        {
            if (GetFolderByRelativePath(ev.RelativePath) != null)
                return;

            ensureSourceFolder(ev.RelativePath, true, "OnFolderAdded");
        }

        /// <summary>
        /// The folder is not removed here; it asks the site whether it still exists.
        /// </summary>
        void ISiteModelImportSource.OnFolderDeleted(ISiteFolderRef ev)
        {
            var folder = GetFolderByRelativePath(ev.RelativePath);
            if (folder != null)
            {
                folder.QuerySiteExists(TaskPriority.High);
            }
        }

        /// <summary>
        /// Replaces every waiting request with one reset scan, then asks the account client for a
        /// full scan.
        /// </summary>
        void ISiteModelImportSource.OnSiteReset()
        {
            _synchronize.ResetScan();

            RequestScanToClient(true);
        }

        void ISiteModelImportSource.OnStatusChanged()
        {
            BeginUpdateStatus();
        }
        #endregion

        /// <summary>
        /// Both maps always hold the same folders and are guarded by the base class read/write
        /// lock. Paths are compared ordinally.
        /// </summary>
        private readonly IDictionary<string, CSourceFolder> _pathToFolder
            = new Dictionary<string, CSourceFolder>(StringComparer.Ordinal);
        private readonly IDictionary<int, CSourceFolder> _idToFolder
            = new Dictionary<int, CSourceFolder>();

        #region Lazys
        /// <summary>
        /// Loaded from the current entity on first access, and reset by UpdateInModel when the
        /// matching entity properties change.
        /// </summary>
        private readonly SyncLazyRef<IDictionary<string, string>> _localProperties;
        private readonly SyncLazyRef<IDictionary<string, string>> _serverProperties;
        private readonly ApplySiteFoldersExecutor _siteFolderApply;
        private readonly ApplyServerFoldersExecutor _serverFolderApply;
        private readonly DeleteServerFoldersExecutor _serverFolderDelete;
        private readonly RefreshStatusExecutor _refreshStatus;
        private readonly RefreshPhotoStatisticsExecutor _refreshPhotoStatistics;
        private readonly PrepareUploadExecutor _prepareUpload;
        private readonly SynchronizeExecutor _synchronize;
        #endregion

        /// <summary>
        /// _source must be set before the lazy loaders can run. _modelHost and the executors must
        /// exist before any folder is built, since each folder receives _modelHost. The root is
        /// registered in both maps before its children are built recursively.
        /// </summary>
        public CImportSource(IImportSourceHost host, DbImportSource source, DbSourceFolder rootFolder)
            : base(host)
        {
            _source = source;
            _sourceUpdate = new Updator(this);
            _modelHost = new ModelHost(this);

            _localProperties = new SyncLazyRef<IDictionary<string, string>>(() =>
            {
                return _source.LoadLocalProperties();
            });

            _serverProperties = new SyncLazyRef<IDictionary<string, string>>(() =>
            {
                return _source.LoadClientProperties();
            });

            _siteFolderApply = new ApplySiteFoldersExecutor(this);
            _serverFolderApply = new ApplyServerFoldersExecutor(this);
            _serverFolderDelete = new DeleteServerFoldersExecutor(this);
            _refreshStatus = new RefreshStatusExecutor(this);
            _refreshPhotoStatistics = new RefreshPhotoStatisticsExecutor(this);
            _prepareUpload = new PrepareUploadExecutor(this);
            _synchronize = new SynchronizeExecutor(this);

            _root = new CSourceFolder(_modelHost, this, null, rootFolder);
            _pathToFolder[_root.RelativePath] = _root;
            _idToFolder[_root.Id] = _root;

            if (rootFolder.Children != null)
            {
                initChildFolders(_root, rootFolder.Children);
                _root.InitExcludedInChildren();
            }
        }

        /// <summary>
        /// Stops watching, cancels every executor and the updator, and clears the maps only if the
        /// write lock is taken within DisposeLockTimeout; otherwise it logs a warning. The root is
        /// disposed in either case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            var accessor = _site;
            if (accessor != null)
            {
                if (accessor.IsWatching)
                    accessor.EndWatch();
            }

            _siteFolderApply.Cancel();
            _serverFolderApply.Cancel();
            _serverFolderDelete.Cancel();
            _sourceUpdate.Cancel();
            _refreshStatus.Cancel();
            _refreshPhotoStatistics.Cancel();
            _prepareUpload.Cancel();
            _synchronize.Cancel();

            if (TryWrite(DisposeLockTimeout))
            {
                try
                {
                    _pathToFolder.Clear();
                    _idToFolder.Clear();
                }
                finally
                {
                    EndWrite();
                }
            }
            else
            {
                Log.Warn("ImportSource dispose lock timeout.{0}", DebugName);
            }
            _root.SafeDispose();
        }

        /// <summary>
        /// Created lazily. CompareExchange keeps the first logger stored when several threads
        /// initialize it at once.
        /// </summary>
        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(CImportSource)), null);
                return _log;
            }
        }

        private readonly Updator _sourceUpdate;
        /// <summary>
        /// Replaced only through Interlocked.Exchange in UpdateInModel. Readers use whichever
        /// snapshot they see.
        /// </summary>
        private DbImportSource _source;
        private readonly CSourceFolder _root;
        private readonly ModelHost _modelHost;
        private static ILogger _log;
        /// <summary>
        /// Written only by UpdateStatusInModel.
        /// </summary>
        private SourceStatus _status;
        private ISiteAccessor _site;
        /// <summary>
        /// Last site status seen by UpdateStatusInModel. It is compared with the current one to
        /// detect transitions into and out of Ready.
        /// </summary>
        private SiteStatus _lastSiteStatus;
    }
}
