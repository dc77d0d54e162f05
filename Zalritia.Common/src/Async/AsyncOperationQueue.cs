/*
 * Queue that limits how many asynchronous operations run at once and starts waiting ones by
 * priority level. Queue wraps a factory in an Entry and hands back that entry's proxy operation at
 * once. Poll moves entries from the waiting queue into the executing list until MaxExecutions is
 * reached, and calls each entry's Execute outside the lock. When the inner operation completes,
 * OnCompleted frees its slot and polls again. The priority queue field is both the waiting store
 * and the lock for the executing list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalritia.Common.Util;

namespace Zalritia.Common.Async
{
	public class AsyncOperationQueue
	{
		private readonly IList<Entry> _executing;
		/// <summary>
		/// Waiting entries by priority level, highest level first; Poll scans levels from 2
		/// downwards.
		/// </summary>
		private readonly PriorityQueue<Entry> _lock = new PriorityQueue<Entry>(2);
		private int _maxExecutions;
		private int _minPriority;

		public AsyncOperationQueue(int maxExecutions)
		{
			_maxExecutions = maxExecutions;
			_executing = new List<Entry>(maxExecutions);
		}

		public TaskPriority MinPriority
		{
			get { return (TaskPriority) _minPriority; }
			set
			{
				int val = (int) value;
				// Exchange returns the old threshold. Polling is needed only when the threshold
				// drops, because waiting lower-level entries may then start.
				if (Interlocked.Exchange(ref _minPriority, val) > val)
				{
					Poll();
				}
			}
		}

		public int MaxExecutions
		{
			get { return _maxExecutions; }
			set
			{
				int old = Interlocked.Exchange(ref _maxExecutions, value);
				if (value > old)
				{
					Poll();
				}
			}
		}


		/// <summary>
		/// The factory is not called here. It runs when Poll starts the entry, and the caller
		/// follows the proxy operation that is returned.
		/// </summary>
		public IRxAsyncOperation<T> Queue<T>(Func<IRxAsyncOperation<T>> operation, TaskPriority priority)
		{
			Entry<T> newEntry = new Entry<T>(this, operation, priority);
			lock (_lock)
			{
				_lock.AddLast(newEntry, newEntry.Priority);
				if (_executing.Count > _maxExecutions)
				{
					return newEntry.Operation;
				}
			}
			Poll();
			return newEntry.Operation;
		}

		/// <summary>
		/// Both lists are copied under the lock and then handled outside it, so completion handlers
		/// never run while the lock is held. Waiting entries are marked Canceled directly, and
		/// running ones are asked to cancel, or to cancel or abort when abort is true.
		/// </summary>
		public void CancelAll(bool abort)
		{
			IList<Entry> waiting;
			Entry[] executing;
			lock (_lock)
			{
				waiting = _lock.Clear();
				executing = _executing.ToArray();
			}
			foreach (Entry entry in waiting)
			{
				entry.Canceled();
			}
			foreach (Entry entry in executing)
			{
				entry.Cancel(abort);
			}
		}

		/// <summary>
		/// Works like CancelAll, but waiting entries fail with the given error and running ones are
		/// aborted so that they also end with it.
		/// </summary>
		public void Abort(Exception error)
		{
			if (error == null)
			{
				throw new ArgumentNullException("error");
			}
			IList<Entry> waiting;
			Entry[] executing;
			lock (_lock)
			{
				waiting = _lock.Clear();
				executing = _executing.ToArray();
			}
			foreach (Entry entry in waiting)
			{
				entry.Failed(error);
			}
			foreach (Entry entry in executing)
			{
				entry.Abort(error);
			}
		}

		public IRxAsyncOperation[] ExecutingOperations
		{
			get
			{
				lock (_lock)
				{
					return _executing.ToArray(entry => entry.GetOperation());
				}
			}
		}

		public int TotalOperations
		{
			get
			{
				lock (_lock)
				{
					return _executing.Count + _lock.Count;
				}
			}
		}

		/// <summary>
		/// Each pass takes one entry under the lock and executes it outside the lock. Execute may
		/// finish synchronously and call OnCompleted, which polls again before this loop checks
		/// capacity.
		/// </summary>
		protected void Poll()
		{
			while (true)
			{
				Entry entry;
				lock (_lock)
				{
					if (_executing.Count >= _maxExecutions)
					{
						break;
					}
					if (_minPriority == 0)
					{
						entry = _lock.Poll();
					}
					else
					{
						entry = null;
						// With _minPriority 1, levels 2 and then 1 are tried, and level 0 entries
						// stay queued until the threshold is lowered.
						for (int level = 2; level >= _minPriority; level--)
						{
							entry = _lock.Poll(level);
							if (entry != null)
							{
								break;
							}
						}
					}
					if (entry == null)
					{
						break;
					}
					_executing.Add(entry);
				}

				entry.Execute();
			}
		}

		private void OnCompleted(Entry entry)
		{
			lock (_lock)
			{
				_executing.Remove(entry);
			}
			Poll();
		}

		/// <summary>
		/// Moves the entry to its new level, or to the front of its level when moveToFirst is set.
		/// Raising the priority may let the entry pass the MinPriority filter, so the queue polls
		/// again.
		/// </summary>
		private bool ChangePriority(Entry entry, int oldPriority, bool moveToFirst)
		{
			int newPriority = entry.Priority;
			lock (_lock)
			{
				if (!_lock.UpdateLevel(entry, newPriority, oldPriority, moveToFirst))
				{
					return false;
				}
			}
			if (newPriority > oldPriority)
			{
				Poll();
			}
			return true;
		}

		private bool Cancel(Entry entry)
		{
			if (entry.QueueCookie == null)
			{
				// Already executing or completed.
				return false;
			}
			int priority = entry.Priority;
			lock (_lock)
			{
				return _lock.Remove(entry, priority);
			}
		}

		#region Nested type: Entry

		private abstract class Entry : IPriorityQueueItem
		{
			/// <summary>
			/// Written with Interlocked.CompareExchange by onPriorityChanged, so that a concurrent
			/// priority change is not lost.
			/// </summary>
			internal int Priority;
			internal object _queueCookie;

			#region IPriorityQueueItem Members

			public object QueueCookie
			{
				get { return _queueCookie; }
				set { Interlocked.Exchange(ref _queueCookie, value); }
			}

			#endregion

			internal abstract void Execute();

			internal abstract void Canceled();
			internal abstract void Cancel(bool abort);
			internal abstract void Abort(Exception error);
			internal abstract void Failed(Exception error);
			internal abstract IRxAsyncOperation GetOperation();
		}

		/// <summary>
		/// Proxy operation returned to callers. Abort records an error before cancelling, and
		/// SetCanceled then turns the cancellation into a failure with that error.
		/// </summary>
		internal class MyOperation<T> : DelegatingAsyncOperation<T>
		{
			private Exception _error;

			public MyOperation()
				: base(true)
			{
			}

			public void Abort(Exception error)
			{
				Interlocked.Exchange(ref _error, error);
				RxTypeUtil.SafeCancelOrAbort(this);
			}

			protected override void SetCanceled()
			{
				if (_error != null)
				{
					SetFailed(_error);
				}
				else
				{
					base.SetCanceled();
				}
			}
		}

		private class Entry<T> : Entry
		{
			internal readonly MyOperation<T> Operation;
			private readonly Func<IRxAsyncOperation<T>> _func;
			private readonly AsyncOperationQueue _owner;

			public Entry(AsyncOperationQueue owner, Func<IRxAsyncOperation<T>> func, TaskPriority priority)
			{
				_owner = owner;
				_func = func;
				Priority = (int) priority;
				Operation = new MyOperation<T>();
				// While the entry waits, cancelling the proxy runs OnCancel, which takes the entry
				// out of the queue.
				Operation.SetCancelOp(RxTypeUtil.AsCancelable(OnCancel));
				Operation.PriorityChanged += onPriorityChanged;
			}

			internal override void Canceled()
			{
				Operation.Canceled();
			}

			internal override void Abort(Exception error)
			{
				Operation.Abort(error);
			}

			internal override void Failed(Exception error)
			{
				Operation.Failed(error);
			}

			internal override void Cancel(bool abort)
			{
				if (abort)
				{
					RxTypeUtil.SafeCancelOrAbort(Operation);
				}
				else
				{
					RxTypeUtil.SafeCancel(Operation);
				}
			}

			internal override IRxAsyncOperation GetOperation()
			{
				return Operation;
			}

			/// <summary>
			/// The compare-and-swap loop retries until Priority moves from the value read to the
			/// new one. When the priority is unchanged, only a moveToFirst request still reaches
			/// ChangePriority, which moves the entry to the front of its level.
			/// </summary>
			private void onPriorityChanged(TaskPriority priority, bool moveToFirst)
			{
				int newPriority = (int) priority;
				int oldPriority;
				do
				{
					oldPriority = Priority;
					if (Priority == newPriority)
					{
						if (moveToFirst)
						{
							break;
						}
						else
						{
							return;
						}
					}
				} while (Interlocked.CompareExchange(ref Priority, newPriority, oldPriority) != oldPriority);
				_owner.ChangePriority(this, oldPriority, moveToFirst);
			}

			internal override void Execute()
			{
				Operation.SetExecuting();
				// A cancel that arrived between dequeue and start completes the proxy as canceled
				// and frees the slot without calling the factory.
				if (Operation.IsCanceling)
				{
					Operation.Canceled();
					_owner.OnCompleted(this);
					return;
				}
				IRxAsyncOperation<T> op;
				try
				{
					op = _func();
				}
				catch (Exception e)
				{
					Operation.Failed(e);
					_owner.OnCompleted(this);
					return;
				}
				// From here the entry no longer waits in the queue, so priority changes and the
				// queue cancel callback are removed before the proxy is attached to the real
				// operation.
				Operation.PriorityChanged -= onPriorityChanged;
				Operation.SetCancelOp(null);
				Operation.Attach(op);
				// A cancel requested while the factory ran is passed on to the attached operation.
				if (Operation.IsCanceling)
				{
					Operation.Cancel();
				}
				// The slot is held until the inner operation completes.
				op.Completed += () => _owner.OnCompleted(this);
			}

			/// <summary>
			/// Returns false when the entry is no longer waiting. Otherwise it has been removed
			/// from the queue and the proxy is marked Canceled.
			/// </summary>
			protected bool OnCancel()
			{
				if (!_owner.Cancel(this))
				{
					return false;
				}
				Operation.Canceled();
				return true;
			}
		}

		#endregion
	}
}
