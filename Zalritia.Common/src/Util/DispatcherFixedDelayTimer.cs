/*
 * Runs an action repeatedly on a WPF Dispatcher, waiting the interval after each run finishes
 * before starting the next. Each Tick disables the DispatcherTimer, calls the action outside the
 * lock, then restarts the timer under the lock unless a Suspend or Dispose happened meanwhile. The
 * interval, suspend count and action are shared state guarded by lock(this). An Infinite interval
 * or a nonzero suspend count keeps the timer stopped.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using Zalritia.Common.Logging;
using Zalritia.Common.Logging.Impl;

namespace Zalritia.Common.Util
{
    public class DispatcherFixedDelayTimer : IDisposable
    {
        public DispatcherFixedDelayTimer(Dispatcher dispatcher, DispatcherPriority priority, Action timerFunc, int intervalInMillis)
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException("dispatcher");
            }

            if (!isValidInterval(intervalInMillis))
            {
                throw new ArgumentException("intervalInMillis < 0(" + intervalInMillis + ")");
            }

            if (timerFunc == null)
            {
                throw new ArgumentNullException("timerFunc");
            }

            // DispatcherTimer raises Tick on the dispatcher's thread, so the action runs there.
            _timer = new DispatcherTimer(priority, dispatcher);
            _timer.Tick += onElapsed;

            _timerFunc = timerFunc;

            _intervalInMillis = intervalInMillis;
            // Starts the timer at once unless the interval is Infinite.
            unsafeUpdateTimer();
        }

        /// <summary>
        /// Leaves the action null and the interval Infinite, so nothing runs until Init supplies
        /// both.
        /// </summary>
        public DispatcherFixedDelayTimer(Dispatcher dispatcher, DispatcherPriority priority)
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException("dispatcher");
            }

            _timer = new DispatcherTimer(priority, dispatcher);
            _timer.Tick += onElapsed;
        }

        /// <summary>
        /// Arguments are validated before the disposed check, so bad arguments throw
        /// ArgumentException even after Dispose.
        /// </summary>
        public void Init(Action timerFunc, int intervalInMillis)
        {
            if (!isValidInterval(intervalInMillis))
            {
                throw new ArgumentException("intervalInMillis < 0(" + intervalInMillis + ")");
            }

            if (timerFunc == null)
            {
                throw new ArgumentNullException("timerFunc");
            }

            if (_timer == null)
            {
                throw new ObjectDisposedException("FixedDelayTimer");
            }

            lock (this)
            {
                _timerFunc = timerFunc;

                _intervalInMillis = intervalInMillis;
                unsafeUpdateTimer();
            }
        }

        public DispatcherOperation BeginInvoke(Action action, DispatcherPriority priority)
        {
            return _timer.Dispatcher.BeginInvoke(action, priority);
        }

        public long NextScheduleInMillis
        {
            get { return _nextSchedule; }
        }

        /// <summary>
        /// Accepts positive values or Timeout.Infinite; 0 and every other negative value fail.
        /// </summary>
        private static bool isValidInterval(int value)
        {
            // Timeout.Infinityは -1 と同じ
            return value > 0 || value == Timeout.Infinite;
        }

        /// <summary>
        /// Caller must hold the lock or be the constructor. Example: with interval 500 and no
        /// suspension, the timer starts and the next schedule becomes now plus 500; otherwise the
        /// timer stops and the schedule resets to 0.
        /// </summary>
        private void unsafeUpdateTimer()
        {
            if (_intervalInMillis != Timeout.Infinite && _supendCount == 0)
            {
                _timer.Interval = TimeSpan.FromMilliseconds(_intervalInMillis);
                _timer.Start();

                // Timer停止中のスケジュール時刻は 0, Timer動作中は次回実行予定時刻となる
                Interlocked.Exchange(ref _nextSchedule, RxTypeUtil.ToJavaTime(DateTime.UtcNow) + _intervalInMillis);
            }
            else
            {
                _timer.Stop();
                Interlocked.Exchange(ref _nextSchedule, 0);
            }
        }

        /// <summary>
        /// Caller must hold the lock. checkTimerState is false only for the post-action check in
        /// onElapsed, where the timer was disabled on purpose at the start of the tick.
        /// </summary>
        private bool unsafeIsActive( bool checkTimerState )
        {
            if (_timer == null || _supendCount > 0)
            {
                return false;
            }

            if ( checkTimerState )
            {
                // タイマー起動前と終了処理(タイマー起動中 && タイマー内の処理中)の判定
                if ( !_timer.IsEnabled ) { return false; }
            }

            // 以下なら true
            //   Dispose前 && Timer動作中(supendCount == 0)
            return true;
        }

        private void onElapsed(object s, EventArgs args)
        {
            try
            {
                Action timerFunc;

                lock (this)
                {
                    if (!unsafeIsActive(true))
                    {
                        return;
                    }
                    // Disabling first means no ticks arrive while the action runs, so the delay is
                    // measured from its end.
                    _timer.IsEnabled = false;
                    timerFunc = _timerFunc;
                }

                // Null when the two-argument constructor was used and Init has not been called.
                if (timerFunc != null)
                {
                    timerFunc();
                }
            }
            catch (Exception e)
            {
                // Exceptions from the action are logged, not rethrown, so the rescheduling below
                // still happens.
                LogUtil.Warn(Log, e, "Unknown error in timer func={0}", this._timerFunc);
            }

            lock (this)
            {
                // False here because the timer is disabled by design; a Dispose or Suspend during
                // the action prevents the restart.
                if (!unsafeIsActive(false))
                {
                    return;
                }

                unsafeUpdateTimer();
            }
        }

        ~DispatcherFixedDelayTimer()
        {
            Dispose(false);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Swapping in null makes repeated Dispose calls stop the timer at most once, and the
            // null _timer marks the instance as disposed for the other members.
            DispatcherTimer timer = Interlocked.Exchange(ref _timer, null);
            if (timer != null)
            {
                timer.Stop();
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #endregion
        #region member getter/setter

        /// <summary>
        /// Caches the logger lazily; until LoggerFactory is initialized it returns NullLogger
        /// without caching it, so a later call can still get the real logger.
        /// </summary>
        protected static ILogger Log
        {
            get
            {
                if (_log != null) { return _log; }
                if (!LoggerFactory.IsInitialized) { return NullLogger.Instance; }

                ILogger tmp = LoggerFactory.GetLogger(typeof(DispatcherFixedDelayTimer));
                Interlocked.Exchange(ref DispatcherFixedDelayTimer._log, tmp);

                return tmp;
            }
        }

        public int IntervalInMillis
        {
            get { return _intervalInMillis; }

            set
            {   // 不正な値は代入しない
                if (!isValidInterval(value))
                {
                    // Infinite と 1以上以外は例外 ( 上書きしない &)
                    throw new ArgumentException("<= 1");
                }

                lock (this)
                {
                    // 値の変更がない
                    if (_intervalInMillis == value)
                    {
                        return;
                    }

                    // Disposeは例外
                    if (_timer == null)
                    {
                        throw new ObjectDisposedException("DispacherFixedDelayTimer");
                    }

                    // 起動中に Infinite 以外をセットする場合はタイマ停止
                    if (value != Timeout.Infinite && unsafeIsActive(true))
                    {
                        _timer.Stop();
                    }

                    _intervalInMillis = value;

                    // タイマ再起動
                    unsafeUpdateTimer();
                }
            }
        }

        /// <summary>
        /// Suspensions nest: each call adds one and stops the timer, which runs again only after as
        /// many Resume calls. Returns the new count.
        /// </summary>
        public int Suspend()
        {
            lock (this)
            {
                if (_timer == null)
                {
                    throw new ObjectDisposedException("DispacherFixedDelayTimer");
                }

                _supendCount++;
                unsafeUpdateTimer();

                return _supendCount;
            }
        }

        public bool IsActive
        {
            get
            {
                lock(this)
                {
                    return unsafeIsActive(true);
                }
            }
        }

        public int Resume()
        {
            lock (this)
            {
                if (_timer == null)
                {
                    throw new ObjectDisposedException("DispacherFixedDelayTimer");
                }

                // Example: after two Suspend calls, Resume returns 1 and the timer stays stopped;
                // the next Resume returns 0 and restarts it unless the interval is Infinite. Extra
                // calls are clamped at 0 with a warning.
                _supendCount--;
                if (_supendCount < 0)
                {
                    Log.Warn("Resume count exceeds. func={0}", _timerFunc);
                    _supendCount = 0;
                }

                unsafeUpdateTimer();

                return _supendCount;
            }
        }

        public override string ToString()
        {
            return GetType().Name + "=>" + _timerFunc;
        }

        #endregion
        /// <summary>
        /// Null after Dispose; members test it to detect disposal.
        /// </summary>
        private DispatcherTimer _timer;
        private int _supendCount;

        private static ILogger _log;
        private int _intervalInMillis = Timeout.Infinite;

        private Action _timerFunc;

        /// <summary>
        /// Written through Interlocked and read by NextScheduleInMillis without the lock.
        /// </summary>
        private long _nextSchedule;
    }
}
