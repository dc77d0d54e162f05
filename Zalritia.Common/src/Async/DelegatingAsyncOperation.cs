/*
 * Wraps one inner asynchronous operation at a time and turns its outcome into this operation's own
 * status, result or error. An Attach method builds a Listener, which first pushes any explicit
 * priority onto the inner operation. The listener then becomes the current listener and subscribes
 * to the inner Completed event. When that event fires, the listener either runs a user callback or
 * maps the inner status onto Succeeded, Failed or Canceled. Those three methods share _lock and a
 * finished-status check so that only the first of them takes effect, and they release the pending
 * Completed handlers outside the lock. Cancel, Abort and service lookup reach through the current
 * listener, the cancel operation and the last attached operation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Zalritia.Common.Async
{
    /// <summary>
    /// Status, result and error are written with Interlocked and often read without a lock; _lock
    /// guards the listener, the Completed handler list and the service list.
    /// </summary>
    public class DelegatingAsyncOperation<T>
        : IRxAsyncOperation<T>, ISupportAbort
    {
        /// <summary>
        /// Hides the listener's result type, so the owner can hold, cancel and dispose any listener
        /// through one field.
        /// </summary>
        private interface IListener
            : IDisposable
        {
            IRxAsyncOperation Operation { get; }
            bool Cancel();
        }

        /// <summary>
        /// TOwner is the owner's T; TRet is the inner operation's result type, which is Object for
        /// the Void attach methods.
        /// </summary>
        private class Listener<TOwner, TRet>
            : IListener
        {
            private readonly DelegatingAsyncOperation<TOwner> _owner;

            private IRxAsyncOperation _op;

            /// <summary>
            /// In every construction exactly one of these two is non-null, and _completed takes
            /// precedence in OnCompleted.
            /// </summary>
            private Delegate _succeeded;
            private Delegate _completed;

            public Listener(
                DelegatingAsyncOperation<TOwner> owner,
                IRxAsyncOperation op,
                Delegate succeeded,
                Delegate completed)
            {
                this._owner = owner;
                this._op = op;
                this._succeeded = succeeded;
                this._completed = completed;
                // This runs before the listener is published as current or subscribed, so the
                // inner operation gets the owner's explicit priority before it can report
                // completion here.
                this._owner.OnOperationAttaching(this._op);
            }

            public IRxAsyncOperation Operation
            {
                get { return this._op; }
            }
            public void Attach()
            {
                // Subscription happens only after the owner has stored this listener as current.
                // An inner DelegatingAsyncOperation that has already completed calls the handler
                // during this add, and OnCompleted would ignore a listener that is not yet
                // current.
                this._op.Completed += this.OnCompleted;
            }

            public bool Cancel()
            {
                return this._op.Cancel();
            }

            public void OnCompleted()
            {
                // Unsubscribes before anything else, so whichever branch follows, the inner
                // operation holds no further reference to this listener.
                this.Release();

                {
                    var op = this._owner;
                    lock (op._lock)
                    {
                        // A listener that was replaced by a later Attach, or detached, drops the
                        // inner outcome here; only the current listener drives the owner.
                        if (!ReferenceEquals(op._currentListener, this))
                            return; // ignore

                        // Clearing this under the lock means CancelExecute and AbortExecute no
                        // longer reach the finished inner operation.
                        op._currentListener = null;
                    }
                }
                // When a completed callback is present, the owner's status is left to that
                // callback. It must call Succeeded, Failed or Canceled itself, or the owner stays
                // unfinished.
                if (this._completed != null)
                {
                    // The choice follows the declared type of the callback's first parameter. A
                    // callback from AttachCompleted takes the typed branch, because that parameter
                    // is exactly IRxAsyncOperation<TRet>.
                    var prm = this._completed.Method.GetParameters()[0];
                    if (typeof(IRxAsyncOperation<TRet>).IsAssignableFrom(prm.ParameterType))
                    {
                        ((Action<IRxAsyncOperation<TRet>>)this._completed)((IRxAsyncOperation<TRet>)this._op);
                    }
                    else
                    {
                        ((Action<IRxAsyncOperation>)this._completed)(this._op);
                    }
                    return;
                }
                // Without a completed callback, the inner status maps onto the owner: success runs
                // the succeeded callback, and failure and cancellation are passed straight
                // through.
                switch (this._op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        {
                            // AttachSucceeded stores an Action<TRet>, which receives the inner
                            // result. The Void variants store a plain Action, which this as-cast
                            // turns into null.
                            var succ = this._succeeded as Action<TRet>;
                            if (succ != null)
                            {
                                // Result is read as object and cast; on the AttachSucceeded path
                                // it came from an IRxAsyncOperation<R> with R equal to TRet.
                                succ((TRet)this._op.Result);
                            }
                            else
                            {
                                ((Action)this._succeeded)();
                            }
                            break;
                        }
                    case AsyncOperationStatus.Failed:
                        this._owner.Failed(this._op.Error);
                        break;
                    case AsyncOperationStatus.Canceled:
                        this._owner.Canceled();
                        break;

                    // Any other status after completion is treated as a cancellation of the owner,
                    // with a warning.
                    default:
                        Log.Warn("Invalid completed status={0}",
                            this._op.Status);
                        this._owner.Canceled();
                        break;
                }
            }

            /// <summary>
            /// Disposing only unsubscribes; it neither cancels the inner operation nor changes the
            /// owner's state.
            /// </summary>
            void IDisposable.Dispose()
            {
                this.Release();
            }
            public void Release()
            {
                this._op.Completed -= this.OnCompleted;
            }

            public override string ToString()
            {
                return "Listener:" + this._op;
            }
        }
        /// <summary>
        /// This is the priority service returned by GetService. It routes changes through the
        /// owner's hooks, so subclasses can refuse them, and then forwards them to whichever inner
        /// operation supports priority.
        /// </summary>
        private class MySupportChangePriority<TOwner>
            : ISupportChangePriority
        {
            private readonly DelegatingAsyncOperation<TOwner> _owner;

            public MySupportChangePriority(DelegatingAsyncOperation<TOwner> owner)
            {
                this._owner = owner;
            }

            public bool ChangePriority(
                TaskPriority priority, bool moveToFirst)
            {
                // this.Priority is the current value, so OnPriorityChanging sees both the old and
                // the new priority; a refusal returns false before the inner operation is touched.
                if (!this._owner.OnPriorityChanging(priority, this.Priority))
                    return false;

                // Uses getServiceImpl rather than GetService, because GetService would hand back
                // this same wrapper for ISupportChangePriority.
                var cp =
                    (ISupportChangePriority)this._owner
                    .getServiceImpl(typeof(ISupportChangePriority));
                if (cp != null)
                {
                    // The inner result is ignored. The change is recorded on the owner below even
                    // when no inner operation supports priority or the inner one refuses.
                    cp.ChangePriority(priority, moveToFirst);
                }

                this._owner.OnPriorityChanged(priority, moveToFirst);
                return true;
            }

            public TaskPriority Priority
            {
                get
                {
                    // Lookup order is the owner's explicit priority, then the inner operation's
                    // priority, then Normal.
                    var mine = this._owner.ExplicitPriority;
                    if (mine.HasValue)
                        return mine.Value;

                    var cp =
                        (ISupportChangePriority)this._owner
                        .getServiceImpl(typeof(ISupportChangePriority));
                    if (cp != null)
                    {
                        return cp.Priority;
                    }

                    return TaskPriority.Normal;
                }
            }
        }

        /// <summary>
        /// Created lazily; concurrent first calls may each build a logger, but CompareExchange
        /// keeps only the first one stored. Each closed generic type has its own _log, but all are
        /// named after the open generic type.
        /// </summary>
        internal static ILogger Log
        {
            get
            {
                if(_log == null)
                {
                    Interlocked.CompareExchange(ref _log,
                        LoggerFactory.GetLogger(typeof(DelegatingAsyncOperation<>)),
                        null);
                }
                return _log;
            }
        }

        /* 変数・定数宣言 */
        private IRxAsyncOperation _lastOp;
        private ICancelable _cancelOp; // _lastOp に包含される
        /// <summary>
        /// Listener for the attached inner operation; each Attach call replaces it, and it is
        /// cleared when that operation completes or a null op is attached.
        /// </summary>
        private IListener _currentListener;

        /// <summary>
        /// Pending Completed handlers; set to null when completion is raised, so each stored
        /// handler is handed off once.
        /// </summary>
        private Delegate _completed;
        /// <summary>
        /// PriorityChanged handlers, updated with CompareExchange loops instead of _lock.
        /// </summary>
        private Delegate _priorityChanged;

        private readonly object _lock = new object();

        /// <summary>
        /// Only Cancel writes this field, setting it to 1, so IsCanceling stays true once Cancel
        /// has run on an unfinished operation.
        /// </summary>
        private int _canceling;
        /// <summary>
        /// Held as an int so that Interlocked.Exchange can write the enum.
        /// </summary>
        private int _status = (int)AsyncOperationStatus.NotReady;
        private Exception _error;
        /// <summary>
        /// Boxed so that Interlocked.Exchange(ref object) works for any T. It starts as a boxed
        /// default(T), so the cast in Result does not unbox null for a value-type T before a result
        /// is set.
        /// </summary>
        private object _result = (T)default(T);

        /// <summary>
        /// -1 means no explicit priority; any other value is the enum's int value.
        /// </summary>
        private int _explicitPriority = -1;
        /// <summary>
        /// 1 when the last priority change asked to move to first; this is applied to operations
        /// attached later.
        /// </summary>
        private int _moveToFirst = 0;
        private int _ignoreMoveToFirst = 0;
        /// <summary>
        /// Created on first request and then reused, so every ISupportChangePriority request
        /// returns the same object.
        /// </summary>
        private ISupportChangePriority _supportChangePriority;
        /// <summary>
        /// Extra service objects from AddService or ResetServices; they are searched before any
        /// inner operation.
        /// </summary>
        private IList<Object> _services;

        /* static メソッド */

        private static ILogger _log;

        /* コンストラクタ */

        public DelegatingAsyncOperation()
            : this(false)
        { /*nop*/ }

        /// <summary>
        /// The parameterless constructor starts NotReady; only a Ready operation can move to
        /// Executing through SetExecuting.
        /// </summary>
        public DelegatingAsyncOperation(bool initialReady)
        {
            this._status = initialReady ?
                (int)AsyncOperationStatus.Ready : (int)AsyncOperationStatus.NotReady;
        }

        /* インスタンスメソッド */

        public bool SetExecuting()
        {
            // An unlocked pre-check handles the common case, then the status is rechecked under
            // _lock so two callers cannot both see Ready and both succeed. NotReady or finished
            // operations return false and stay as they are.
            if (this.Status != AsyncOperationStatus.Ready)
                return false;

            lock (this._lock)
            {
                var st = this.Status;
                if (st != AsyncOperationStatus.Ready)
                    return false;
                this.Status = AsyncOperationStatus.Executing;
            }
            return true;
        }

        /* プロパティ */

        public T Result
        {
            get { return (T)this._result; }
            private set { Interlocked.Exchange(ref _result, value); }
        }

        public virtual string Name
        {
            get { return this.GetType().Name; }
        }

        public AsyncOperationStatus Status
        {
            get { return (AsyncOperationStatus)_status; }
            private set { Interlocked.Exchange(ref _status, (int)value); }
        }

        object IRxAsyncOperation.Result
        {
            get { return this.Result; }
        }
        public Exception Error
        {
            get { return _error; }
            private set { Interlocked.Exchange(ref _error, value); }
        }

        public event Action Completed
        {
            // A handler added before completion is stored until OnCompleted takes the list. Once
            // the status counts as completed, the handler is called at once, outside the lock, on
            // the adding thread. The check and the store share _lock with the status change, so a
            // handler added during completion lands on one side or the other.
            add
            {
                if (value == null)
                    return;

                {
                    lock (this._lock)
                    {
                        var st = this.Status;
                        if (!st.IsCompleted())
                        {
                            this._completed = Delegate.Combine(this._completed, value);
                            return;
                        }
                    }
                    this.RaiseCompleted(value);
                }
            }
            remove
            {
                if (value == null)
                    return;

                // After completion, removing a handler has no effect, because the list has already
                // been taken and cleared.
                lock (this._lock)
                {
                    this._completed = Delegate.Remove(this._completed, value);
                }
            }
        }

        public bool IsCanceling
        {
            get { return this._canceling != 0; }
        }
        public virtual bool Cancel()
        {
            // An operation that has already finished reports true only if it finished as Canceled.
            var st = this.Status;
            if (st.IsCompleted())
                return (st == AsyncOperationStatus.Canceled);

            Interlocked.Exchange(ref this._canceling, 1);
            this.CancelExecute();
            // Cancellation counts only if it completed synchronously. For example, the inner
            // operation completes as Canceled during listener.Cancel, its Listener calls Canceled
            // on this owner, and the status read here is Canceled. An inner operation that
            // finishes later makes this return false.
            return this.Status == AsyncOperationStatus.Canceled;
        }
        // Cancel()はCancelable(ST_NOT_READY|ST_READY)でのみ許可なので、
        // Interlock.Exchange を行った上で CancelExecute を呼ぶ
        protected virtual void CancelExecute()
        {
            // Both fields are read under _lock but used after it is released, so calls into other
            // operations are made without holding this lock.
            ICancelable cancelOp;

            { /* _cancelOp */
                lock(this._lock)
                    cancelOp = this._cancelOp;
            }
            if (cancelOp != null)
            {
                cancelOp.Cancel();
            }

            IListener listener;
            { /* _currentListener */
                lock (this._lock)
                    listener = this._currentListener;
            }
            if (listener != null)
            {
                listener.Cancel();
            }
        }

        public bool Abort()
        {
            // Unlike Cancel, this returns false for a finished operation even when it finished as
            // Canceled.
            if (this.Status.IsCompleted())
                return false;

            // A plain cancel is tried first; AbortExecute runs only when that did not leave the
            // status Canceled.
            if (this.Cancel())
                return true;

            this.AbortExecute();
            return this.Status == AsyncOperationStatus.Canceled;
        }
        // Abort()はIsAbortable(ST_NOT_READY|ST_READY|ST_EXECUTING)でのみ許可なので、
        // Cancel() のみでの失敗時に CancelExecute の代わりに呼ぶ
        protected virtual void AbortExecute()
        {
            // The cancel operation is aborted only if it exposes ISupportAbort through
            // IServiceProvider; the listener's inner operation is asked for the same service.
            IServiceProvider sp;

            { /* _cancelOp */
                lock(this._lock)
                    sp = this._cancelOp as IServiceProvider;
            }
            if (sp != null)
            {
                var abt = sp.GetService<ISupportAbort>();
                if (abt != null)
                    abt.Abort();
            }

            IListener listener;
            { /* _currentListener */
                lock(this._lock)
                    listener = this._currentListener;
            }
            if (listener != null)
            {
                var abt = listener.Operation.GetService<ISupportAbort>();
                if (abt != null)
                    abt.Abort();
            }
        }

        public DelegatingAsyncOperation<T> AttachSucceeded<R>(
            IRxAsyncOperation<R> op, Action<R> succeeded)
        {
            // A non-null succeeded is required even when op is null.
            if (succeeded == null)
                throw new ArgumentNullException("succeeded");
            // The result of SetExecuting is ignored. Attaching also works on a NotReady or
            // Executing owner and leaves its status unchanged in those cases.
            this.SetExecuting();

            // A null op detaches the current listener without completing this operation, and
            // _lastOp stays as it was.
            if (op == null)
            {
                IListener rem;
                lock (this._lock)
                {
                    rem = Interlocked.Exchange(ref this._currentListener, null);
                }
                rem.SafeDispose();
            }
            else
            {
                // The Listener constructor applies the explicit priority to op before the listener
                // is published.
                var lis = new Listener<T, R>(this, op, succeeded, null);
                IListener rem;
                lock (this._lock)
                {
                    // _lastOp keeps pointing at op after it completes, so service lookup can still
                    // reach op's services.
                    this._lastOp = op;
                    rem = Interlocked.Exchange(ref this._currentListener, lis);
                }
                // The replaced listener is disposed, which unsubscribes it. If its completion is
                // already running, the current-listener check in OnCompleted drops it.
                rem.SafeDispose();
                lis.Attach();
            }
            return this;
        }
        /// <summary>
        /// Same flow as AttachSucceeded, but the listener hands the finished op to completed
        /// instead of mapping its status, so completed must finish this operation.
        /// </summary>
        public DelegatingAsyncOperation<T> AttachCompleted<R>(
            IRxAsyncOperation<R> op, Action<IRxAsyncOperation<R>> completed)
        {
            if (completed == null)
                throw new ArgumentNullException("completed");
            this.SetExecuting();

            if (op == null)
            {
                IListener rem;
                lock (this._lock)
                {
                    rem = Interlocked.Exchange(ref this._currentListener, null);
                }
                rem.SafeDispose();
            }
            else
            {
                var lis = new Listener<T, R>(this, op, null, completed);
                IListener rem;
                lock (this._lock)
                {
                    this._lastOp = op;
                    rem = Interlocked.Exchange(ref this._currentListener, lis);
                }
                rem.SafeDispose();
                lis.Attach();
            }
            return this;
        }

        /// <summary>
        /// Success passes the inner result to Succeeded; failure and cancellation go through the
        /// listener's status mapping.
        /// </summary>
        public DelegatingAsyncOperation<T> Attach(IRxAsyncOperation<T> op)
        {
            return this.AttachSucceeded(op, res => this.Succeeded(res));
        }

        public DelegatingAsyncOperation<T> AttachVoid(IRxAsyncOperation op)
        {
            // The inner operation has no typed result, so success completes this operation with
            // default(T).
            return this.AttachSucceededVoid(op, () => this.Succeeded(default(T)));
        }
        public DelegatingAsyncOperation<T> AttachSucceededVoid(
            IRxAsyncOperation op, Action succeeded)
        {
            // Unlike the typed variants, a null op throws here rather than detaching.
            if (op == null)
                throw new ArgumentNullException("op");
            if (succeeded == null)
                throw new ArgumentNullException("succeeded");
            this.SetExecuting();

            var lis = new Listener<T, Object>(this, op, succeeded, null);
            IListener rem;
            lock (this._lock)
            {
                this._lastOp = op;
                rem = Interlocked.Exchange(ref this._currentListener, lis);
            }
            rem.SafeDispose();
            lis.Attach();
            return this;
        }
        public DelegatingAsyncOperation<T> AttachCompletedVoid(
            IRxAsyncOperation op, Action<IRxAsyncOperation> completed)
        {
            if (op == null)
                throw new ArgumentNullException("op");
            if (completed == null)
                throw new ArgumentNullException("completed");
            this.SetExecuting();

            var lis = new Listener<T, Object>(this, op, null, completed);
            IListener rem;
            lock(this._lock)
            {
                this._lastOp = op;
                rem = Interlocked.Exchange(ref this._currentListener, lis);
            }
            rem.SafeDispose();
            lis.Attach();
            return this;
        }

        public IRxAsyncOperation AttachedOperation
        {
            get
            {
                // Read without _lock; returns null once the attached operation has completed or
                // been detached.
                var lis = this._currentListener;
                if (lis == null)
                    return null;
                return lis.Operation;
            }
        }

        // このインスタンスの進行状態に影響なし
        public void SetCancelOp(ICancelable opToCancel)
        {
            lock (this._lock)
            {
                this._cancelOp = opToCancel;
                if (opToCancel != null)
                {
                    // A non-null argument replaces _lastOp, with null when it is not an
                    // IRxAsyncOperation; passing null clears only _cancelOp.
                    this._lastOp = opToCancel as IRxAsyncOperation;
                }
            }
        }

        /// <summary>
        /// Returns false when the operation has already finished, so the first of Canceled,
        /// Succeeded and Failed decides the outcome. For example, Failed(ex) after Succeeded(x)
        /// returns false, keeps Result as x and leaves Error unset.
        /// </summary>
        public bool Canceled()
        {
            lock (this._lock)
            {
                // Succeeded, Failed, Canceled のいずれかならバイパス
                if (this._status >= (int)AsyncOperationStatus.Succeeded)
                    return false;

                this.SetCanceled();
            }
            // Handlers are raised after the lock is released, so they do not run while _lock is
            // held.
            this.OnCompleted();
            return true;
        }
        /// <summary>
        /// Overrides run inside _lock; Canceled raises Completed afterwards whatever the override
        /// does.
        /// </summary>
        protected virtual void SetCanceled()
        {
            this.Status = AsyncOperationStatus.Canceled;
        }

        public bool Succeeded()
        {
            return this.Succeeded(default(T));
        }

        // Succeeded, Failed, Canceled のいずれかならバイパス
        public bool Succeeded(T result)
        {
            lock (this._lock)
            {
                // Succeeded, Failed, Canceled のいずれかならバイパス
                if (this._status >= (int)AsyncOperationStatus.Succeeded)
                    return false;

                this.SetSucceeded(result);
            }
            this.OnCompleted();
            return true;
        }
        /// <summary>
        /// Overrides run under _lock and must leave Status at a finished value, or later Succeeded,
        /// Failed and Canceled calls are not turned away.
        /// </summary>
        protected virtual void SetSucceeded(T result)
        {
            this.Result = result;
            this.Status = AsyncOperationStatus.Succeeded;
        }

        // Succeeded, Failed, Canceled のいずれかならバイパス
        public bool Failed(Exception error)
        {
            lock (this._lock)
            {
                // Succeeded, Failed, Canceled のいずれかならバイパス
                if (this._status >= (int)AsyncOperationStatus.Succeeded)
                    return false;

                this.SetFailed(error);
            }
            this.OnCompleted();
            return true;
        }
        protected virtual void SetFailed(Exception error)
        {
            this.Error = error;
            this.Status = AsyncOperationStatus.Failed;
        }

        /// <summary>
        /// True while Completed handlers are waiting; completion clears the list, so this then
        /// returns false.
        /// </summary>
        protected bool IsCompletedAttached()
        {
            lock (this._lock)
            {
                return this._completed != null;
            }
        }
        protected virtual void OnCompleted()
        {
            // PriorityChanged handlers are dropped first, so no priority notification is delivered
            // after completion; the add accessor also refuses new handlers once the status is
            // finished.
            Interlocked.Exchange(ref this._priorityChanged, null);

            Action cmp;
            lock(this._lock)
            {
                // The list is swapped out under _lock; a Completed add that arrives later sees the
                // finished status and calls its handler directly.
                cmp = (Action)this._completed;
                this._completed = null;
            }

            // The subclass hook runs before the handlers, so they observe its effects.
            this.OnCompletedCore();

            // do raise in release lock
            if (cmp != null)
            {
                this.RaiseCompleted(cmp);
            }
        }

        protected virtual void OnCompletedCore()
        {
            // nothing
        }

        /// <summary>
        /// The multicast delegate is invoked once. An exception from one handler skips the handlers
        /// after it in the list and is logged, not rethrown.
        /// </summary>
        protected virtual void RaiseCompleted(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to call completed. status={0}", this.Status);
            }
        }

        /* IServiceProvider */
        public virtual object GetService(Type type)
        {
            // In this class, this service is answered by the wrapper, which forwards to the inner
            // operation after applying the owner's hooks and explicit priority.
            if (type == typeof(ISupportChangePriority))
            {
                // ISupportChangePriorityはスレッド安全
                lock (this._lock)
                {
                    if (this._supportChangePriority == null)
                    {
                        this._supportChangePriority =
                            new MySupportChangePriority<T>(this);
                    }
                    return this._supportChangePriority;
                }
            }
            else
            {
                return this.getServiceImpl(type);
            }
        }

        private object getServiceImpl(Type type)
        {
            // Search order, where the first match wins: this object, added services in insertion
            // order, the current listener's operation, the cancel operation, then the last
            // attached operation.
            if (type.IsAssignableFrom(this.GetType()))
                return this;
            lock (this._lock)
            {
                if (this._services != null)
                {
                    foreach (var item in this._services)
                    {
                        if (type.IsAssignableFrom(item.GetType()))
                            return item;
                    }
                }

                // current
                {
                    var lstn = this._currentListener;
                    if (lstn != null)
                    {
                        var svc = RxTypeUtil.GetService(lstn.Operation, type);
                        if (svc != null)
                            return svc;
                    }
                }
                // cur
                {
                    var op = this._cancelOp as IRxAsyncOperation;
                    if (op != null)
                    {
                        var svc = RxTypeUtil.GetService(op, type);
                        if (svc != null)
                            return svc;
                    }
                }
                // last
                {
                    var op = this._lastOp;
                    if (op != null)
                    {
                        var svc = RxTypeUtil.GetService(op, type);
                        if (svc != null)
                            return svc;
                    }
                }
            }
            return null;
        }

        [Obsolete("Internal Only")]
        public TaskPriority? ExplicitPriority
        {
            get
            {
                var tmp = this._explicitPriority;
                // Any negative stored value reads as null.
                if(tmp < 0)
                    return null;
                return (TaskPriority)tmp;
            }
            protected set
            {
                // null is stored as -1.
                Interlocked.Exchange(
                    ref this._explicitPriority,
                    value.HasValue ? (int)value.Value : -1);
            }
        }

        /// <summary>
        /// The default allows every change; UncancelableDelegatingAsyncOperation overrides it.
        /// </summary>
        protected virtual bool OnPriorityChanging(TaskPriority newPriority, TaskPriority oldPriority)
        {
            return true;
        }
        protected virtual void OnPriorityChanged(TaskPriority priority, bool moveToFirst)
        {
            // Records the new priority as explicit, so the Priority getter and operations attached
            // later use it. Handlers run on the calling thread, and their exceptions are logged.
            Interlocked.Exchange(ref this._explicitPriority, (int)priority);
            Interlocked.Exchange(ref this._moveToFirst, moveToFirst ? 1 : 0);
            var d = (Action<TaskPriority, bool>)this._priorityChanged;
            if(d != null)
            {
                try
                {
                    d(priority, moveToFirst);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Failed to call PriorityChanged. priority={0}, first={1}",
                        priority, moveToFirst);
                }
            }
        }
        public event Action<TaskPriority, bool> PriorityChanged
        {
            add
            {
                // completedとごっちゃにしない
                if (value == null)
                    return;
                // A handler added after completion is ignored, unlike Completed, which calls a
                // late handler at once.
                var st = this.Status;
                if (st.IsCompleted())
                    return;

                // Retries until no other thread changed the list between the read and the swap.
                while(true)
                {
                    var d0 = this._priorityChanged;
                    var ds = Delegate.Combine(d0, value);
                    if (Interlocked.CompareExchange(
                        ref this._priorityChanged, ds, d0) == d0)
                    {
                        break;
                    }
                }
            }
            remove
            {
                if (value == null)
                    return;

                while (true)
                {
                    var d0 = this._priorityChanged;
                    // There is nothing to remove from an empty list.
                    if (d0 == null)
                        return;
                    var ds = Delegate.Remove(d0, value);
                    if (Interlocked.CompareExchange(
                        ref this._priorityChanged, ds, d0) == d0)
                    {
                        break;
                    }
                }
            }
        }

        [Obsolete("Internal Only")]
        public bool IgnoreMoveToFirst
        {
            get { return this._ignoreMoveToFirst != 0; }
            set { Interlocked.Exchange(ref this._ignoreMoveToFirst, value ? 1 : 0); }
        }
        /// <summary>
        /// Called from the Listener constructor for each newly attached operation. moveToFirst is
        /// passed only when the last change requested it and IgnoreMoveToFirst is off; the inner
        /// operation's answer is ignored.
        /// </summary>
        protected virtual void OnOperationAttaching(IRxAsyncOperation op)
        {
            var pri = this.ExplicitPriority;
            if (pri.HasValue)
            {
                var cp = op.GetService<ISupportChangePriority>();
                if (cp != null)
                {
                    cp.ChangePriority(pri.Value, !this.IgnoreMoveToFirst && this._moveToFirst != 0);
                }
            }
        }

        public override string ToString()
        {
            // For example, an instance of this class in Executing gives
            // "DelegatingAsyncOperation`1-Executing", because Type.Name carries the generic arity
            // suffix.
            return this.Name + "-" + this.Status;
        }

        /// <summary>
        /// Duplicates are kept; lookup returns the earliest matching entry.
        /// </summary>
        public void AddService(Object service)
        {
            if (service == null)
                throw new ArgumentNullException("service");
            lock(this._lock)
            {
                if (this._services == null)
                    this._services = new List<Object>(4);
                this._services.Add(service);
            }
        }
        /// <summary>
        /// Replaces all added services. null empties an existing list and does nothing when no list
        /// exists yet.
        /// </summary>
        protected void ResetServices(Object[] services)
        {
            lock (this._lock)
            {
                if (this._services == null)
                {
                    if (services == null)
                        return;
                    this._services = new List<Object>(services.Length);
                }
                else
                {
                    this._services.Clear();
                }
                if (services != null)
                {
                    foreach (var item in services)
                    {
                        this._services.Add(item);
                    }
                }
            }
        }
    }
}
