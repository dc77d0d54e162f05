/*
 * Runs a callback repeatedly with a fixed pause between the end of one run and the start of the
 * next, using a one-shot Timer that is re-armed after each callback. All arming goes through
 * updateTimer, which records the next due time and calls Timer.Change only when the timeout
 * differs from _lastTimeout. onElapsed sets _lastTimeout to -1 first, because a one-shot timer
 * that has fired is no longer armed. A suspend counter stops the timer on the first Suspend and
 * re-arms it on the matching last Resume. An interval of -1 parks the timer, and the parameterless
 * constructor starts in that state until Init supplies a callback and an interval.
 */
using System;
using System.Threading;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Util
{
    public class FixedDelayTimer : IDisposable
    {
        private static ILogger _log;

        protected static ILogger Log
        {
            get
            {
                if (_log != null) { return _log; }

                // Before the logger factory is initialized a NullLogger is returned and nothing is
                // cached, so a real logger is picked up once one is available.
                if (!LoggerFactory.IsInitialized) { return Logging.Impl.NullLogger.Instance; }
                var lg = LoggerFactory.GetLogger(typeof(FixedDelayTimer));
                Interlocked.Exchange(ref _log, lg);
                return lg;
            }
        }

        private int _intervalInMillis = -1;
        private readonly object _timerLock = new object();
        /// <summary>
        /// int.MinValue means no due time is applied (not yet, or Reschedule forced a fresh one),
        /// so the next updateTimer calls Change.
        /// </summary>
        private int _lastTimeout = int.MinValue;
        private Timer _timer;
        private int _supendCount;
        private long _nextSchedule;
        private Action _timerFunc;

        public FixedDelayTimer(Action timerFunc, int intervalInMillis)
        {
            if (!isValidInterval(intervalInMillis)) { throw new ArgumentException("intervalInMillis < 0(" + intervalInMillis + ")"); }
            if (timerFunc == null) { throw new ArgumentNullException("timerFunc"); }

            _timerFunc = timerFunc;
            _intervalInMillis = intervalInMillis;
            // A period of -1 makes the timer fire once; onElapsed re-arms it after the callback
            // returns.
            _timer = new Timer(onElapsed, null, _intervalInMillis, -1);
        }

        public FixedDelayTimer()
        {
            _intervalInMillis = -1;
            // A due time of -1 creates the timer without starting it, and _timerFunc stays null
            // until Init.
            _timer = new Timer(onElapsed, null, _intervalInMillis, -1);
        }

        public void Init(Action timerFunc, int intervalInMillis)
        {
            if (!isValidInterval(intervalInMillis)) { throw new ArgumentException("intervalInMillis < 0(" + intervalInMillis + ")"); }
            if (timerFunc == null) { throw new ArgumentNullException("timerFunc"); }
            if (_timer == null) { throw new ObjectDisposedException("FixedDelayTimer"); }

            Interlocked.Exchange(ref _timerFunc, timerFunc);
            IntervalInMillis = intervalInMillis;
            // This arms the timer even when the interval equals the current one, a case where the
            // setter returns without touching the timer.
            updateTimer(IntervalInMillis);
        }

        public long NextScheduleInMillis { get { return _nextSchedule; } }

        static bool isValidInterval(int value)
        {
            // Zero and negatives other than -1 are rejected; -1 means parked.
            return (value > 0) || (value == -1);
        }

        void onElapsed(object o)
        {
            try
            {
                // After firing, the one-shot timer is idle. Recording -1 makes the later
                // updateTimer call Change again even when the interval is unchanged.
                Interlocked.Exchange(ref _lastTimeout, -1);
                if ((_timer == null) || (_supendCount > 0)) { return; }
                var f = _timerFunc;
                if (f == null) { return; }
                f();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the timer is re-armed below.
                Log.Warn(ex, "Unknown error in timer func={0}", _timerFunc);
            }

            // Checked again because Suspend may have run during the callback; re-arming here would
            // undo its stop.
            if (_supendCount > 0) { return; }
            updateTimer(_intervalInMillis);
        }

        void updateTimer(int timeout)
        {
            // 0 marks a parked timer. Otherwise the value is the current time from
            // RxTypeUtil.ToJavaTime plus the timeout; for example, a current time of 1,000,000 and
            // a timeout of 500 give 1,000,500.
            Interlocked.Exchange(ref _nextSchedule, timeout == -1 ? 0 : RxTypeUtil.ToJavaTime(DateTime.UtcNow) + timeout);
            // The first comparison avoids the lock in the common case; the second repeats it under
            // the lock because another thread may have changed _lastTimeout.
            if (timeout == _lastTimeout) { return; }
            lock (_timerLock)
            {
                if (timeout == _lastTimeout) { return; }
                Interlocked.Exchange(ref _lastTimeout, timeout);
                // Dispose takes the timer under the same lock, so Change is not called after the
                // timer has been removed.
                if (_timer == null) { return; }

                _timer.Change(timeout, -1);
            }
        }

        ~FixedDelayTimer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The timer is taken under _timerLock so updateTimer cannot be inside Change while it is
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Timer t;
            lock (_timerLock)
            {
                t = Interlocked.Exchange(ref _timer, null);
            }

            if (t != null)
            {
                RxTypeUtil.SafeDispose(t);
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        public int IntervalInMillis
        {
            get { return _intervalInMillis; }
            set
            {
                // Passing the current interval does nothing; Reschedule restarts the countdown
                // even then.
                rescheduleImpl(value, false);
            }
        }

        public void Reschedule(int interval)
        {
            rescheduleImpl(interval, true);
        }

        void rescheduleImpl(int interval, bool force)
        {
            if (!isValidInterval(interval)) { throw new ArgumentException("<= 1"); }
            if (_timer == null) { throw new ObjectDisposedException("FixedDelayTimer"); }
            var old = Interlocked.Exchange(ref _intervalInMillis, interval);
            if (!force && (old == interval)) { return; }

            // While suspended, only the new interval is stored; Resume arms the timer with it.
            if (_supendCount > 0) { return; }

            // Clearing _lastTimeout makes updateTimer call Change with the same timeout,
            // restarting the countdown from now.
            if (force) { Interlocked.Exchange(ref _lastTimeout, int.MinValue); }
            updateTimer(interval);
        }

        public bool IsSuspending
        {
            get
            {
                return _supendCount > 0;
            }
        }

        public int Suspend()
        {
            if (_timer == null) { throw new ObjectDisposedException("FixedDelayTimer"); }

            int nref = Interlocked.Increment(ref _supendCount);
            // Only the first of nested suspensions stops the timer; the others just count.
            if (nref != 1) { return nref; }

            updateTimer(-1);
            return nref;
        }

        public bool IsActive
        {
            get
            {
                return (_timer != null) && (_supendCount == 0) && (_intervalInMillis != -1);
            }
        }

        public int Resume()
        {
            if (_timer == null) { throw new ObjectDisposedException("FixedDelayTimer"); }

            int nref = Interlocked.Decrement(ref _supendCount);
            // An unmatched Resume is logged and the count is clamped to zero: from 0 the decrement
            // gives -1, which is reset to 0, and the timer is re-armed.
            if (_supendCount < 0)
            {
                Log.Warn("Resume count exceeds. func={0}", _timerFunc);
                Interlocked.Exchange(ref _supendCount, 0);
                nref = 0;
            }
            if (nref != 0) { return nref; }

            updateTimer(_intervalInMillis);
            return nref;
        }

        public override string ToString()
        {
            return GetType().Name + "=>" + _timerFunc;
        }
    }
}
