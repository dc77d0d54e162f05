/*
 * Shares one run of an asynchronous job among its callers. Begin either returns the run in
 * progress, after raising its priority and marking the request as skipped, or calls DoBegin and
 * wraps the result in an UncancelableDelegatingAsyncOperation so callers cannot cancel the shared
 * run. AttachEvents clears the running slot when that run completes and then calls OnCompleted.
 * SingleAsyncExecutor adapts jobs without a typed result. SingleCountAsyncExecutor merges requests
 * by count into one pending entry, which starts when the current run ends.
 */
using System;
using System.Threading;
using Zalritia.Common.Async;

namespace Zalritia.Common.Async
{
    public abstract class SingleAsyncExecutor<TRet>
        : ICancelable
    {
        public SingleAsyncExecutor(bool allowLowerPriority)
        {
            this._allowLowerPriority = allowLowerPriority;
        }

        protected abstract IRxAsyncOperation<TRet> DoBegin(
            TaskPriority priority, out Object state);

        protected bool IsAllowLowerPriority
        {
            get { return this._allowLowerPriority; }
        }

        protected IRxAsyncOperation<TRet> Current
        {
            get { return this._op; }
        }

        public bool IsExecuting
        {
            get { return this._op != null; }
        }

        public bool IsRequestSkipped
        {
            get { return this._requestSkipped > 0; }
            set { Interlocked.Exchange(ref _requestSkipped, value ? 1 : 0); }
        }

        protected Object ExecutingState
        {
            get { return this._executingState; }
        }
        public virtual IRxAsyncOperation<TRet> Begin(TaskPriority priority)
        {
            // 呼び出し元が既に優先度を下げている場合には上げる…
            // （lock文の外でCancelしてもいいんだけど）
            // （まあagentのタイマーCBなので滅多に連発しないでしょう。リスクを取る）
            object state;
            UncancelableDelegatingAsyncOperation<TRet> retOp;
            lock (this)
            {
                // A run still in progress is shared: its priority is raised to the requested one
                // but never lowered, and the caller gets the same operation.
                if (this._op != null && !this._op.Status.IsCompleted())
                {
                    var chpri = this._op.GetService<ISupportChangePriority>();
                    if (chpri != null)
                    {
                        if (chpri.Priority < priority)
                            chpri.ChangePriority(priority, false);
                    }
                    this.IsRequestSkipped = true;
                    return this._op;
                }

                var retOp1 = this.DoBegin(priority, out state);
                // An operation that is already of the wrapper type is used as is. An executor that
                // disallows lower priority forces that setting off on it, while an executor that
                // allows lower priority leaves the operation's own setting.
                retOp = retOp1 as UncancelableDelegatingAsyncOperation<TRet>;
                if (retOp != null)
                {
                    if (!this._allowLowerPriority && retOp.IsAllowLowerPriority)
                        retOp.IsAllowLowerPriority = false;
                }
                else
                {
                    // Any other operation is wrapped using the executor's priority rule.
                    retOp = new UncancelableDelegatingAsyncOperation<TRet>(this._allowLowerPriority);
                    retOp.Attach(retOp1);
                }

                // Written with Interlocked because IsExecuting, Current and ExecutingState read
                // these fields without the lock.
                Interlocked.Exchange(ref this._op, retOp);
                Interlocked.Exchange(ref this._executingState, state);
                this.IsRequestSkipped = false;
            }
            // Handlers are attached after the lock is released; if retOp has already completed,
            // the handler runs here before Begin returns.
            this.AttachEvents(retOp, state);
            return retOp;
        }
        internal virtual void AttachEvents(
            UncancelableDelegatingAsyncOperation<TRet> retOp, Object state)
        {
            retOp.Completed += () =>
            {
                lock (this)
                {
                    // Clears the state only if it still belongs to this run rather than a newer
                    // one.
                    Interlocked.CompareExchange(ref this._executingState, null, state);
                    if (!ReferenceEquals(retOp, this._op))
                        return; // Cancel or 次のretOp
                    this._op = null;
                }
                // OnCompleted runs outside the lock, and only for the run that was still current.
                this.OnCompleted(retOp, state);
            };
        }
        protected virtual void OnCompleted(IRxAsyncOperation<TRet> op, Object state)
        {
            //nop
        }

        public virtual bool Cancel()
        {
            UncancelableDelegatingAsyncOperation<TRet> op;
            lock (this)
            {
                // The slot is emptied first, so this run's completion handler will not call
                // OnCompleted.
                op = Interlocked.Exchange(ref this._op, null);
                Interlocked.Exchange(ref this._executingState, null);
            }
            if (op == null)
                return true;
            // Cancel on the wrapper never cancels, so Abort goes on to AbortExecute, which aborts
            // the inner operations that expose ISupportAbort.
            if (op.Abort())
                return true;
            // Forces the wrapper to Canceled if the abort did not finish it, which releases its
            // waiters; false tells the caller the abort did not end the run by itself.
            op.Canceled(); //（なくてもいいはず）
            return false;
        }

        /// <summary>
        /// Wrapper of the shared run; null when idle or after Cancel.
        /// </summary>
        private UncancelableDelegatingAsyncOperation<TRet> _op;
        private readonly bool _allowLowerPriority;
        /// <summary>
        /// State returned by DoBegin for the current run and passed to OnCompleted.
        /// </summary>
        private Object _executingState;
        private int _requestSkipped;
    }

