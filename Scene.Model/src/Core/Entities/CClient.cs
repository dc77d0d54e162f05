/*
 * Keeps one client device's import sources and schedules their synchronization with the server.
 * CClient holds the DbClient row and a list of CImportSource objects, indexed by id and by device
 * id under the base class's read/write lock. It also keeps photo statistics summed over those
 * sources and owns five single-run executors (init sources, apply server sources, synchronize,
 * pixnail delete, check update); each forwards its work to the IClientHost. Sync requests queue in
 * SynchronizeExecutor, either per source or as whole "all" passes. Before any source scans,
 * sources are initialised and server sources applied, and each completion calls ProcessWaiting
 * again to start more work. State changes go out through Updator.NotifyChanged, and SetAccount
 * must be called before any path that reads Account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities.Impl;
using Scene.Model.Core.Logic;
using Scene.Model.Core.Logic.Sync;
using Scene.Model.Server;
using Scene.Model.Site;
using Scene.Model.Values;
using Scene.Model.Values.Requests;
using Scene.Model.Server.Values;

namespace Scene.Model.Core.Entities
{
    /// <summary>
    /// Model entity for one client; the Id, Name and other getters read the current DbClient, which
    /// TryUpdate/UpdateInModel can swap at any time.
    /// </summary>
    public class CClient : CoreModelEntity
    {
        // こちらで都合よく使用する。クライアントには非公開。
        public interface IClientHost : IHost
        {
            /// <summary>
            /// Checked before idle-triggered scans, before scheduling retries of an all-scan, and
            /// before re-applying server sources whose last attempt ended in Error.
            /// </summary>
            bool IsServerServiceAvailable { get; }

            /// <summary>
            /// Used by RegisterSource, which passes this client's Id; a successful result is added
            /// to the source list and fully scanned.
            /// </summary>
            IRxAsyncOperation<CImportSource> RegisterImportSource(
                IImportSourceCreateRequest request, int clientId, TaskPriority priority);

            /// <summary>
            /// By the time this is called, DeleteSource has already removed the source locally; any
            /// non-success outcome makes DeleteSource re-insert it.
            /// </summary>
            IRxAsyncOperation<bool> DeleteImportSource(
                CImportSource source, TaskPriority priority);

            /// <summary>
            /// These two are reached only through ApplyServerSourcesExecutor and
            /// InitSourcesExecutor, whose Status values gate when scanning may start.
            /// </summary>
            IRxAsyncOperation ApplyServerSources(CClient client, TaskPriority priority);
            IRxAsyncOperation InitImportSources(CClient client, TaskPriority priority);
            
            /// <summary>
            /// Its result is used by CheckUpdateCore to set LatestVersion and the update-available
            /// flag before being wrapped in a ClientCheckUpdateResult.
            /// </summary>
            IRxAsyncOperation<RnClientNegotiationResult> CheckUpdate(
                CClient client, TaskPriority priority);

            /// <summary>
            /// Started after the sync queue drains; syncSource cancels or aborts a running call and
            /// waits for it before scanning.
            /// </summary>
            IRxAsyncOperation<int> PixnailDelete(CClient client, TaskPriority priority);

            /// <summary>
            /// Passed straight through from CClient.SetLicensee; the client adds nothing of its
            /// own.
            /// </summary>
            IRxAsyncOperation SetLicensee(string licenseeType, string licenseeReferenceToken, TaskPriority priority);

            /// <summary>
            /// CClient.GetDeviceAuthToken supplies the client's Name as the machine name.
            /// </summary>
            IRxAsyncOperation<DeviceAuthToken> GetDeviceAuthToken(string machineName, TaskPriority priority);
            
            /// <summary>
            /// The three state callbacks are invoked on every Set* call, even when the value did
            /// not change; forceEvents is passed through unchanged.
            /// </summary>
            void OnClientObsolete(bool clientObsolete, bool forceEvents);
            void OnClientDeleted(bool clientDeleted, bool forceEvents);
            void OnClientUpdateAvailable(bool available, bool forceEvents);
            
            /// <summary>
            /// Raised around each source scan and on a full cancel, after CClient has recomputed
            /// IsSynchronizing.
            /// </summary>
            void OnSynchronizeStarted(CImportSource source);
            void OnSynchronizeCompleted(CImportSource source, IRxAsyncOperation op);
            void OnSynchronizeCanceled();
            
            /// <summary>
            /// Upper bound on entries in SynchronizeExecutor._executing; it is read again each time
            /// ProcessWaiting runs.
            /// </summary>
            int MaxSynchronize { get; }
        }

        /// <summary>
        /// Routes DbClient changes queued through Changed/Reset into CClient.UpdateInModel.
        /// </summary>
        private class Updator : ModelUpdator<CClient, DbClient>
        {
            public Updator(CClient owner)
                : base(owner)
            { }

            /// <summary>
            /// properties is the set handed to UpdateInModel; an empty set there suppresses the
            /// change notification.
            /// </summary>
            protected override void Update(DbClient entity, HashSet<string> properties)
            {
                _owner.UpdateInModel(entity, properties);
            }
        }

        /// <summary>
        /// Unknown until an executor first completes; Sync after a success; Error only if the run
        /// that ended the Unknown state failed.
        /// </summary>
        private enum SourceSyncStatus
        {
            Unknown, Sync, Error
        }
        
        /// <summary>
        /// Wraps Host.InitImportSources as a single-run operation and records whether it has ever
        /// succeeded; ProcessWaiting blocks scanning while this is Unknown.
        /// </summary>
        private class InitSourcesExecutor : SingleAsyncExecutor
        {
            private readonly CClient _owner;
            /// <summary>
            /// Held as an int so the setter can use Interlocked.Exchange.
            /// </summary>
            private int _status = (int)SourceSyncStatus.Unknown;

            public InitSourcesExecutor(CClient owner)
                : base(false)
            {
                _owner = owner;
            }

            /// <summary>
            /// No per-run state is needed, so state is null.
            /// </summary>
            protected override IRxAsyncOperation DoBeginVoid(TaskPriority priority, out object state)
            {
                state = null;
                return _owner.InitSourcesCore(priority);
            }

            /// <summary>
            /// Canceled runs leave Status unchanged, so a cancel before the first success keeps it
            /// Unknown and the next ProcessWaiting starts init again.
            /// </summary>
            protected override void OnCompleted(IRxAsyncOperation<object> op, object state)
            {
                base.OnCompleted(op, state);
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        Status = SourceSyncStatus.Sync;
                        break;

                    case AsyncOperationStatus.Failed:
                        CClient.Log.Info(op.Error, "Failed to init sources. {0}", _owner);
                        // Only Unknown moves to Error: once a run has succeeded, later failures
                        // keep Sync, so scans are not held back by a transient error.
                        if (Status == SourceSyncStatus.Unknown)
                            Status = SourceSyncStatus.Error;
                        break;
                }
            }

            /// <summary>
            /// Reads are plain field reads; writes go through Interlocked.Exchange.
            /// </summary>
            public SourceSyncStatus Status
            {
                get { return (SourceSyncStatus) _status; }
                set { Interlocked.Exchange(ref _status, (int) value); }
            }
        }

        /// <summary>
        /// Wraps Host.ApplyServerSources and first makes sure sources are initialised; begin()
        /// checks its Status before every source scan.
        /// </summary>
        private class ApplyServerSourcesExecutor : SingleAsyncExecutor
        {
            private readonly CClient _owner;
            private int _status = (int)SourceSyncStatus.Unknown;

            public ApplyServerSourcesExecutor(CClient owner)
                : base(false)
            {
                _owner = owner;
            }

            /// <summary>
            /// Unknown or Error from the init executor means sources have not been loaded
            /// successfully, so init runs first and the apply is chained after it.
            /// </summary>
            protected override IRxAsyncOperation DoBeginVoid(TaskPriority priority, out object state)
            {
                state = null;
                var sync = false;
                // A Sync init status leaves sync false, and the apply starts at once.
                switch (_owner._initSources.Status)
                {
                    case SourceSyncStatus.Unknown:
                        sync = true;
                        break;

                    case SourceSyncStatus.Error:
                        sync = true;
                        break;
                }

                if (sync)
                {
                    // Only a cancel of the init stops the chain; a failed init still goes on to
                    // ApplyServerSourcesCore.
                    var retOp = new DelegatingAsyncOperation<object>();
                    retOp.AttachCompletedVoid(_owner.InitSources(priority), op =>
                    {
                        if (op.Status == AsyncOperationStatus.Canceled)
                        {
                            retOp.Canceled();
                            return;
                        }
                        // The apply result becomes the result of the returned operation.
                        retOp.AttachVoid(_owner.ApplyServerSourcesCore(priority));
                    });
                    return retOp;
                }

                return _owner.ApplyServerSourcesCore(priority);
            }

            /// <summary>
            /// Same status rules as InitSourcesExecutor: success sets Sync, and failure sets Error
            /// only while still Unknown.
            /// </summary>
            protected override void OnCompleted(IRxAsyncOperation<object> op, object state)
            {
                base.OnCompleted(op, state);
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        Status = SourceSyncStatus.Sync;
                        break;

                    case AsyncOperationStatus.Failed:
                        CClient.Log.Info(op.Error, "Failed to sync server sources. {0}", _owner);
                        // After a success, later failures keep Sync, so begin() stops re-applying
                        // before each scan.
                        if (Status == SourceSyncStatus.Unknown)
                            Status = SourceSyncStatus.Error;
                        break;
                }
            }

            public SourceSyncStatus Status
            {
                get { return (SourceSyncStatus)_status; }
                set { Interlocked.Exchange(ref _status, (int)value); }
            }
        }

        /// <summary>
        /// Queue and scheduler for source scans. _waitingList is kept sorted so its last element is
        /// the next to run, and _waitingMap keeps at most one waiting entry per source. _executing
        /// holds running entries. _all is the current whole-client pass and _pendingAll the one
        /// queued behind it. All of these are guarded by lock(this), and operations are completed
        /// outside the lock.
        /// </summary>
        private class SynchronizeExecutor : ICancelable
        {
            /// <summary>
            /// One scan request for one source; the Entry's Operation is what callers of
            /// Synchronize receive.
            /// </summary>
            private class Entry : IComparable<Entry>
            {
                /// <summary>
                /// Static, so ordering numbers are shared by every executor instance;
                /// unsafeAllCompleted resets it when the queue drains.
                /// </summary>
                private static int SeqCounter;

                public readonly UncancelableDelegatingAsyncOperation<IPhotoSyncResult> Operation;
                public readonly int SourceId;

                /// <summary>
                /// Mutable so a repeated request for the same waiting source can upgrade the entry
                /// in place rather than queue a second one.
                /// </summary>
                public bool IsFull;
                public TaskPriority Priority;

                private readonly int _seq;

                /// <summary>
                /// Restarts numbering at 1 for the next round of requests.
                /// </summary>
                public static void ResetSeq()
                {
                    Interlocked.Exchange(ref SeqCounter, 0);
                }

                public Entry(int sourceId, bool full, TaskPriority priority)
                {
                    // Seq is taken at creation, so among equal priorities the earlier-created
                    // entry runs first.
                    Operation = new UncancelableDelegatingAsyncOperation<IPhotoSyncResult>(false, true);
                    _seq = Interlocked.Increment(ref SeqCounter);
                    SourceId = sourceId;
                    IsFull = full;
                    Priority = priority;
                }

                /// <summary>
                /// Only upgrades: diff becomes full, and priority only rises. Example: a waiting
                /// diff entry merged with (full=true, lower priority) becomes full and keeps its
                /// priority, returning true; merged with (false, same priority) it returns false
                /// and no re-sort happens.
                /// </summary>
                public bool Merge(bool full, TaskPriority priority)
                {
                    bool change = false;
                    if (full && !IsFull)
                    {
                        IsFull = true;
                        change = true;
                    }

                    if (priority > Priority)
                    {
                        Priority = priority;
                        change = true;
                    }
                    return change;
                }

                /// <summary>
                /// Ascending by Priority, then descending by seq. Example with equal priority, seq
                /// 3 against seq 5: -(3.CompareTo(5)) = 1, so seq 3 sorts after seq 5 and is taken
                /// first from the end of the list.
                /// </summary>
                public int CompareTo(Entry other)
                {
                    // Any entry sorts above null.
                    if (other == null)
                        return 1;

                    var ret = Priority.CompareTo(other.Priority);
                    if (ret == 0)
                        ret = -_seq.CompareTo(other._seq);

                    return ret;
                }

                /// <summary>
                /// Used in sync log lines.
                /// </summary>
                public override string ToString()
                {
                    return "Entry(" +
                        _seq + ")[Id=" + SourceId +
                        ", status=" + Operation.Status +
                        ", full=" + IsFull +
                        ", priority=" + Priority +
                        "]";
                }
            }

            /// <summary>
            /// One synchronize-all pass. Processed maps a source id to the Entry scanning it for
            /// this pass, or to null once that source has finished or was skipped; the pass is
            /// complete when every source is present and all values are null.
            /// </summary>
            private class AllEntry
            {
                public readonly UncancelableDelegatingAsyncOperation<object> Operation;
                public TaskPriority Priority;
                public bool IsFull;
                /// <summary>
                /// Set in onCompleted when a scan fails with quota exceeded; later scans in the
                /// pass run delete-only, and the pass itself then fails with a quota exception.
                /// </summary>
                public bool DeleteOnly;
                /// <summary>
                /// First non-fatal error seen in the pass; if set, the pass fails with it even when
                /// other sources succeeded.
                /// </summary>
                public Exception LastError;

                /// <summary>
                /// Starts empty; SynchronizeAll merges a new request into this pass only while it
                /// is still empty.
                /// </summary>
                public readonly IDictionary<int, Entry> Processed = new Dictionary<int, Entry>();

                public AllEntry(bool full, TaskPriority priority)
                {
                    Operation = new UncancelableDelegatingAsyncOperation<object>(false);
                    Priority = priority;
                    IsFull = full;
                }
            }

            /// <summary>
            /// Tag passed to SyncUtil log helpers.
            /// </summary>
            private const string LogTag = "Client-Synchronize";
            private readonly CClient _owner;
            /// <summary>
            /// _all is the running pass. _pendingAll collects requests that arrive after _all has
            /// started processing sources, and it is promoted when _all ends.
            /// </summary>
            private AllEntry _all;
            private AllEntry _pendingAll;
            /// <summary>
            /// _allRetry indexes SynchronizeRetryIntervals. _nextAllRetry is the JavaTimeNow time
            /// of the next idle retry, or 0 when none is scheduled.
            /// </summary>
            private int _allRetry;
            private long _nextAllRetry;

            /// <summary>
            /// Init run started by ProcessWaiting. Non-null means one is in flight, and Cancel
            /// clears it so the completion handler does not resume the queue.
            /// </summary>
            private IRxAsyncOperation _initOp;

            /// <summary>
            /// Map and list hold the same waiting entries; the map gives lookup by source id, the
            /// list gives priority order.
            /// </summary>
            private readonly IDictionary<int, Entry> _waitingMap = new Dictionary<int, Entry>();
            private readonly List<Entry> _waitingList = new List<Entry>();

            /// <summary>
            /// Also counts entries created by unsafePollByAll, which never pass through the waiting
            /// list.
            /// </summary>
            private readonly HashSet<Entry> _executing = new HashSet<Entry>();

            /// <summary>
            /// Held as an int so the setter can use Interlocked.Exchange.
            /// </summary>
            private int _scanAllRequested;

            private int _initialScanCompleted;

            private long _lastAllSucceeded;

            /// <summary>
            /// Delay in milliseconds before each retry of an all-scan that left photos unuploaded.
            /// The first three retries are dispatched at once, then after 30 minutes, 1 hour and 2
            /// hours. After six retries nothing is scheduled until a ui request resets _allRetry.
            /// </summary>
            private static readonly long[] SynchronizeRetryIntervals = new[]
            {
                0L,
                0L,
                0L,
                30L * 60 * 1000,
                1L * 60 * 60 * 1000,
                2L * 60 * 60 * 1000,
            };

            public SynchronizeExecutor(CClient owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Read once per ProcessWaiting call and used as the concurrency cap for that call's
            /// loop.
            /// </summary>
            public int MaxExecute
            {
                get { return _owner.Host.MaxSynchronize; }
            }
            
            /// <summary>
            /// Set only by a full SynchronizeAll. ApplyServerSourcesCore checks it, so its
            /// automatic full scan runs only while no full scan has been requested.
            /// </summary>
            public bool IsScanAllRequested
            {
                get { return _scanAllRequested > 0; }
                private set { Interlocked.Exchange(ref _scanAllRequested, value ? 1 : 0); }
            }

            /// <summary>
            /// Becomes true when the first full pass completes, which also starts a CheckUpdate.
            /// </summary>
            public bool IsInitialScanCompleted
            {
                get { return _initialScanCompleted > 0; }
                set { Interlocked.Exchange(ref _initialScanCompleted, value ? 1 : 0); }
            }

            /// <summary>
            /// Time of the last full pass that succeeded. It stays 0 until the first one, so
            /// CClient.OnIdle's daily rescan cannot fire before an initial full pass.
            /// </summary>
            public long LastAllSucceeded
            {
                get { return _lastAllSucceeded; }
                set { Interlocked.Exchange(ref _lastAllSucceeded, value); }
            }

            /// <summary>
            /// Counts entries in _executing only; waiting entries and an in-flight init do not
            /// count.
            /// </summary>
            public bool IsSynchronizing
            {
                get
                {
                    lock (this)
                    {
                        return _executing.Count > 0;
                    }
                }
            }

            /// <summary>
            /// Snapshot taken under the lock; it is empty when nothing runs.
            /// </summary>
            public int[] GetExecutingSourceIds()
            {
                lock (this)
                {
                    var count = _executing.Count;
                    if (count == 0)
                        return EmptyArrays<int>.Instance;

                    var ids = new int[count];
                    var i = 0;
                    foreach (var entry in _executing)
                    {
                        ids[i++] = entry.SourceId;
                    }
                    return ids;
                }
            }

            /// <summary>
            /// Snapshots and clears all queues under the lock, then completes the operations
            /// outside it. Because the entries are gone from _executing, their onCompleted calls
            /// log "Not executing" and return without touching pass state.
            /// </summary>
            public bool Cancel()
            {
                Entry[] waitingEntries;
                Entry[] execEntries;
                AllEntry all, pendingAll;
                IRxAsyncOperation initOp;
                lock (this)
                {
                    waitingEntries = _waitingList.ToArray();
                    _waitingMap.Clear();
                    _waitingList.Clear();

                    execEntries = _executing.ToArray();
                    _executing.Clear();

                    all = _all;
                    pendingAll = _pendingAll;
                    _all = null;
                    _pendingAll = null;

                    initOp = _initOp;
                    _initOp = null;
                }

                var ret = true;
                foreach (var e in waitingEntries)
                {
                    e.Operation.Canceled();
                }

                foreach (var e in execEntries)
                {
                    // The result is false if aborting any running entry fails; each entry is
                    // marked Canceled either way.
                    ret &= e.Operation.Abort();
                    e.Operation.Canceled();
                }

                if (all != null)
                    all.Operation.Canceled();

                if (pendingAll != null)
                    pendingAll.Operation.Canceled();

                // _initOp is already null, so that operation's Completed handler returns early and
                // does not call ProcessWaiting.
                RxTypeUtil.SafeCancel(initOp);

                // Each source also has its own synchronize-all state, which is cancelled
                // separately here.
                foreach (var s in _owner.CopySources())
                {
                    s.CancelSynchronizeAll();
                }

                // The owner recomputes IsSynchronizing (now false) and notifies the host.
                _owner.OnSynchronizeCanceled();
                return ret;
            }

            /// <summary>
            /// Cancels a single source: its waiting entry if any, plus every running entry with
            /// that id. Pass bookkeeping for those entries is left as it is.
            /// </summary>
            public bool Cancel(int sourceId)
            {
                Entry[] execEntries;
                
                Entry waiting = null;
                lock (this)
                {
                    if (_waitingMap.TryGetValue(sourceId, out waiting))
                    {
                        _waitingMap.Remove(sourceId);
                        _waitingList.Remove(waiting);
                    }

                    // Uses a filter rather than a lookup because _executing is keyed by entry, not
                    // by source id.
                    execEntries = _executing.Where(e => e.SourceId == sourceId).ToArray();
                }

                var ret = true;
                if (waiting != null)
                {
                    waiting.Operation.Canceled();
                }
                foreach (var e in execEntries)
                {
                    ret &= e.Operation.Abort();
                    e.Operation.Canceled();
                }

                return ret;
            }

            /// <summary>
            /// Called from CClient.OnIdle; only fires a retry that unsafeAllCompleted scheduled and
            /// whose time has come.
            /// </summary>
            public void OnIdle()
            {
                if (!_owner.Host.IsServerServiceAvailable)
                    return;

                if (_owner.Account.IsQuotaExceeded)
                    return;

                lock (this)
                {
                    // 0 means no retry is scheduled; a future time means it is not due yet.
                    if (_nextAllRetry == 0 || _nextAllRetry > RxTypeUtil.JavaTimeNow)
                        return;
                }
                // ui=false keeps the retry counter, so idle retries move through the interval
                // table.
                SynchronizeAll(false, false, TaskPriority.Idle);
            }

            /// <summary>
            /// Returns the operation of the pass this request ends up in. Example: with _all
            /// running and two sources already in Processed, a full request goes into _pendingAll
            /// (created if null, else upgraded to full), and the caller gets the pending pass's
            /// operation.
            /// </summary>
            public IRxAsyncOperation SynchronizeAll(bool full, bool ui, TaskPriority priority)
            {
                SyncUtil.SyncLog.Debug("ScanAll requested. {0}", priority);
                AllEntry all;
                lock (this)
                {
                    // Any explicit request cancels a scheduled idle retry; a ui request also
                    // resets the retry count to the first interval.
                    _nextAllRetry = 0;
                    if (ui)
                        _allRetry = 0;

                    if (_all != null)
                    {
                        // Nothing scanned yet in this pass, so the new request can still change
                        // what it does.
                        if (_all.Processed.Count == 0)
                        {
                            if (full)
                                _all.IsFull = full;

                            all = _all;
                        }
                        else
                        {
                            if (_pendingAll == null)
                            {
                                _pendingAll = new AllEntry(full, priority);
                            }
                            else if (full)
                            {
                                _pendingAll.IsFull = full;
                            }
                            all = _pendingAll;
                        }

                        // Priority only rises; a lower-priority request never demotes the pass.
                        if (all.Priority < priority)
                            all.Priority = priority;
                    }
                    else
                    {
                        _all = all = new AllEntry(full, priority);
                    }
                }

                // Set only after the request is queued, and never for diff-only requests.
                if (full)
                    IsScanAllRequested = true;

                // Starts work at once if capacity allows; the returned operation completes when
                // the pass finishes.
                ProcessWaiting();
                return all.Operation;
            }

            /// <summary>
            /// Queues or upgrades the waiting entry for sourceId. A source already running gets a
            /// new waiting entry, so it can have one running and one waiting scan.
            /// </summary>
            public IRxAsyncOperation<IPhotoSyncResult> Synchronize(int sourceId, bool full, TaskPriority priority)
            {
                SyncUtil.SyncLog.Debug("Scan requested. source={0}, full={1}, priority={2}",
                    sourceId, full, priority);

                Entry e;
                lock (this)
                {
                    bool change;
                    // A second request for a waiting source shares that entry's Operation, so both
                    // callers see the same result.
                    if (_waitingMap.TryGetValue(sourceId, out e))
                    {
                        change = e.Merge(full, priority);
                    }
                    else
                    {
                        e = new Entry(sourceId, full, priority);
                        _waitingList.Add(e);
                        _waitingMap[e.SourceId] = e;
                        change = true;
                    }

                    // The list is sorted only when an entry was added or upgraded; unchanged
                    // merges keep the existing order.
                    if (change)
                        _waitingList.Sort();
                }

                ProcessWaiting();
                return e.Operation;
            }

            /// <summary>
            /// Starts queued work up to MaxExecute. It first makes sure sources have been
            /// initialised, then takes entries from the waiting list before creating entries for
            /// the current all pass. Finished passes are completed outside the lock. It is
            /// re-entered from init completion and from onCompleted.
            /// </summary>
            protected virtual void ProcessWaiting()
            {
                var initEx = _owner._initSources;
                // While init has never completed it starts init once and returns; init's
                // completion calls this method again. Error does not block, so a failed init still
                // lets scans proceed.
                if (initEx.Status == SourceSyncStatus.Unknown)
                {
                    // クライアント生成直後にSiteStatusが空なので端末一覧を再取得しておく。
                    lock (this)
                    {
                        if (_initOp != null)
                            return;
                        var op = initEx.Begin(TaskPriority.Normal);
                        _initOp = op;
                        op.Completed += () =>
                        {
                            lock (this)
                            {
                                // Cancel already cleared _initOp, so the cancelled init must not
                                // restart the queue.
                                if (_initOp == null)
                                    return;
                                _initOp = null;
                            }
                            ProcessWaiting();
                        };
                        return;
                    }
                }

                // A snapshot, sorted per call, so sources added or removed later in this call are
                // not seen.
                var sources = _owner.CopySources();
                
                // 未アップロードがあればそちらの方を優先
                // 差分/全てのフラグ設定も優先されるようにする。
                // 言い換えると差分スキャンを定期的に実行してキューに未アップロードを永続的に存在させておかないようにする。
                
                Array.Sort(sources, (lhs, rhs) =>
                {
                    // Higher getPriority first (hence the negated result), then SortKey in ordinal
                    // order. Example: a source with photos waiting to upload (3) is scanned before
                    // a never-scanned empty one (1).
                    var ret = getPriority(lhs).CompareTo(getPriority(rhs));
                    if (ret != 0)
                        return -ret;
                    return string.CompareOrdinal(lhs.SortKey, rhs.SortKey);
                });
                

                // Set by whichever poll produced the entry and passed on to begin().
                var deleteOnly = false;
                var maxExecute = MaxExecute;
                while (true)
                {
                    Entry entry = null;
                    lock (this)
                    {
                        // Checked again before each poll, since entries started in this loop fill
                        // _executing.
                        if (_executing.Count >= maxExecute)
                            break;
                        // Waiting entries take precedence over new entries from the all pass.
                        entry = unsafePollFromWaiting(out deleteOnly);
                    }

                    if (entry == null)
                    {
                        // Passes that finish are collected under the lock and completed after it
                        // is released.
                        IList<AllEntry> allCompleted = new List<AllEntry>();
                        lock (this)
                        {
                            if (_executing.Count >= maxExecute)
                                break;
                            entry = unsafePollByAll(sources, allCompleted, out deleteOnly);
                        }

                        bool quotaExceeded = false;
                        bool full = false;
                        foreach (var a in allCompleted)
                        {
                            // The first completed full pass marks the initial scan done and starts
                            // an idle update check.
                            if (a.IsFull && !IsInitialScanCompleted)
                            {
                                IsInitialScanCompleted = true;
                                _owner.CheckUpdate(TaskPriority.Idle);
                            }

                            quotaExceeded = a.DeleteOnly;
                            // An error recorded in the pass wins over delete-only; only a pass
                            // with neither succeeds.
                            if (a.LastError != null)
                            {
                                a.Operation.Failed(a.LastError);
                            }
                            else if (a.DeleteOnly)
                            {
                                a.Operation.Failed(ServerException.CreateQuotaExceeded());
                            }
                            else
                            {
                                if (a.IsFull)
                                    full = true;
                                a.Operation.Succeeded(null);
                            }
                        }

                        // Account reload for quota recovery runs only when no pass remains.
                        // Otherwise a full success stamps LastAllSucceeded and reloads the
                        // account.
                        if (quotaExceeded && _all == null)
                        {
                            // 容量オーバーだったので容量を再取得。
                            // 容量オーバーから回復していれば再開されている
                            recoverFromQuotaExceeded();
                        }
                        else if (full)
                        {
                            LastAllSucceeded = RxTypeUtil.JavaTimeNow;
                            _owner.Account.Reload(TaskPriority.Normal);
                        }
                    }

                    // No waiting entry and nothing left in the pass, so this call has nothing more
                    // to start.
                    if (entry == null)
                        break;

                    // The source may have been removed since the request was queued.
                    var source = _owner.GetSourceById(entry.SourceId);
                    if (source == null)
                    {
                        entry.Operation.Failed(new SiteUnavailableException());
                        // Called with a null source so the entry leaves _executing; onCompleted
                        // then returns without calling ProcessWaiting again, because this loop
                        // continues.
                        onCompleted(entry, null);
                        continue;
                    }

                    begin(source, entry, deleteOnly);
                }
            }

            /// <summary>
            /// Ranks a source for all-pass order. 3 means some photos are not uploaded and some are
            /// waiting or uploading; 2 means photos are not uploaded and none are in flight; 1
            /// means empty and never fully scanned; 0 means everything else. Example: total 10,
            /// uploaded 8, WaitUpload 2 gives 3.
            /// </summary>
            private int getPriority(CImportSource s)
            {
                var stat = s.PhotoStatistics;
                if (stat.GetTotal() > stat.Uploaded)
                {
                    if (stat.WaitUpload > 0 || stat.Uploading > 0)
                        return 3;
                    return 2;
                }

                if (stat.IsEmpty() && !s.IsScanCompleted)
                {
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Reloading refreshes the quota state; a recovered account no longer reports
            /// IsQuotaExceeded, which lets scans run normally again.
            /// </summary>
            private void recoverFromQuotaExceeded()
            {
                _owner.Account.Reload(TaskPriority.Normal);
            }

            /// <summary>
            /// Caller must hold the lock. Returns the next source scan for the current pass, or
            /// null. Finished passes go into completed and are replaced by the pending one. When
            /// nothing at all remains, it runs unsafeAllCompleted.
            /// </summary>
            private Entry unsafePollByAll(
                IList<CImportSource> sources,
                IList<AllEntry> completed,
                out bool deleteOnly)
            {
                deleteOnly = false;
                Entry ret = null;
                while (_all != null)
                {
                    // Taken from the pass being polled, so it is correct even after a pending pass
                    // is promoted in this loop.
                    deleteOnly = _all.DeleteOnly;
                    foreach (var s in sources)
                    {
                        if (_all.Processed.ContainsKey(s.Id))
                            continue;

                        // Completed sources are recorded as processed without a scan.
                        if (s.Status == SourceStatus.Completed)
                        {
                            _all.Processed[s.Id] = null;
                        }
                        else
                        {
                            // Scans full if the pass is full or the source has no LastScanDate
                            // yet.
                            ret = new Entry(s.Id, _all.IsFull || !s.LastScanDate.HasValue, _all.Priority);
                            _all.Processed[s.Id] = ret;
                            // Goes directly into _executing; these entries never enter the waiting
                            // list.
                            _executing.Add(ret);
                            break;
                        }
                    }

                    // Getting past this point means every source is in Processed. Any non-null
                    // value is a scan still running, so the pass stays current until that scan's
                    // onCompleted clears it.
                    if (ret != null)
                        break;

                    // ここまで到達するのは全Folder完了した場合のみ。

                    if (_all.Processed.Values.Any(t => t != null))
                        break;

                    // The pass is finished; the pending pass, possibly null, becomes current and
                    // is polled in turn.
                    completed.Add(_all);

                    _all = _pendingAll;
                    _pendingAll = null;
                }

                // Runs whenever the whole queue drains, including after single-source scans, not
                // only at the end of an all pass.
                if (_all == null && _executing.Count == 0 && _waitingList.Count == 0)
                {
                    unsafeAllCompleted();
                }

                return ret;
            }

            /// <summary>
            /// Caller holds the lock. Resets entry numbering, and when a Ready source still has
            /// unuploaded photos it schedules a retry pass from SynchronizeRetryIntervals. Retries
            /// are skipped while the service is unavailable or the quota is exceeded. Whether or
            /// not a retry is scheduled, it finally starts a pixnail delete at Idle priority.
            /// </summary>
            private void unsafeAllCompleted()
            {
                Entry.ResetSeq();

                // UploadQueueに残った画像を処理する
                var retry = false;
                foreach (var s in _owner.CopySources())
                {
                    var stat = s.PhotoStatistics;
                    if (s.SiteStatus == SiteStatus.Ready &&
                        stat.Uploaded < stat.GetTotal())
                    {
                        retry = true;
                        break;
                    }
                }

                if (retry)
                {
                    // Syncの失敗して残った時。
                    if (!_owner.Host.IsServerServiceAvailable)
                    {
                        // 再試行しない
                        return;
                    }
                    else if (!_owner.Account.IsQuotaExceeded)
                    {
                        // Example: _allRetry 0 reads interval 0 and dispatches a pass at once;
                        // _allRetry 3 reads 30 minutes and sets _nextAllRetry for OnIdle to pick
                        // up.
                        if (_allRetry < SynchronizeRetryIntervals.Length)
                        {
                            var interval = SynchronizeRetryIntervals[_allRetry++];
                            SyncUtil.SyncLog.Info("AllScan completed. but unuploaded photos exits. retry={0}", _allRetry);
                            if (interval <= 0)
                            {
                                _nextAllRetry = 0;
                                // Queued through the owner's Dispatch rather than called here,
                                // where the executor lock is held and ProcessWaiting is partway
                                // through its loop.
                                _owner.Dispatch(() =>
                                {
                                    SynchronizeAll(false, false, TaskPriority.Normal);
                                }, true);
                            }
                            else
                            {
                                _nextAllRetry = RxTypeUtil.JavaTimeNow + interval;
                            }
                        }
                        else
                        {
                            // The index has passed the table, so nothing is scheduled; the next ui
                            // SynchronizeAll resets the counter.
                            SyncUtil.SyncLog.Info(
                                "AllScan completed. but unuploaded photos exits and retry exceeded.");
                            // 再試行回数オーバー
                        }
                    }
                }
                else
                {
                    // Every Ready source is fully uploaded, so the retry state is cleared.
                    _allRetry = 0;
                    _nextAllRetry = 0;
                }

                // 処理した端末からpixnailを削除する
                _owner.PixnailDelete(TaskPriority.Idle);
            }

            /// <summary>
            /// Caller holds the lock. Takes the highest-ranked waiting entry (the list's last)
            /// unless the current pass outranks it. deleteOnly starts from the account quota flag
            /// and is forced on by a delete-only pass.
            /// </summary>
            private Entry unsafePollFromWaiting(out bool deleteOnly)
            {
                var len = _waitingList.Count;
                deleteOnly = _owner.Account.IsQuotaExceeded;
                if (len == 0)
                {
                    return null;
                }

                var ret = _waitingList[len - 1];
                
                // A waiting entry joins the running pass: it is recorded in Processed so the pass
                // does not scan that source again, and it takes on the pass's full flag and
                // priority.
                if (_all != null)
                {
                    if (_all.DeleteOnly)
                        deleteOnly = true;
                    
                    if (!_all.Processed.ContainsKey(ret.SourceId))
                    {
                        _all.Processed[ret.SourceId] = ret;
                        if (_all.IsFull)
                            ret.IsFull = true;

                        if (ret.Priority < _all.Priority)
                            ret.Priority = _all.Priority;
                    }

                    // Only an entry whose source the pass already recorded can still be below the
                    // pass priority. Such an entry stays waiting. Example: pass at Normal, entry
                    // at Idle for a source the pass has already handled; it returns null and the
                    // pass's own work goes first.
                    if (ret.Priority < _all.Priority)
                        ret = null;
                }

                // Moved from waiting to executing together, so the map, the list and the set stay
                // consistent.
                if (ret != null)
                {
                    _waitingList.RemoveAt(len - 1);
                    _waitingMap.Remove(ret.SourceId);
                    _executing.Add(ret);
                }
                return ret;
            }

            /// <summary>
            /// Starts one source scan. An obsolete client fails at once. Otherwise server sources
            /// are applied first when never applied, or when the last apply failed and the service
            /// is available. The completion handler is attached in every branch.
            /// </summary>
            private void begin(CImportSource source, Entry e, bool deleteOnly)
            {
                if (_owner.IsClientObsolete)
                {
                    e.Operation.Failed(ServerException.CreateClientObsolete());
                }
                else
                {
                    var sync = false;
                    switch (_owner._serverSourcesApply.Status)
                    {
                        case SourceSyncStatus.Unknown:
                            sync = true;
                            break;

                        case SourceSyncStatus.Error:
                            if (_owner.Host.IsServerServiceAvailable)
                                sync = true;
                            break;
                    }

                    SyncUtil.SyncDebug(LogTag, source, "Scan started. {0}", e);
                    if (sync)
                    {
                        e.Operation.AttachCompletedVoid(
                            _owner.ApplyServerSources(TaskPriority.Normal), op =>
                            {
                                // A cancelled apply cancels the scan too; failed applies still go
                                // on to scan.
                                if (op.Status == AsyncOperationStatus.Canceled)
                                {
                                    e.Operation.Canceled();
                                    return;
                                }

                                e.Operation.Attach(syncSource(source, e, deleteOnly));
                            });
                    }
                    else
                    {
                        e.Operation.Attach(syncSource(source, e, deleteOnly));
                    }
                }

                // Hooked after the work is attached, so onCompleted sees the final status of the
                // scan.
                e.Operation.Completed += () => { onCompleted(e, source); };
            }

            /// <summary>
            /// Notifies the start of the scan, then cancels or aborts any running pixnail delete
            /// and scans only after it has ended. Either way the scan mode follows the entry's full
            /// flag.
            /// </summary>
            private IRxAsyncOperation<IPhotoSyncResult> syncSource(CImportSource source, Entry e, bool deleteOnly)
            {
                _owner.OnSynchronizeStarted(source);

                var deletePx = _owner._pixnailDelete.GetCurrent();
                RxTypeUtil.SafeCancelOrAbort(deletePx);
                // No delete, or one already finished, lets the scan start at once.
                if (deletePx == null || deletePx.Status.IsCompleted())
                    return source.DoSynchronize(e.IsFull ? CImportSource.ScanMode.FullScan : CImportSource.ScanMode.DiffScan, deleteOnly, e.Priority);

                var retOp = new DelegatingAsyncOperation<IPhotoSyncResult>();
                // Runs the scan whatever the delete's outcome, including a cancel caused by the
                // call above.
                retOp.AttachCompleted(deletePx, op =>
                {
                    retOp.Attach(source.DoSynchronize(e.IsFull ? CImportSource.ScanMode.FullScan : CImportSource.ScanMode.DiffScan, deleteOnly, e.Priority));
                });
                return retOp;
            }

            /// <summary>
            /// Removes the entry from _executing and updates the pass it belongs to. After that it
            /// reloads the account when server counts changed or the quota may have recovered, and
            /// logs the outcome. Then it restarts the queue and notifies the owner.
            /// </summary>
            private void onCompleted(Entry e, CImportSource source)
            {
                AllEntry retry = null;
                lock (this)
                {
                    // Missing means Cancel already cleared the queues, so nothing here may change.
                    if (!_executing.Remove(e))
                    {
                        CClient.Log.Info("Not executing. canceled? entry={0}, executing={1}", e, _executing.Count);
                        return;
                    }

                    Entry procEntry;
                    // Only the entry the pass recorded for this source clears its slot; another
                    // scan of the same source leaves the pass alone.
                    if (_all != null &&
                        _all.Processed.TryGetValue(e.SourceId, out procEntry) &&
                        ReferenceEquals(e, procEntry))
                    {
                        _all.Processed[e.SourceId] = null;
                        if (e.Operation.Status == AsyncOperationStatus.Failed)
                        {
                            var error = e.Operation.Error;
                            // A failure that is not quota and cannot continue aborts the whole
                            // pass: the pending pass takes over, and the aborted pass fails after
                            // the lock with this entry's error.
                            if (!LogicUtil.IsQuotaExceeded(error) && !_owner.CanContinueSynchronize(error))
                            {
                                retry = _all;
                                _all = _pendingAll;
                                _pendingAll = null;
                            }
                            else
                            {
                                // Quota failure turns the pass delete-only, and the first error is
                                // kept so the pass fails in the end.
                                if (LogicUtil.IsQuotaExceeded(error))
                                    _all.DeleteOnly = true;

                                if (_all.LastError == null)
                                    _all.LastError = error;
                            }
                        }
                    }
                }
                
                var change = false;
                // The account is reloaded when the server added or deleted photos, or when a quota
                // failure happened while the limit still exceeds the count. When quota is exceeded
                // and server deletions occurred, the recovery reload is used instead.
                if (e.Operation.Status == AsyncOperationStatus.Succeeded)
                {
                    var res = e.Operation.Result;
                    if (_owner.Account.IsQuotaExceeded && res.ServerDeleted > 0)
                    {
                        // 容量オーバーのときにTSで削除されればオーバーから回復するかもしれるので
                        // 読み込み直して再度容量を確認.
                        recoverFromQuotaExceeded();
                    }
                    else if (res.ServerAdded > 0 || res.ServerDeleted > 0)
                    {
                        change = true;
                    }
                }
                else if (e.Operation.Status == AsyncOperationStatus.Failed &&
                    LogicUtil.IsQuotaExceeded(e.Operation.Error) &&
                    _owner.Account.SyncPhotoLimit > _owner.Account.SyncPhotoCount)
                {
                    change = true;
                }

                if (change)
                    _owner.Account.Reload(TaskPriority.Normal);

                // Failed here rather than in ProcessWaiting, since this pass was already removed
                // from _all.
                if (retry != null)
                    retry.Operation.Failed(e.Operation.Error);

                // A null source comes from ProcessWaiting's missing-source path, whose loop
                // continues on its own.
                if (source == null)
                {
                    CClient.Log.Info("Source deleted. entry={0}", e);
                    return;
                }
                else
                {
                    switch (e.Operation.Status)
                    {
                        case AsyncOperationStatus.Succeeded:
                            SyncUtil.SyncDebug(LogTag, source, "Succeeded {0}", e);
                            break;

                        case AsyncOperationStatus.Failed:
                            SyncUtil.SyncInfo(LogTag, source, "Failed {0}. cause={1}", e, e.Operation.Error);
                            break;

                        case AsyncOperationStatus.Canceled:
                            SyncUtil.SyncDebug(LogTag, source, "Canceled {0}", e);
                            break;
                    }
                }

                // The queue is refilled before the owner recomputes IsSynchronizing, so a scan
                // that starts here keeps the flag set.
                ProcessWaiting();
                _owner.OnSynchronizeCompleted(source, e.Operation);
            }
        }

        /// <summary>
        /// Wraps Host.PixnailDelete as a single-run operation; syncSource reads its current run to
        /// wait for it.
        /// </summary>
        private class PixnailDeleteExecutor : SingleAsyncExecutor<int>
        {
            private readonly CClient _owner;

            public PixnailDeleteExecutor(CClient owner)
                : base(false)
            {
                _owner = owner;
            }

            /// <summary>
            /// Exposes the base class's Current; syncSource treats null as no delete running.
            /// </summary>
            public IRxAsyncOperation<int> GetCurrent()
            {
                return Current;
            }

            protected override IRxAsyncOperation<int> DoBegin(TaskPriority priority, out object state)
            {
                state = null;
                return _owner.PixnailDeleteCore(priority);
            }

            protected override void OnCompleted(IRxAsyncOperation<int> op, object state)
            {
                base.OnCompleted(op, state);
                SyncUtil.SyncLog.Debug("PixnailDelete completed({0}).", op.Status);
                // Failures caused by CanceledByBusyException are not logged.
                if (op.Status == AsyncOperationStatus.Failed &&
                    !(op.Error is CanceledByBusyException))
                {
                    CClient.Log.Info(op.Error, "Check update failed. {0}", _owner);
                }
            }
        }

        /// <summary>
        /// Wraps Host.CheckUpdate and remembers when it last succeeded and its last non-null
        /// result.
        /// </summary>
        private class CheckUpdateExecutor : SingleAsyncExecutor<ClientCheckUpdateResult>
        {
            private readonly CClient _owner;

            /// <summary>
            /// Replaced only by a non-null result, so a success without a result keeps the previous
            /// value.
            /// </summary>
            private ClientCheckUpdateResult _lastResult;
            private long _lastSucceeded;

            public CheckUpdateExecutor(CClient owner)
                : base(false)
            {
                _owner = owner;
            }

            /// <summary>
            /// Stays 0 until the first success, so CClient.OnIdle's periodic recheck waits for one
            /// successful check.
            /// </summary>
            public long LastSucceeded
            {
                get { return _lastSucceeded; }
                set { Interlocked.Exchange(ref _lastSucceeded, value); }
            }

            public ClientCheckUpdateResult LastResult
            {
                get { return _lastResult; }
            }

            protected override IRxAsyncOperation<ClientCheckUpdateResult> DoBegin(
                TaskPriority priority, out object state)
            {
                state = null;
                return _owner.CheckUpdateCore(priority);
            }

            /// <summary>
            /// Failures are logged and leave LastSucceeded and LastResult unchanged.
            /// </summary>
            protected override void OnCompleted(IRxAsyncOperation<ClientCheckUpdateResult> op, object state)
            {
                base.OnCompleted(op, state);
                if (op.Status == AsyncOperationStatus.Failed)
                {
                    CClient.Log.Info(op.Error, "Check update failed. {0}", _owner);
                }
                else if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    LastSucceeded = RxTypeUtil.JavaTimeNow;
                    if (op.Result != null)
                        Interlocked.Exchange(ref _lastResult, op.Result);
                }
            }
        }

        /// <summary>
        /// Executors are created before sources are added. The initial sources are added without
        /// taking the write lock while the object is still being built, and the account is attached
        /// later through SetAccount.
        /// </summary>
        public CClient(IClientHost host, DbClient client, ICollection<CImportSource> sources)
            : base(host)
        {
            _client = client;
            _clientUpdate = new Updator(this);
            _serverSourcesApply = new ApplyServerSourcesExecutor(this);
            _initSources = new InitSourcesExecutor(this);
            _synchronize = new SynchronizeExecutor(this);
            _pixnailDelete = new PixnailDeleteExecutor(this);
            _checkUpdate = new CheckUpdateExecutor(this);

            if (sources != null)
            {
                foreach (var source in sources)
                {
                    unsafeAddSource(source);
                }
            }
        }

        /// <summary>
        /// Periodic work: a daily full rescan or a due retry, status refresh of idle sources, and a
        /// 6-hourly update check. It reads _account, so SetAccount must have been called.
        /// </summary>
        protected internal void OnIdle()
        {
            if (!_account.IsAuthorized)
                return;

            var now = RxTypeUtil.JavaTimeNow;

            // A full pass is due when nothing is running and at least IdleSynchronizeInterval has
            // passed since the last successful full pass; otherwise any due retry is tried
            // instead.
            if (!_synchronize.IsSynchronizing && _synchronize.LastAllSucceeded > 0 &&
                now - _synchronize.LastAllSucceeded >= IdleSynchronizeInterval)
            {
                SynchronizeAll(true, false, TaskPriority.Idle);
            }
            else
            {
                _synchronize.OnIdle();
            }

            // Source status refresh is skipped while scans are running.
            if (!_synchronize.IsSynchronizing)
            {
                foreach (var s in CopySources())
                {
                    s.RefreshStatus(TaskPriority.Idle);
                }
            }

            if (!_checkUpdate.IsExecuting && _checkUpdate.LastSucceeded > 0 &&
                now - _checkUpdate.LastSucceeded >= IdleCheckUpdateInterval)
            {
                CheckUpdate(TaskPriority.Idle);
            }
        }

        /// <summary>
        /// Cancels all executor work, then empties the source collections under a write lock with a
        /// short timeout. If the lock times out it only copies the list via ToArrayWithRetry and
        /// leaves the maps filled. The collected sources are disposed after the lock is released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            CancelAll();

            CImportSource[] sources;
            // 全体ロックを掛けられないので最悪のだめ押しロック防止のため
            // 短めにタイムアウトするようにする。
            if (TryWrite(DisposeLockTimeout))
            {
                try
                {
                    sources = _sources.ToArray();
                    _sources.Clear();
                    _deviceIdToSource.Clear();
                    _idToSource.Clear();
                }
                finally
                {
                    EndWrite();
                }
            }
            else
            {
                Log.Warn("SourceFolder dispose lock timeout.");
                // 必要に応じてだめ押しロック
                sources = this.ToArrayWithRetry(_sources, 10);
            }

            foreach (var subFolder in sources)
            {
                subFolder.SafeDispose();
            }
        }
        
        //====================

        public void CancelAll()
        {
            // Cancels each executor; the synchronize executor also cancels each source's all-sync
            // and reports OnSynchronizeCanceled.
            _initSources.Cancel();
            _clientUpdate.Cancel();
            _checkUpdate.Cancel();
            _pixnailDelete.Cancel();
            _serverSourcesApply.Cancel();
            _synchronize.Cancel();
        }

        /// <summary>
        /// Returns false for the same instance or for a row with a different SysId. A null property
        /// set queues a full Reset; otherwise only the named properties are queued as changed.
        /// </summary>
        internal bool TryUpdate(DbClient client, ICollection<string> properties)
        {
            if (ReferenceEquals(client, _client))
                return false;
            if (client.SysId != _client.SysId)
                return false;
            if (properties != null)
            {
                _clientUpdate.Changed(client, properties);
            }
            else
            {
                _clientUpdate.Reset(client);
            }
            return true;
        }

        /// <summary>
        /// Swaps the entity under the write lock. An empty property set means nothing changed and
        /// suppresses the notification, while null notifies without naming properties.
        /// </summary>
        protected virtual void UpdateInModel(DbClient newEntity, HashSet<string> properties)
        {
            var notifyChanged = true;
            BeginWrite();
            try
            {
                Interlocked.Exchange(ref _client, newEntity);

                if (properties != null && properties.Count == 0)
                    notifyChanged = false;
            }
            finally
            {
                EndWrite();
            }

            if (notifyChanged)
                _clientUpdate.NotifyChanged(properties);
        }
        
        //====================

        private readonly List<CImportSource> _sources = new List<CImportSource>();
        /// <summary>
        /// Device ids are compared ordinally.
        /// </summary>
        private readonly IDictionary<string, CImportSource> _deviceIdToSource = new Dictionary<string, CImportSource>(
            StringComparer.Ordinal);
        private readonly IDictionary<int, CImportSource> _idToSource = new Dictionary<int, CImportSource>();

        /// <summary>
        /// Caller must hold the write lock, or be the constructor. Adding the same instance again
        /// does nothing. A source whose device id is already held under a different Id throws. The
        /// same device id with the same Id disposes and replaces the old instance, and the list is
        /// re-sorted after each add.
        /// </summary>
        private void unsafeAddSource(CImportSource source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            CImportSource sameDeviceId;
            if (_deviceIdToSource.TryGetValue(source.DeviceId, out sameDeviceId))
            {
                if (ReferenceEquals(source, sameDeviceId))
                    return;

                if (source.Id != sameDeviceId.Id)
                {
                    Log.Warn("DeviceId unmatch. deviceId={0}, orgId={1}, newId={2}",
                        source.DeviceId, sameDeviceId.Id, source.Id);
                    throw new ArgumentException("DeviceId unmatch. orgId=" + sameDeviceId.Id + ", newId=" + source.Id);
                }
                
                sameDeviceId.SafeDispose();
                _sources.Remove(sameDeviceId);
                _idToSource.Remove(sameDeviceId.Id);
            }

            _deviceIdToSource[source.DeviceId] = source;
            _idToSource[source.Id] = source;
            _sources.Add(source);

            unsafeSortSources();
        }

        /// <summary>
        /// Adds under the lock; the optional full scan at Normal priority and the "Sources"
        /// notification happen after the lock is released.
        /// </summary>
        internal void AddSource(CImportSource source, bool scan)
        {
            BeginWrite();
            try
            {
                unsafeAddSource(source);
            }
            finally
            {
                EndWrite();
            }

            if (scan)
                SynchronizeSource(source.Id, true, TaskPriority.Normal);

            _clientUpdate.NotifyChanged("Sources");
        }

        /// <summary>
        /// Returns false for an unknown id. Otherwise the source is disposed and its scans
        /// cancelled outside the lock.
        /// </summary>
        internal bool TryRemoveSource(int id)
        {
            CImportSource source;
            BeginWrite();
            try
            {
                source = unsafeRemoveSource(id);
                if (source == null)
                    return false;
            }
            finally
            {
                EndWrite();
            }

            source.SafeDispose();
            _synchronize.Cancel(source.Id);

            _clientUpdate.NotifyChanged("Sources");
            return true;
        }

        /// <summary>
        /// Caller holds the write lock; removes the source from all three collections and returns
        /// it, or returns null if the id is unknown.
        /// </summary>
        private CImportSource unsafeRemoveSource(int id)
        {
            CImportSource source;
            if (!_idToSource.TryGetValue(id, out source))
                return null;
            
            _idToSource.Remove(id);
            _deviceIdToSource.Remove(source.DeviceId);
            _sources.Remove(source);

            return source;
        }

        /// <summary>
        /// Ordinal by SortKey, the same key ProcessWaiting uses to break ties.
        /// </summary>
        private void unsafeSortSources()
        {
            _sources.Sort((CImportSource l, CImportSource r) =>
            {
                return string.CompareOrdinal(l.SortKey, r.SortKey);
            });
        }

        /// <summary>
        /// Returns the backing list itself; CopySources returns a snapshot taken under the read
        /// lock.
        /// </summary>
        public IList<CImportSource> Sources
        {
            get { return _sources; }
        }

        public CImportSource[] CopySources()
        {
            BeginRead();
            try
            {
                return _sources.ToArray();
            }
            finally
            {
                EndRead();
            }
        }

        public CImportSource GetSourceByDeviceId(string deviceId)
        {
            BeginRead();
            try
            {
                CImportSource source;
                return _deviceIdToSource.TryGetValue(deviceId, out source) ? source : null;
            }
            finally
            {
                EndRead();
            }
        }

        public CImportSource GetSourceById(int id)
        {
            BeginRead();
            try
            {
                CImportSource source;
                return _idToSource.TryGetValue(id, out source) ? source : null;
            }
            finally
            {
                EndRead();
            }
        }
        
        //====================

        public IRxAsyncOperation<CImportSource> RegisterSource(IImportSourceCreateRequest request, TaskPriority priority)
        {
            // The source is added only on success, with a full scan requested right away.
            var op = Host.RegisterImportSource(request, Id, priority);
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                    AddSource(op.Result, true);
            };
            return op;
        }

        // 削除できなければ Faulted
        public IRxAsyncOperation DeleteSource(int id, TaskPriority priority)
        {
            // Removes the source locally before asking the host, so lookups and new scans stop
            // seeing it at once. An unknown id succeeds immediately. If the host does not succeed,
            // the source is put back.
            CImportSource source;
            BeginWrite();
            try
            {
                source = unsafeRemoveSource(id);
            }
            finally
            {
                EndWrite();
            }
            if (source == null)
                return CompletedOperation<object>.Succeeded(null);

            var retOp = new DelegatingAsyncOperation<object>();
            retOp.AttachCompletedVoid(Host.DeleteImportSource(source, priority), op =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    SyncUtil.SyncInfo("Client-Delete", source, "succeeded");
                    source.SafeDispose();
                    // Recomputing from the remaining sources lowers the uploaded total, and
                    // updateUploadedPhotoCount passes the negative difference to the account.
                    RefreshPhotoStatistics(false);
                    retOp.Succeeded(source);
                }
                else
                {
                    var added = false;
                    BeginWrite();
                    try
                    {
                        // Re-insert only if no source with that device id has appeared meanwhile;
                        // otherwise this instance is disposed.
                        if (!_deviceIdToSource.ContainsKey(source.DeviceId))
                        {
                            added = true;
                            unsafeAddSource(source);
                        }
                    }
                    finally
                    {
                        EndWrite();
                    }

                    if (!added)
                        source.SafeDispose();
                    else
                        _clientUpdate.NotifyChanged("Sources");

                    // Failure passes the host's error on; any other non-success outcome becomes a
                    // cancel.
                    if (op.Status == AsyncOperationStatus.Failed)
                    {
                        SyncUtil.SyncInfo("Client-Delete", source, "failed. cause={0}", op.Error);
                        retOp.Failed(op.Error);
                    }
                    else
                    {
                        retOp.Canceled();
                    }
                }

                _clientUpdate.NotifyChanged("Sources");
            });
            return retOp;
        }
        
        //====================
        
        private readonly Updator _clientUpdate;
        /// <summary>
        /// Swapped with Interlocked.Exchange in UpdateInModel; the Id, Name and other getters read
        /// whatever instance is current.
        /// </summary>
        private DbClient _client;
        private CAccount _account;

        protected CAccount Account { get { return _account; } }

        /// <summary>
        /// Allowed once, and only for the account whose Id matches the client row's AccountId.
        /// </summary>
        internal void SetAccount(CAccount account)
        {
            if (_account != null)
                throw new InvalidOperationException("Account attached.");
            if (account.Id != _client.AccountId)
                throw new InvalidOperationException("Invalid account");

            _account = account;
        }

        /// <summary>
        /// The constructor takes an IClientHost, so the cast holds for hosts given there.
        /// </summary>
        protected new IClientHost Host { get { return (IClientHost)_host; } }

        public int Id { get { return _client.SysId; } }
        public string Type { get { return _client.Type; } }
        public string Name { get { return _client.Name; } }
        public string Model { get { return _client.Model; } }
        public string ServerId { get { return _client.ServerId; } }

        /// <summary>
        /// Read under the read lock, unlike the Sources property.
        /// </summary>
        public int SourceCount
        {
            get
            {
                BeginRead();
                try
                {
                    return _sources.Count;
                }
                finally
                {
                    EndRead();
                }
            }
        }

        /// <summary>
        /// Two concurrent folder syncs unless the account is quota limited, then one.
        /// </summary>
        internal int MaxConcurrentFolderSync
        {
            get
            {
                if (!_account.IsQuotaLimited)
                    return 2;
                return 1;
            }
        }

        /// <summary>
        /// Held as an int for Interlocked.Exchange; 1 means obsolete.
        /// </summary>
        private int _clientObsolete;

        public bool IsClientObsolete
        {
            get { return _clientObsolete > 0; }
        }

        /// <summary>
        /// The host callback runs on every call. Only an actual change raises the property
        /// notification and returns true.
        /// </summary>
        public bool SetClientObsolete(bool obsolete, bool forceEvents)
        {
            var n = obsolete ? 1 : 0;
            if (Interlocked.Exchange(ref _clientObsolete, n) == n)
            {
                Host.OnClientObsolete(obsolete, forceEvents);
                return false;
            }

            Host.OnClientObsolete(obsolete, forceEvents);
            _clientUpdate.NotifyChanged("IsClientObsolete");
            return true;
        }

        private int _clientDeleted;

        public bool IsClientDeleted
        {
            get { return _clientDeleted > 0; }
        }

        /// <summary>
        /// Same pattern as SetClientObsolete: the host is always told, and notification and true
        /// only come with a change.
        /// </summary>
        internal bool SetClientDeleted(bool deleted, bool forceEvents)
        {
            var n = deleted ? 1 : 0;
            if (Interlocked.Exchange(ref _clientDeleted, n) == n)
            {
                Host.OnClientDeleted(deleted, forceEvents);
                return false;
            }

            Host.OnClientDeleted(deleted, forceEvents);
            _clientUpdate.NotifyChanged("IsClientDeleted");
            return true;
        }

        private int _updateAvailable;

        public bool IsUpdateAvailable
        {
            get { return _updateAvailable > 0; }
        }

        /// <summary>
        /// Same pattern again; CheckUpdateCore calls it with forceEvents true on each successful
        /// check.
        /// </summary>
        internal bool SetUpdateAvailable(bool available, bool forceEvents)
        {
            var n = available ? 1 : 0;
            if (Interlocked.Exchange(ref _updateAvailable, n) == n)
            {
                Host.OnClientUpdateAvailable(available, forceEvents);
                return false;
            }

            Host.OnClientUpdateAvailable(available, forceEvents);
            _clientUpdate.NotifyChanged("IsUpdateAvailable");
            return true;
        }

        private string _latestVersion;

        /// <summary>
        /// Notifies only when the old value differs ordinally from the new one; string.Equals
        /// handles null on either side.
        /// </summary>
        public string LatestVersion
        {
            get { return _latestVersion; }
            set
            {
                if (!string.Equals(Interlocked.Exchange(ref _latestVersion, value), value, StringComparison.Ordinal))
                    _clientUpdate.NotifyChanged("LatestVersion");
            }
        }
        
        //====================

        private int _photoStatisticsLoaded;

        /// <summary>
        /// Until the first RefreshPhotoStatistics sets this, the incremental updates below are
        /// ignored.
        /// </summary>
        internal bool IsPhotoStatisticsLoaded
        {
            get { return _photoStatisticsLoaded > 0; }
            set { Interlocked.Exchange(ref _photoStatisticsLoaded, value ? 1 : 0); }
        }

        /// <summary>
        /// Summed over all sources; replaced wholesale by RefreshPhotoStatistics and adjusted by
        /// the Increment methods.
        /// </summary>
        private readonly PhotoUploadStatisticsImpl _photoStatistics = new PhotoUploadStatisticsImpl();

        public IPhotoUploadStatistics PhotoStatistics { get { return _photoStatistics; } }

        /// <summary>
        /// Matches by identity, so a replaced or removed source instance cannot change the totals.
        /// </summary>
        private bool unsafeSourceContains(CImportSource source)
        {
            CImportSource target;
            return _idToSource.TryGetValue(source.Id, out target) && ReferenceEquals(source, target);
        }

        /// <summary>
        /// Re-sums every source's statistics under the write lock. Example: previous uploaded 10,
        /// new sum 7 gives diff -3, which lowers the account's total by 3 and reloads it if quota
        /// is exceeded. initial=true skips the account update.
        /// </summary>
        public virtual void RefreshPhotoStatistics(bool initial)
        {
            BeginWrite();
            bool change;
            int diff;
            try
            {
                var newStatistics = new PhotoUploadStatisticsImpl();
                foreach (var s in _sources)
                {
                    newStatistics.UnsafeAdd(s.PhotoStatistics);
                }

                // 写真一覧表示機能を試験提供した時に詳細を読み込まず、基本カウントのみ取得していた場合がある.
                // (その場合は基本カウント取得後、詳細のみ取得を行い, クライアントのHIdden写真数が判断できず残容量を正しく計算できないため、該当フラグを作成)
                if(!this.IsPhotoStatisticsLoaded)
                {
                    this.IsPhotoStatisticsLoaded = true;
                }

                diff = newStatistics.Uploaded - _photoStatistics.Uploaded;
                change = _photoStatistics.Update(newStatistics);
            }
            finally
            {
                EndWrite();
            }

            if (!initial)
                updateUploadedPhotoCount(diff);

            if (change)
                _clientUpdate.NotifyChanged("PhotoStatistics");
        }

        /// <summary>
        /// Passes the change in uploaded photos to the account. A drop while quota is exceeded
        /// reloads the account, since space may have been freed.
        /// </summary>
        private void updateUploadedPhotoCount(int diff)
        {
            if (diff == 0)
                return;
            Account.IncrementTotalUploadedPhotoCount(diff);
            if (diff < 0 && Account.IsQuotaExceeded)
            {
                Account.Reload(TaskPriority.Normal);
            }
        }

        /// <summary>
        /// Applies the difference between a source's old and new statistics to each category.
        /// Example: org Uploaded 5 and cur Uploaded 8 add 3 to Uploaded, and also 3 to the account
        /// total when updateTotalUploaded is set.
        /// </summary>
        internal void OnSourcePhotoStatisticsReset(
            CImportSource source,
            IPhotoUploadStatistics cur, IPhotoUploadStatistics org,
            bool updateTotalUploaded)
        {
            if (!IsPhotoStatisticsLoaded)
                return;

            var change = false;

            int diff;
            BeginWrite();
            try
            {
                if (!unsafeSourceContains(source))
                    return;
                // |= so that a change in any one category triggers the notification.
                change |= _photoStatistics.IncrementUnknown(cur.Unknown - org.Unknown);
                change |= _photoStatistics.IncrementPreparing(cur.Preparing - org.Preparing);
                change |= _photoStatistics.IncrementUnavailable(cur.Unavailable - org.Unavailable);
                change |= _photoStatistics.IncrementWaitUpload(cur.WaitUpload - org.WaitUpload);
                change |= _photoStatistics.IncrementUploading(cur.Uploading - org.Uploading);
                diff = cur.Uploaded - org.Uploaded;
                change |= _photoStatistics.IncrementUploaded(diff);
            }
            finally
            {
                EndWrite();
            }

            if (updateTotalUploaded)
                updateUploadedPhotoCount(diff);

            if (change)
                _clientUpdate.NotifyChanged("PhotoStatistics");
        }

        /// <summary>
        /// Same guard order as the other Increment methods: a zero diff, unloaded statistics, or an
        /// unknown source instance change nothing and notify nothing.
        /// </summary>
        internal void IncrementPreparing(CImportSource source, int diff)
        {
            if (diff == 0)
                return;
            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                if (!unsafeSourceContains(source))
                    return;
                _photoStatistics.IncrementPreparing(diff);
            }
            finally
            {
                EndWrite();
            }

            _clientUpdate.NotifyChanged("PhotoStatistics");
        }

        /// <summary>
        /// Adjusts the waiting-upload count; ProcessWaiting's getPriority reads the per-source
        /// values that feed into it.
        /// </summary>
        internal void IncrementWaitUpload(CImportSource source, int diff)
        {
            if (diff == 0)
                return;
            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                if (!unsafeSourceContains(source))
                    return;
                _photoStatistics.IncrementWaitUpload(diff);
            }
            finally
            {
                EndWrite();
            }

            _clientUpdate.NotifyChanged("PhotoStatistics");
        }

        /// <summary>
        /// Only this and OnSourcePhotoStatisticsReset can also move the account's total uploaded
        /// count, and only when updateTotalUploaded is set.
        /// </summary>
        internal void IncrementUploaded(CImportSource source, int diff, bool updateTotalUploaded)
        {
            if (diff == 0)
                return;
            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                if (!unsafeSourceContains(source))
                    return;
                _photoStatistics.IncrementUploaded(diff);
            }
            finally
            {
                EndWrite();
            }

            if (updateTotalUploaded)
                updateUploadedPhotoCount(diff);
            _clientUpdate.NotifyChanged("PhotoStatistics");
        }

        /// <summary>
        /// Adjusts the in-progress upload count under the same guards.
        /// </summary>
        internal void IncrementUploading(CImportSource source, int diff)
        {
            if (diff == 0)
                return;
            if (!IsPhotoStatisticsLoaded)
                return;

            BeginWrite();
            try
            {
                if (!unsafeSourceContains(source))
                    return;
                _photoStatistics.IncrementUploading(diff);
            }
            finally
            {
                EndWrite();
            }

            _clientUpdate.NotifyChanged("PhotoStatistics");
        }
        
        //====================

        private readonly InitSourcesExecutor _initSources;

        /// <summary>
        /// Goes through the executor so its Status is updated; the apply executor and
        /// ProcessWaiting read that Status.
        /// </summary>
        protected IRxAsyncOperation InitSources(TaskPriority priority)
        {
            return _initSources.Begin(priority);
        }

        /// <summary>
        /// Virtual hook run by InitSourcesExecutor.
        /// </summary>
        protected virtual IRxAsyncOperation InitSourcesCore(TaskPriority priority)
        {
            return Host.InitImportSources(this, priority);
        }
        
        //====================
        
        private readonly ApplyServerSourcesExecutor _serverSourcesApply;

        /// <summary>
        /// Begin through the executor so concurrent callers share its single run.
        /// </summary>
        public IRxAsyncOperation ApplyServerSources(TaskPriority priority)
        {
            return _serverSourcesApply.Begin(priority);
        }

        /// <summary>
        /// When the host's apply finishes, whatever its status, a full all-pass is requested if the
        /// client has sources and no full scan has been requested yet.
        /// </summary>
        protected virtual IRxAsyncOperation ApplyServerSourcesCore(TaskPriority priority)
        {
            var op = Host.ApplyServerSources(this, priority);
            op.Completed += () =>
            {
                if (!_synchronize.IsScanAllRequested && SourceCount > 0)
                {
                    SynchronizeAll(true, false, TaskPriority.Normal);
                }
            };

            return op;
        }
        
        //====================

        private readonly SynchronizeExecutor _synchronize;

        /// <summary>
        /// Tells the account first, then queues or merges the pass.
        /// </summary>
        public IRxAsyncOperation SynchronizeAll(bool full, bool ui, TaskPriority priority)
        {
            Account.OnSynchronizeAllRequested();
            return _synchronize.SynchronizeAll(full, ui, priority);
        }

        /// <summary>
        /// An unknown id fails at once with SiteUnavailableException instead of being queued.
        /// </summary>
        public IRxAsyncOperation<IPhotoSyncResult> SynchronizeSource(int souceId, bool full, TaskPriority priority)
        {
            if (GetSourceById(souceId) == null)
                return CompletedOperation<IPhotoSyncResult>.Failed(new SiteUnavailableException());

            return _synchronize.Synchronize(souceId, full, priority);
        }

        public void CancelSynchronize()
        {
            _synchronize.Cancel();
        }

        /// <summary>
        /// onCompleted checks quota first, so this decides only for non-quota errors whether the
        /// pass continues. Obsolete or deleted clients and deleted accounts always stop it.
        /// Service-unavailable errors stop it only for quota-limited accounts.
        /// </summary>
        protected internal virtual bool CanContinueSynchronize(Exception error)
        {
            if (IsClientObsolete || IsClientDeleted || _account.IsAccountDeleted)
                return false;

            // Quota超過でない。
            if (LogicUtil.IsServiceUnavailable(error, true))
            {
                // MSの公開同期中は止める
                if (Account.IsQuotaLimited)
                    return false;
                return true;
            }

            if (LogicUtil.IsQuotaExceeded(error))
            {
                return false;
            }
            return true;
        }

        private int _synchronizing;

        /// <summary>
        /// Mirrors SynchronizeExecutor.IsSynchronizing and notifies only when the value flips.
        /// </summary>
        public bool IsSynchronizing
        {
            get { return _synchronizing > 0; }
            private set
            {
                var n = value ? 1 : 0;
                if (Interlocked.Exchange(ref _synchronizing, n) == n)
                    return;

                _clientUpdate.NotifyChanged("IsSynchronizing");
            }
        }

        /// <summary>
        /// The three handlers below recompute the flag before telling the host, so host code sees
        /// the current value.
        /// </summary>
        protected virtual void OnSynchronizeCanceled()
        {
            IsSynchronizing = _synchronize.IsSynchronizing;
            Host.OnSynchronizeCanceled();
        }

        protected virtual void OnSynchronizeStarted(CImportSource source)
        {
            IsSynchronizing = _synchronize.IsSynchronizing;
            Host.OnSynchronizeStarted(source);
        }

        protected virtual void OnSynchronizeCompleted(CImportSource source, IRxAsyncOperation op)
        {
            IsSynchronizing = _synchronize.IsSynchronizing;
            Host.OnSynchronizeCompleted(source, op);
        }

        /// <summary>
        /// Ids are sorted so repeated calls list sources in a stable order. If an id has no source
        /// any more, the slow path builds a shorter array.
        /// </summary>
        public CImportSource[] GetSynchronizingSources()
        {
            var ids = _synchronize.GetExecutingSourceIds();
            if (ids.Length == 0)
                return EmptyArrays<CImportSource>.Instance;
            
            // 順番を(比較的)一貫性があるように
            if (ids.Length > 1) Array.Sort(ids);
            
            var sources = new CImportSource[ids.Length];
            BeginRead();
            try
            {
                var i = 0;
                foreach (var id in ids)
                {
                    CImportSource source;
                    if (!_idToSource.TryGetValue(id, out source))
                        return unsafeGetSynchronizingSourcesSlow(ids);

                    sources[i++] = source;
                }

                return sources;
            }
            finally
            {
                EndRead();
            }
        }

        /// <summary>
        /// Caller holds the read lock; skips ids whose sources were removed.
        /// </summary>
        private CImportSource[] unsafeGetSynchronizingSourcesSlow(int[] ids)
        {
            CImportSource source;
            var list = new List<CImportSource>(ids.Length);
            foreach (var id in ids)
            {
                if (_idToSource.TryGetValue(id, out source))
                    list.Add(source);
            }
            return list.ToArray();
        }
        
        //====================

        private readonly PixnailDeleteExecutor _pixnailDelete;

        /// <summary>
        /// Also started by unsafeAllCompleted after the queue drains.
        /// </summary>
        public IRxAsyncOperation<int> PixnailDelete(TaskPriority priority)
        {
            return _pixnailDelete.Begin(priority);
        }

        protected virtual IRxAsyncOperation<int> PixnailDeleteCore(TaskPriority priority)
        {
            SyncUtil.SyncLog.Debug("PixnailDelete started.");
            return Host.PixnailDelete(this, priority);
        }
        
        //====================

        private readonly CheckUpdateExecutor _checkUpdate;

        /// <summary>
        /// Null until a check returns a non-null result.
        /// </summary>
        public ClientCheckUpdateResult LastCheckUpdateResult { get { return _checkUpdate.LastResult; } }

        public IRxAsyncOperation<ClientCheckUpdateResult> CheckUpdate(TaskPriority priority)
        {
            return _checkUpdate.Begin(priority);
        }

        /// <summary>
        /// Only the success path is handled here: it updates LatestVersion and the update flag
        /// (with forced events) before wrapping the host result.
        /// </summary>
        protected virtual IRxAsyncOperation<ClientCheckUpdateResult> CheckUpdateCore(TaskPriority priority)
        {
            var retOp = new DelegatingAsyncOperation<ClientCheckUpdateResult>();
            retOp.AttachSucceeded(Host.CheckUpdate(this, priority), (res) =>
            {
                LatestVersion = res.LatestClientVersion;
                SetUpdateAvailable(res.HasUpdate, true);
                retOp.Succeeded(new ClientCheckUpdateResult(res));
            });

            return retOp;
        }
        
        //====================

        public IRxAsyncOperation SetLicensee(string licenseeType, string licenseeReferenceToken, TaskPriority priority)
        {
            // Forwarded unchanged to the host.
            return Host.SetLicensee(licenseeType, licenseeReferenceToken, priority);
        }

        public IRxAsyncOperation<DeviceAuthToken> GetDeviceAuthToken(TaskPriority priority)
        {
            // Uses this client's Name as the machine name.
            return Host.GetDeviceAuthToken(Name, priority);
        }
        
        //====================
        
        public override string ToString()
        {
            // Used in log messages throughout the class.
            return "CClient[id=" + _client.SysId + ", serverId=" + _client.ServerId + "]";
        }
        
        //====================

        private static ILogger _log;

        /// <summary>
        /// Created lazily; CompareExchange keeps only the first logger stored, so concurrent first
        /// calls all return the same instance.
        /// </summary>
        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(CClient)), null);
                return _log;
            }
        }

        /// <summary>
        /// 24 hours in milliseconds, compared with JavaTimeNow differences in OnIdle.
        /// </summary>
        private const int IdleSynchronizeInterval = 24 * 3600 * 1000;
        /// <summary>
        /// 6 hours in milliseconds, the minimum gap between idle update checks.
        /// </summary>
        private const int IdleCheckUpdateInterval = 6 * 3600 * 1000;
    }
}
