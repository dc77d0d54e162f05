/*
 * Runs delayed actions from a queue sorted by due time, with the subclass's timer calling
 * OnElapsed. Queue adds an item and shortens the timer when the new item is due sooner. OnElapsed
 * takes every due item under the lock, rearms or stops the timer, then runs the items outside the
 * lock. Execute and Cancel race through a compare-exchange on each operation's status, so an
 * operation runs at most once and a canceled one never runs.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Util
{
	public abstract class TimerQueueBase
	{
		private readonly SortedQueue<long, Operation> _items = new SortedQueue<long, Operation>(Comparer<long>.Default);

		protected TimerQueueBase()
		{
		}

		public ICancelable Queue(Action action, int delayInMillis)
		{
			var operation = new Operation(this, action, delayInMillis);
			lock (_items)
			{
				_items.Push(operation.Schedule, operation);

				unsafeUpdateTimer();
			}
			return operation;
		}

		/// <summary>
		/// Callers must hold the lock on _items. The 10 ms floor means an item due in 5 ms arms a
		/// 10 ms interval, and an overdue one fires soon.
		/// </summary>
		private void unsafeUpdateTimer()
		{
			if (_items.FirstKey < NextScheduleInMillis || IntervalInMillis == -1)
			{
				IntervalInMillis = (int)Math.Max(_items.FirstKey - DateTime.UtcNow.ToJavaTime(), 10);
			}
		}

		private void Cancel(Operation item)
		{
			lock (_items)
			{
				_items.Remove(item.Schedule, i => i == item);
				if (_items.Count == 0)
					IntervalInMillis = -1;
			}
		}

		public void OnElapsed()
		{
			long now = DateTime.UtcNow.ToJavaTime();
			var executes = new List<Operation>();
			lock (_items)
			{
				while (_items.Count > 0 && _items.FirstKey <= now)
				{
					Operation item = _items.Pop();
					executes.Add(item);
				}

				if (_items.Count == 0)
				{
					// -1 marks the queue as empty, so the next Queue call rearms the timer.
					IntervalInMillis = -1;
				}
				else
				{
					unsafeUpdateTimer();
				}
			}

			// Actions run outside the lock so a slow one does not block Queue or Cancel. Each
			// exception is logged, and the remaining items still run.
			foreach (var item in executes)
			{
				try
				{
					item.Execute();
				}
				catch (Exception ex)
				{
					LogUtil.Warn(LoggerFactory.GetLogger(typeof(TimerQueueBase)), ex, "Failed to execute {0}", item);
				}
			}
		}

		private class Operation : IAsyncState, ICancelable
		{
			private const int Ready = 0;
			private const int Executing = 1;
			private const int Succeeded = 2;
			private const int Failed = 3;
			private const int Canceled = 4;

			private readonly Action _execute;
			private readonly TimerQueueBase _owner;
			public readonly long Schedule;

			private int _status;

			public Operation(TimerQueueBase owner, Action execute, int delayInMillis)
			{
				_owner = owner;
				_execute = execute;
				Schedule = DateTime.UtcNow.ToJavaTime() + delayInMillis;
			}

			public void Execute()
			{
				// Only a Ready operation moves to Executing, so a canceled or already-run one is
				// skipped here.
				if (System.Threading.Interlocked.CompareExchange(ref _status, Executing, Ready) != Ready)
					return;

				try
				{
					_execute();
					System.Threading.Interlocked.Exchange(ref _status, Succeeded);
				}
				finally
				{
					// When _execute throws, the status becomes Failed and the exception reaches
					// OnElapsed, which logs it.
					if (_status != Succeeded)
						System.Threading.Interlocked.Exchange(ref _status, Failed);
				}
			}

			public bool Cancel()
			{
				// Fails once execution has started or a previous cancel won, so it returns true at
				// most once.
				if (System.Threading.Interlocked.CompareExchange(ref _status, Canceled, Ready) != Ready)
					return false;
				_owner.Cancel(this);
				return true;
			}

			public AsyncOperationStatus Status
			{
				get
				{
					int status = _status;
					return status < 0 ? AsyncOperationStatus.Executing : (AsyncOperationStatus)status;
				}
			}

			public override string ToString()
			{
				return Status + " at " + Schedule.FromJavaTime() + ":" + _execute;
			}
		}

		protected abstract long NextScheduleInMillis { get; }
		protected abstract int IntervalInMillis { get; set; }
	}
}