    public abstract class SingleAsyncExecutor
        : SingleAsyncExecutor<Object>
    {
        public SingleAsyncExecutor(bool allowLowerPriority)
            : base(allowLowerPriority)
        {
            // nop
        }

        protected sealed override IRxAsyncOperation<object> DoBegin(
            TaskPriority priority, out Object state)
        {
            var voidop = this.DoBeginVoid(priority, out state);
            // An operation already typed as IRxAsyncOperation<object> is returned directly; any
            // other is wrapped, so success yields a null result.
            var retop = voidop as IRxAsyncOperation<object>;
            if (retop == null)
            {
                retop = new DelegatingAsyncOperation<Object>().AttachVoid(voidop);
            }
            return retop;
        }

        protected abstract IRxAsyncOperation DoBeginVoid(
            TaskPriority priority, out Object state);
    }

    /// <summary>
    /// Each request carries a count. A running entry whose count covers the request serves it;
    /// otherwise the request merges into the single pending entry.
    /// </summary>
    public abstract class SingleCountAsyncExecutor<T>
        : SingleAsyncExecutor<T>
    {
        public SingleCountAsyncExecutor(bool allowLowerPriority)
            : base(allowLowerPriority)
        {
            // nop
        }

        protected abstract IRxAsyncOperation<T> DoBegin(
            int count, TaskPriority priority);

        public sealed override IRxAsyncOperation<T> Begin(TaskPriority priority)
        {
            // int.MaxValue asks for the largest count, so a running entry can serve it only if its
            // own count is int.MaxValue.
            return this.beginImpl(priority, int.MaxValue);
        }
        public IRxAsyncOperation<T> Begin(int count, TaskPriority priority)
        {
            return this.beginImpl(priority, count);
        }
        private IRxAsyncOperation<T> beginImpl(TaskPriority priority, int count)
        {
            Entry entry;
            lock(this)
            {
                if(this._current != null &&
                   !this._current.Operation.Status.IsCompleted() &&
                   this._current.Count >= count)
                {
                    this.IsRequestSkipped = true;
                    return this._current.Operation;
                }
                // Pending requests merge into one entry holding the largest count. For example,
                // while a run of count 10 is active, Begin(5) returns that run's operation.
                // Begin(20) then creates _next with 20, and a later Begin(15) leaves it at 20 and
                // returns the same pending operation.
                if (this._next == null)
                {
                    this._next = new Entry(count, this.IsAllowLowerPriority);
                }
                else if(this._next.Count < count)
                {
                    this._next.Count = count;
                }
                entry = this._next;
            }
            // While a run is in flight, base.Begin just returns that run, so the pending entry
            // waits for OnCompleted to start it.
            this.safeBegin(priority);
            return entry.Operation;
        }
        /// <summary>
        /// DoBegin throws InvalidOperationException when an entry is still running or none is
        /// pending. That only means nothing starts now, so the exception is swallowed.
        /// </summary>
        private void safeBegin(TaskPriority priority)
        {
            try
            {
                base.Begin(priority);
            }
            catch(InvalidOperationException)
            {
                // ignore
            }
        }

        protected sealed override IRxAsyncOperation<T> DoBegin(
            TaskPriority priority, out Object state)
        {
            state = null;
            Entry entry;
            lock (this)
            {
                if(this._current != null && !this._current.Operation.Status.IsCompleted())
                {
                    throw new InvalidOperationException(GetType().Name + ":Executing");
                }
                if(this._next == null)
                {
                    throw new InvalidOperationException(GetType().Name + ":No next");
                }
                // Promotes the pending entry; any request after this point creates a new _next.
                entry = this._current = this._next;
                this._next = null;
            }
            state = entry;
            try
            {
                return this.DoBegin(entry.Count, priority);
            }
            catch (Exception e)
            {
                // A throwing start ends this entry as a failed run: AttachEvents completes it
                // outside the lock and OnCompleted clears _current.
                return CompletedOperation<T>.Failed(e);
            }
        }
        internal override void AttachEvents(UncancelableDelegatingAsyncOperation<T> retOp, Object state)
        {
            // The base handler is subscribed first, so the executor clears its slots, and may
            // start the next entry, before the entry's operation completes with the run's result.
            base.AttachEvents(retOp, state);
            ((Entry)state).Operation.Attach(retOp);
        }
        protected override void OnCompleted(IRxAsyncOperation<T> op, Object state)
        {
            base.OnCompleted(op, state);
            bool start;
            lock (this)
            {
                // Cancelとかされた
                if (!ReferenceEquals(this._current, state))
                    return;
                this._current = null;
                start = this._next != null;
            }
            if(start)
            {
                // The next run inherits the finished run's priority when one is available, or
                // Normal otherwise, so a priority raised during the run carries over.
                var pri = TaskPriority.Normal;
                var cp = op.GetService<ISupportChangePriority>();
                if (cp != null)
                pri = cp.Priority;
                this.safeBegin(pri);
            }
        }

        private Entry _next;
        private Entry _current;

        private class Entry
        {
            /// <summary>
            /// Handed to callers as soon as the request is queued; it completes when the run it is
            /// attached to completes.
            /// </summary>
            public readonly UncancelableDelegatingAsyncOperation<T> Operation;
            /// <summary>
            /// The largest count requested for this entry, raised while the entry is still pending.
            /// </summary>
            public int Count;
            public Entry(int count, bool allowLowerPriority)
            {
                this.Operation = new UncancelableDelegatingAsyncOperation<T>(allowLowerPriority);
                this.Count = count;
            }
        }
    }
}
