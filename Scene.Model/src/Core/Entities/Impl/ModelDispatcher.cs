/*
 * Runs model operations on the model thread and ties their Commit or Rollback to transaction
 * events. A call made on the model thread executes at once. Other calls, and any call with
 * alwaysAsync, join a queue that a single pending host callback drains. While OnCommitting has
 * raised the nesting count above zero, executed operations are kept in a list instead of being
 * committed; the outermost OnCommitted commits them, and OnRollbacked rolls them back. One lock
 * guards the shared lists and counters, while Execute, Commit and Rollback run outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Zalritia.Common;
using Zalritia.Common.Logging;



namespace Scene.Model.Core.Entities.Impl
{
    public class ModelDispatcher : IModelDispatcher
    {
        private readonly IHost _host;
        private readonly object _operationLock = new object();
        private List<IModelOperation> _queuedOperations;
        private List<IModelOperation> _executedOperations;
        private bool _txLock;
        /// <summary>
        /// Number of OnCommitting calls not yet matched by OnCommitted; above zero, executed
        /// operations must wait for the transaction outcome.
        /// </summary>
        private int _nestCount;

        /// <summary>
        /// Non-null while a host callback is pending, so Dispatch calls made before it runs share
        /// that one callback and one drain of the queue.
        /// </summary>
        private IRxAsyncOperation _dispatchOp;


        public ModelDispatcher(IHost host)
        {
            _host = host;
        }

        public void OnCommitting()
        {
            lock (_operationLock) {
                _nestCount++;
                if (!_txLock)
                    _txLock = true;
            }
        }

        /// <summary>
        /// Does nothing when no transaction is open. Otherwise it drops all nesting at once,
        /// whatever the depth, and clears the flag, without committing or rolling back the recorded
        /// operations.
        /// </summary>
        public void OnAborted()
        {
            lock (_operationLock) {
                if (_nestCount == 0)
                    return;

                _nestCount = 0;
                if (_txLock)
                    _txLock = false;
            }
        }

        public void OnCommitted()
        {
            IList<IModelOperation> list;
            lock (_operationLock) {
                // An inner commit only unwinds one level. After two OnCommitting calls, the first
                // OnCommitted leaves 1 and returns, and the second reaches 0 and commits the list.
                // The reset to 0 also covers a call with no matching OnCommitting, which would
                // otherwise leave -1.
                if (--_nestCount > 0)
                    return;

                _nestCount = 0;
                list = _executedOperations;
                _executedOperations = null;
                if (_txLock)
                    _txLock = false;
            }

            // Commit runs after the lock is released, so operation code never runs while the lock
            // is held.
            if (list != null) {
                foreach (var op in list) {
                    op.Commit();
                }
            }
        }

        public void OnRollbacked()
        {
            IList<IModelOperation> list;
            lock (_operationLock) {
                // A rollback with no open transaction is ignored; otherwise all nesting is dropped
                // at once, unlike in OnCommitted.
                if (_nestCount == 0)
                    return;

                _nestCount = 0;
                list = _executedOperations;
                _executedOperations = null;
                if (_txLock)
                    _txLock = false;
            }

            if (list != null) {
                foreach (var op in list) {
                    op.Rollback();
                }
            }
        }

        public void Dispatch(IModelOperation op, bool alwaysAsync)
        {
            if (op == null)
                throw new ArgumentNullException("op");

            // Execute runs before the lock is taken; the lock only decides whether Commit must
            // wait for the transaction.
            if (!alwaysAsync && _host.IsInModelThread) {
                op.Execute();

                lock (_operationLock) {
                    if (_nestCount > 0) {
                        if (_executedOperations == null)
                            _executedOperations = new List<IModelOperation>(10);
                        _executedOperations.Add(op);
                        return;
                    }
                }

                op.Commit();
            } else {
                lock (_operationLock) {
                    if (_queuedOperations == null)
                        _queuedOperations = new List<IModelOperation>();
                    _queuedOperations.Add(op);

                    // The callback clears _dispatchOp before draining, so a Dispatch that arrives
                    // while operations execute schedules a fresh callback instead of being left in
                    // the queue.
                    if (_dispatchOp == null) {
                        _dispatchOp = _host.DispatchInModelThread(() => {
                            lock (_operationLock) {
                                if (_dispatchOp == null)
                                    return;
                                _dispatchOp = null;
                            }
                            ExecuteInModelThread();
                        });
                    }
                }
            }
        }


        /// <summary>
        /// Takes the whole queue at once. If a transaction is open, every operation is recorded for
        /// OnCommitted or OnRollbacked and is executed here but not committed. Otherwise all
        /// operations execute first and then all commit, in queue order.
        /// </summary>
        protected void ExecuteInModelThread()
        {
            List<IModelOperation> list;
            bool async = false;
            lock (_operationLock) {
                list = _queuedOperations;
                _queuedOperations = null;
                if (list == null)
                    return;

                if (_nestCount > 0) {
                    async = true;
                    if (_executedOperations == null)
                        _executedOperations = new List<IModelOperation>(list);
                    else
                        _executedOperations.AddRange(list);
                }
            }

            foreach (var op in list) {
                op.Execute();
            }

            if (async) {
                return;
            }

            foreach (var op in list) {
                op.Commit();
            }
        }

        public bool CheckAccess()
        {
            return _host.IsInModelThread;
        }

        /// <summary>
        /// Conditional on DEBUG, so calls to it are removed from other builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void verifyAccess()
        {
            if (!_host.IsInModelThread)
                throw new InvalidOperationException("Not in model thread.");
        }

        [Conditional("NONE")]
        private void Trace(string message, params object[] args)
        {
            Log.Info(message, args);
        }


        public interface IHost
        {
            bool IsInModelThread { get; }
            IRxAsyncOperation DispatchInModelThread(Action action);
        }

        private static ILogger _log;
        /// <summary>
        /// Lazy creation without a lock: racing threads may each build a logger, but
        /// CompareExchange stores only the first, and the trailing ?? returns the stored one when
        /// this thread's store succeeded.
        /// </summary>
        internal static ILogger Log {
            get {
                return _log ?? System.Threading.Interlocked.CompareExchange(ref _log,
                        LoggerFactory.GetLogger(typeof(ModelDispatcher)), null) ?? _log;
            }
        }
    }
}
