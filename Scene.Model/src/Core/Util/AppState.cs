using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Model.Core.Util {
	/// <summary>
	/// Flags are ints changed with Interlocked.Exchange so each setter can tell in one step whether
	/// the value really changed; an unchanged value raises no event.
	/// </summary>
	internal class AppState : IAppState {
		// The status 'busy' is distinguished from 'idle' by how much
		// user-initiated actions occurred recently.
		// To do this, we keep 'busyEnd' timestamp of when last user-initiated actions ended.
		// idle() -> busy():
		//  Leave idle state.
		//  Notify running queued operations of the busy state.
		//
		// busy() -> idle():
		//  Record current time ("busyEnd") for 'wait after non-busy' logic.
		//  Schedule idle check after IdleWaitInMillis.
		// 
		// Idle check:
		// If busy, do nothing and return.
		// Check current time and calculate remaining time since "busyEnd".
		// If some time should pass, schedule idle check again and return.
		// SetIdle(true) (polling -> idle)
		//  "idle" is raised.
		//  Schedule idle poll task depending on time passed since last poll().
		//  Set max idle queue run number to make the queue wait idle.
		//
		// Idle polling
		// if not idle, stop polling and return.
		// Check poll-time passed and schedule if any.

		const int PollIntervalInMillis = 900000; // 15min

		// Host interface.
		public interface IHost {
			// The time to wait (since last busy period) before starting "idle" state.
			int IdleWaitInMillis { get; }

			// Maximum number of idle queue tasks to run while no one is busy.
			int MaxIdleExecutions { get; }

			// Schedule idle checking task.
			ICancelable Schedule(Action action, string name, int timeoutInMillis);
		}

		private readonly IHost Host;
		private int _started;
		/// <summary>
		/// Starts busy, so nothing runs idle until IsBusy is first set to false and the wait has
		/// passed.
		/// </summary>
		private int _busy = 1; // Init as busy.
		private int _visible = 1; // Init as visible.
		private int _idle;
		private readonly AsyncOperationQueue _lock;
		private ICancelable _setIdle;
		private long _busyEnd;
		private ICancelable _idlePoll;
		private long _lastIdlePoll;
		private ILogger _log;

		public AppState(IHost host) {
			Host = host;
			_lock = new AsyncOperationQueue(0);
		}

		public event Action StateChanged;

		protected virtual void OnStateChanged() {
			Action c = StateChanged;
			if (c == null || !IsStarted) return;
			try {
				c();
			}
			catch (Exception ex) {
				LogUtil.Warn(Log, ex, "OnStateChanged.");
			}
		}

		// 'busy' state is exposed to user worker.
		public bool IsBusy {
			get { return _busy > 0; }
			set {
				IRxAsyncOperation[] queuedOps = null;
				bool idleChanged = false;
				lock (_lock) {
					int busy = value ? 1 : 0;
					// Returning here on an unchanged value keeps repeated sets from rescheduling
					// the idle check or notifying queued operations again.
					if (Interlocked.Exchange(ref _busy, busy) == busy) return;
					if (value) {
						// busy() - notification.
						_busyEnd = 0;
						// Zero lifts the limit that TrySetIdle sets while idle, so queued work is
						// no longer held back once the user is active.
						_lock.MaxExecutions = 0; // Allow any number of queued operation run in parallel.
						idleChanged = SetIdle(false);
					}
					else {
						// idle() - notification.
						_busyEnd = RxTypeUtil.JavaTimeNow;
						// The idle check reads this timestamp; zero while busy makes the remaining
						// wait come out as the full IdleWaitInMillis.
						unsafeScheduleTrySetIdle(Host.IdleWaitInMillis);
					}
					// Copied under the lock, but the busy notifications and events below run
					// outside it so callbacks cannot deadlock against this state.
					queuedOps = _lock.ExecutingOperations; // Get a copy of current updating queued operations
				}

				foreach (IRxAsyncOperation op in queuedOps) {
					ISupportBusy busyOp = op.GetService<ISupportBusy>();
					if (busyOp != null)
						busyOp.SetBusy(value);
				}

				// Raised only when this call actually left the idle state.
				if (idleChanged) OnIdleChanged(false); // Idle changed because we are busy now.
				OnStateChanged();
			}
		}

		/// <summary>
		/// Callers must hold the lock on _lock. Any pending idle check or poll is cancelled first,
		/// so at most one schedule is live.
		/// </summary>
		private void unsafeScheduleTrySetIdle(int timeout) {
			unsafeCancelSchedules();
			_setIdle = Host.Schedule(() => {
				// A cancelled schedule may still run; a null field marks it as stale.
				if (_setIdle == null) return;
				_setIdle = null;
				TrySetIdle();
			}, "AppState::TrySetIdle", timeout);
		}

		private void unsafeSchedulePollIdle(int timeout) {
			unsafeCancelSchedules();
			_idlePoll = Host.Schedule(() => {
				lock (this) {
					// A cancelled schedule may still run; a null field marks it as stale.
					if (_idlePoll == null) return; // Schedule does not guarantee that canceled task is not executed.
					_idlePoll = null;
				}
				PollIdle();
			}, "AppState::PollIdle", timeout);
		}

		private void unsafeCancelSchedules() {
			_setIdle = _setIdle.SafeCancel();
			_idlePoll = _idlePoll.SafeCancel();
		}

		// Try to enter 'idle' state.
		// Returns whether idle state has stated.
		protected virtual bool TrySetIdle() {
			bool idleChanged;
			bool schedulePollIdle = false;
			lock (_lock) {
				if (IsBusy || !IsStarted) return false; // False positive.
				int waitTimeout = Host.IdleWaitInMillis;
				long t = RxTypeUtil.JavaTimeNow;
				// Example with a 5000 ms wait: 1200 ms after busyEnd gives 3800 remaining; a
				// busyEnd in the future is capped at 5000.
				long remain =
					Math.Min(waitTimeout - (t - _busyEnd), waitTimeout);
				// Under 100 ms left counts as elapsed, so there is no near-zero reschedule.
				if (remain >= 100) {
					// Not passed enough time. Schedule "idle" check again.
					unsafeScheduleTrySetIdle(waitTimeout);
					return false;
				}

				idleChanged = SetIdle(true);
				// Called even when already idle; it then decides whether a periodic idle
				// notification is due.
				schedulePollIdle = unsafePollIdle();

				// Finish.
				// Limit executions while no user-initiated actions are happened.
				// To give priority foreground logics.
				_lock.MaxExecutions = Host.MaxIdleExecutions;
			}
			if (idleChanged) {
				OnIdleChanged(true);
				OnStateChanged();
			}
			else if (schedulePollIdle) {
				PollIdle();
			}

			return idleChanged;
		}

		// Periodically send "idle" state change notification.
		protected virtual void PollIdle() {
			bool idlePoll;
			lock (this) {
				// If SetIdle(true) is not succeeded, stop polling.
				if (!IsIdle) {
					return;
				}
				idlePoll = unsafePollIdle();
			}

			if (idlePoll)
				OnIdleChanged(true);
		}

		//Check if need to schedule idle changed poll, depending on
		//previous time of idle polling.
		private bool unsafePollIdle() {
			bool idlePoll = false;
			long t = RxTypeUtil.JavaTimeNow;
			long remain = 0;
			if (_lastIdlePoll > 0) {
				// Example: 600000 ms since the last poll leaves 300000; the next poll runs after
				// that many ms.
				remain = Math.Min(PollIntervalInMillis - (t - _lastIdlePoll), PollIntervalInMillis);
			}

			if (remain < 100) {
				// Passed long enough. send idle() now.
				idlePoll = true;
				_lastIdlePoll = t;
				unsafeSchedulePollIdle(PollIntervalInMillis);
			}
			else {
				unsafeSchedulePollIdle((int)remain);
			}
			return idlePoll;
		}

		//열기 상태를 노출합니다.
		public bool IsVisible {
			get { return _visible > 0; }
			set {
				int v;
				v = value ? 1 : 0;
				lock (_lock) {
					if (Interlocked.Exchange(ref _visible, v) == v) return;
				}
				OnStateChanged();
			}
		}

		protected bool IsStarted {
			get { return _started > 0; }
			private set { Interlocked.Exchange(ref _started, value ? 1 : 0); }
		}

		public event Action<bool> IdleChanged;

		protected virtual void OnIdleChanged(bool idle) {
			Action<bool> c = IdleChanged;
			if (c == null || !IsStarted) return;
			try {
				c(idle);
			}
			catch (Exception ex) {
				LogUtil.Warn(Log, ex, "OnIdleChanged failed. idle={0}", idle);
			}
		}

		public bool IsIdle {
			get { return _idle > 0; }
		}

		protected bool SetIdle(bool idle) {
			lock (this) {
				int i = idle ? 1 : 0;
				if (Interlocked.Exchange(ref _idle, i) == i)
					return false;
				// Clearing the poll time makes the next unsafePollIdle notify at once.
				_lastIdlePoll = 0;
				_idlePoll = _idlePoll.SafeCancel();
				return true;
			}
		}

		// Queue idle logic that is called when application is not busy.
		public IRxAsyncOperation<T> QueueIdle<T>(Func<IRxAsyncOperation<T>> task, TaskPriority priority) {
			// Runs through the same queue whose MaxExecutions is zero while busy and
			// MaxIdleExecutions while idle.
			return _lock.Queue<T>(task, priority);
		}

		public void Start() {
			lock (_lock) {
				// Events stay suppressed until started; idle is entered only by a later
				// busy-to-not-busy change.
				IsStarted = true;
				// Do not start idle at start.
			}
		}

		public void Stop() {
			lock (_lock) {
				IsStarted = false;
				SetIdle(false);
				unsafeCancelSchedules();
			}
			// Called outside the lock so cancellation callbacks do not run while it is held.
			_lock.CancelAll(true);
		}

		public override string ToString() {
			return "AppState[busy=" + IsBusy +
				", idle=" + IsIdle + ", visible=" + IsVisible + "]";
		}

		[Conditional("DEBUG")]
		internal void Trace(string message, params object[] args) {
			Log.Info(message, args);
		}

		protected ILogger Log {
			get {
				if (_log == null)
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(GetType()), null);
				return _log;
			}
		}
	}
}
