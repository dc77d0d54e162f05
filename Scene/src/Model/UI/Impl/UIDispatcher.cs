using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Scene.Model.Core;

namespace Scene.Model.UI.Impl {
    public enum UIOperationDispatch {
        /// <summary>
        /// Use default strategy - if the object is in UI thread, synchronously execute. Otherwise, asynchronously execute.
        /// </summary>
        Auto,
        /// <summary>
        /// Always execute asynchronously.
        /// </summary>
        Async,
        /// <summary>
        /// Executes the operation after locking the model object.
        /// </summary>
        ModelLock,

        /// <summary>
        /// Names used by the completion of UI operations: Always is Async, Inplace is Auto.
        /// </summary>
        Always = Async,
        Inplace = Auto,
    }

    public interface IUIDispatcher {
        /// <summary>
        /// Returns true when called on the UI thread. Auto mode uses this to choose between
        /// synchronous and asynchronous execution.
        /// </summary>
        bool CheckAccess();
        void Dispatch(IUIOperation op, UIOperationDispatch mode);
        bool IsUpdating { get; }
    }

    public interface IUIOperation {
        void Execute();
        /// <summary>
        /// Called after Execute, as the end of the operation.
        /// </summary>
        void End();
    }

    /// <summary>
    /// Runs UI operations on the UI thread through its host. Operations that cannot run in place
    /// are queued in order and run as one batch by a single pending dispatch: every operation of
    /// the batch is executed, then every one is ended. While a batch runs IsUpdating is true, so
    /// the UI entities updated by it hold back their notifications until their operation ends,
    /// and the views see all the values of the batch at once.
    /// </summary>
    public class UIDispatcher : IUIDispatcher {
        public interface IHost {
            bool IsInUIThread { get; }

            /// <summary>
            /// Runs the action on the UI thread after delayInMillis (zero or less: at once).
            /// </summary>
            ICancelable DispatchInUIThread(Action action, int delayInMillis);
        }

        /// <summary>
        /// Model changes (ModelLock) are gathered for this long before the UI copies them, so a
        /// burst of changes (e.g. counters during a sync) becomes one refresh. An Auto or Async
        /// operation queued meanwhile runs the whole queue at once, keeping the order.
        /// </summary>
        private const int ModelLockDelayInMillis = 50;

        private readonly IHost _host;
        private readonly object _lock = new object();
        private List<IUIOperation> _queued;
        private bool _dispatchPending;
        private bool _delayedPending;
        /// <summary>
        /// Depth of running batches; touched on the UI thread only.
        /// </summary>
        private int _updating;

        public UIDispatcher(IHost host) {
            if (host == null)
                throw new ArgumentNullException("host");
            _host = host;
        }

        public bool CheckAccess() {
            return _host.IsInUIThread;
        }

        public bool IsUpdating {
            get { return _updating > 0; }
        }

        public void Dispatch(IUIOperation op, UIOperationDispatch mode) {
            if (op == null)
                throw new ArgumentNullException("op");

            switch (mode) {
                case UIOperationDispatch.Auto:
                    if (_host.IsInUIThread) {
                        // In place: an exception of Execute reaches the caller, End still runs.
                        try {
                            op.Execute();
                        } finally {
                            op.End();
                        }
                    } else {
                        enqueue(op, false);
                    }
                    break;
                case UIOperationDispatch.Async:
                    enqueue(op, false);
                    break;
                case UIOperationDispatch.ModelLock:
                    // Sent while the model is locked (from its change events): never run in
                    // place; the operation takes the model's read lock itself when it runs.
                    enqueue(op, true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("mode", mode, "Unknown UIOperationDispatch.");
            }
        }

        private void enqueue(IUIOperation op, bool delayed) {
            bool now = false;
            bool later = false;
            lock (_lock) {
                if (_queued == null)
                    _queued = new List<IUIOperation>();
                _queued.Add(op);

                if (!delayed) {
                    if (!_dispatchPending)
                        now = _dispatchPending = true;
                } else if (!_dispatchPending && !_delayedPending) {
                    later = _delayedPending = true;
                }
            }

            if (now)
                schedule(false, 0);
            if (later)
                schedule(true, ModelLockDelayInMillis);
        }

        private void schedule(bool delayed, int delayInMillis) {
            try {
                _host.DispatchInUIThread(() => run(delayed), delayInMillis);
            } catch {
                // Nothing got scheduled: the next operation tries again.
                lock (_lock) {
                    if (delayed)
                        _delayedPending = false;
                    else
                        _dispatchPending = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Takes the whole queue; operations queued while it runs go to the next dispatch. A
        /// delayed run that finds the queue already taken does nothing.
        /// </summary>
        private void run(bool delayed) {
            List<IUIOperation> list;
            lock (_lock) {
                if (delayed)
                    _delayedPending = false;
                else
                    _dispatchPending = false;
                list = _queued;
                _queued = null;
            }
            if (list == null)
                return;

            _updating++;
            try {
                // A failing operation is logged and does not stop the others; each one is ended
                // even when its Execute failed, so a held-back update is always closed.
                foreach (var op in list) {
                    try {
                        op.Execute();
                    } catch (Exception ex) {
                        LogUtil.Warn(Log, ex, "UI operation failed. {0}", op);
                    }
                }
                foreach (var op in list) {
                    try {
                        op.End();
                    } catch (Exception ex) {
                        LogUtil.Warn(Log, ex, "UI operation end failed. {0}", op);
                    }
                }
            } finally {
                _updating--;
            }
        }

        public override string ToString() {
            return "UIDispatcher[updating=" + _updating + "]";
        }

        private static ILogger _log;
        private static ILogger Log => _log ?? System.Threading.Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(UIDispatcher)), null) ?? _log;
    }
}
