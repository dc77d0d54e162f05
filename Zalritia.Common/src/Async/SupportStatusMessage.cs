/*
 * Holds a status message that raises StatusMessageChanged only when the value actually changes.
 * Also defines an operation wrapper that refuses cancellation and, unless allowed, refuses
 * lowering its priority.
 */
using System;
using System.Threading;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Async
{
    public class SupportStatusMessage
        : ISupportStatusMessage
    {
        public SupportStatusMessage()
        { /*nop*/ }

        public string StatusMessage
        {
            get { return this._statusMessage; }
            set
            {
                // Exchange returns the previous value, so the event fires only when the old and
                // new values differ by ordinal comparison. For example, "a" to "a" raises nothing,
                // "a" to "b" raises once, and null to null raises nothing.
                if (!string.Equals(Interlocked.Exchange(ref _statusMessage, value), value, StringComparison.Ordinal))
                    this.OnStatusMessageChanged(value);
            }

        }
        protected virtual void OnStatusMessageChanged(string newMessage)
        {
            // Copied to a local so an unsubscribe on another thread cannot null it between the
            // check and the call; handler exceptions are logged, not rethrown.
            var hdlr = this.StatusMessageChanged;
            if(hdlr != null)
            {
                try
                {
                    hdlr();
                }
                catch (Exception ex)
                {
                    Log.Info(ex, "StatusMessageChanged failed.");
                }
            }
        }
        public event Action StatusMessageChanged;

        ///////////////////
        // internal

        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    Interlocked.CompareExchange(ref _log,
                        LoggerFactory.GetLogger(typeof(SupportStatusMessage)), (ILogger)null);
                }
                return _log;
            }
        }

        // var
        private string _statusMessage;

        // static
        private static ILogger _log;
    }

    public class UncancelableDelegatingAsyncOperation<T>
        : DelegatingAsyncOperation<T>
    {
        public UncancelableDelegatingAsyncOperation(bool allowLowerPriority)
            : this(allowLowerPriority, false)
        {
        }
        public UncancelableDelegatingAsyncOperation(
            bool allowLowerPriority, bool initialReady)
            : base(initialReady)
        {
            this.IsAllowLowerPriority = allowLowerPriority;
        }

        protected override bool OnPriorityChanging(
            TaskPriority newPriority, TaskPriority oldPriority)
        {
            // Refuses a change when the new value compares below the old one, unless lowering is
            // allowed; a refusal makes ChangePriority return false without touching the inner
            // operation.
            if (!this.IsAllowLowerPriority && oldPriority > newPriority)
                return false;
            return base.OnPriorityChanging(newPriority, oldPriority);
        }

        [Obsolete("Internal user only")]
        public bool IsAllowLowerPriority
        {
            get { return this._allowLowerPriority > 0; }
            set { Interlocked.Exchange(ref this._allowLowerPriority, value ? 1 : 0); }
        }

        ////////////////////////
        // var
        private int _allowLowerPriority;

        /// <summary>
        /// Returns true only if the operation is already canceled, and requests nothing, so Abort
        /// in the base class goes on to AbortExecute.
        /// </summary>
        public override bool Cancel()
        {
            // 呼ばれても Cancel しちゃだめ（処理が原因で…）
            return this.Status == AsyncOperationStatus.Canceled;
        }
    }
}
