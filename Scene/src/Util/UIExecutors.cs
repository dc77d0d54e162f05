using System;
using System.Windows.Threading;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using System.Threading;

namespace Scene.Util {
    /// <summary>
    /// This class is to handle operations to work with the UI thread
    /// </summary>
    public static class UIExecutors {
        /// <summary>
        /// Must be called before any other member; until then the dispatcher and queue are null.
        /// </summary>
        public static void Initialize(Dispatcher uiThread) {
            if (uiThread == null) {
                throw new ArgumentNullException("uiThread");
            }
            // Both fields are replaced, so a later call moves all work to the new dispatcher.
            Interlocked.Exchange(ref _dispatcher, uiThread);
            Interlocked.Exchange(ref _normalQueue, new DispatcherTimerQueue(uiThread, DispatcherPriority.Normal));
        }

        /// <summary>
        /// Gets true if the current thread is the UI thread.
        /// </summary>
        public static bool IsInUIThread {
            get {
                return _dispatcher.CheckAccess();
            }
        }

        /// <summary>
        /// Executes an action in the UI thread.
        /// </summary>
        /// <param name="action">
        /// an action to execute.
        /// </param>
        /// <returns>
        /// <see cref="DispatcherOperation"/> to track the operation.
        /// </returns>
        public static DispatcherOperation Dispatch(Action action) {
            // Wrapped so exceptions are logged and not raised on the dispatcher.
            var asyncAction = new Action(() => safeExecute(action));
            return _dispatcher.BeginInvoke(asyncAction);
        }

        /// <summary>
        /// Cancelling aborts the dispatcher operation; an action that has already run is not
        /// undone.
        /// </summary>
        public static ICancelable DispatchAsCancelable(Action action) {
            var op = UIExecutors.Dispatch(action);
            return RxTypeUtil.AsCancelable(
                () => op.Abort());
        }

        /// <summary>
        /// Schedules an action to the UI thread.
        /// </summary>
        /// <param name="action">
        /// an action to be executed.
        /// </param>
        /// <param name="delayInMillis">
        /// time in milliseconds to wait until the action will be executed.
        /// </param>
        /// <returns>
        /// an instance of <see cref="ICancelable"/> to cancel the schedule.
        /// </returns>
        public static ICancelable Schedule(Action action, int delayInMillis) {
            // Runs at Normal priority on the UI dispatcher after the delay; the returned handle
            // cancels it.
            return _normalQueue.Queue(action, delayInMillis);
        }

        /// <summary>
        /// Executes an action in the UI thread.
        /// </summary>
        /// <param name="action">
        /// an action to execute.
        /// </param>
        /// <remarks>
        /// if the current thread is the UI thread, the action is executed directly.
        /// Otherwise the action is executed via Dispatch.
        /// </remarks>
        public static void ExecuteOrDispatch(Action action) {
            // On the UI thread the action runs synchronously; elsewhere it is queued and this
            // returns at once.
            if (!_dispatcher.CheckAccess()) {
                Dispatch(action);
            }
            else {
                safeExecute(action);
            }
        }

        /// <summary>
        /// Swallows every exception and logs it at Info level, so callers never see a failure.
        /// </summary>
        private static void safeExecute(Action action) {
            try {
                action.Invoke();
            }
            catch(Exception ex) {
                LogUtil.Info(Log, ex, "Failed to execute UI operation.");
            }
        }

        internal static ILogger Log {
            get {
                // Created lazily; a concurrent first access may create the logger twice, which
                // only costs the extra creation.
                if (_log == null) {
                    _log = LoggerFactory.GetLogger(typeof(UIExecutors));
                }
                return _log;
            }
        }

        private static Dispatcher _dispatcher;
        private static DispatcherTimerQueue _normalQueue;
        private static ILogger _log;
    }
}
