/*
 * Runs submitted delegates on one dedicated "write" thread plus a configurable number of read
 * threads, with three priority levels polled from highest down to a settable minimum. Read threads
 * take only from the read queue. The write thread takes from both queues, and at each level it
 * tries the read queue before the write queue. Delayed tasks wait in a dictionary sorted by due
 * time in milliseconds. An idle thread moves the due ones into the read or write queue, and idle
 * threads sleep no later than the earliest due time. An optional ReaderWriterLockSlim makes write
 * tasks exclusive against read tasks. Shutdown stops the threads and cancels pending work, and
 * WaitEnd blocks until the threads find nothing running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Zalritia.Common.Util
{
	public class ReadWriteTaskQueueLegacy : IAsyncReadWriteTaskQueue
	{
		/// <summary>
		/// Caps on the idle sleep for the first, second and third empty pass in a row (1 s, 10 s,
		/// 60 s). Later passes are limited only by the next due time.
		/// </summary>
		private static readonly int[] WaitIntevals = {1000, 10000, 60000};
		private const int InOtherThread = 0;
		private const int InWriteThread = 1;
		private const int InReadThread = 2;
		/// <summary>
		/// Levels run from 0 to MaxLevel, and both priority queues are built with this many levels.
		/// </summary>
		private const int MaxLevel = 2; // 0~2
		private readonly PriorityQueue<ITask> _writeQueue;
		/// <summary>
		/// Guarded by the lock on _writeQueue. While set, queued write tasks stay in the queue.
		/// </summary>
		private bool _suspendWrite;
		private readonly PriorityQueue<ITask> _readQueue;
		/// <summary>
		/// Keyed by due time. The value is a single entry, or a list once two or more entries share
		/// the same time.
		/// </summary>
		private readonly SortedDictionary<long, object /* ScheduleEntry | IList<ScheduleEntry> */> _scheduleQueue;
		private bool _suspendRead;
		/// <summary>
		/// Tasks below this level stay queued and are not picked. It is written under the
		/// _readQueue lock.
		/// </summary>
		private int _minLevel = 0;
		/// <summary>
		/// 1 while running. Shutdown sets it to 0, which ends the thread loops and makes the Queue
		/// methods return canceled operations.
		/// </summary>
		private int _active = 1;
		/// <summary>
		/// Earliest due time in the schedule, or long.MaxValue when nothing is scheduled. Threads
		/// read it without a lock to size their sleep.
		/// </summary>
		private long _nextSchedule = long.MaxValue;
		private readonly ReaderWriterLockSlim _rwLock;
		private readonly string _name;
		private readonly Thread[] _threads;
		/// <summary>
		/// Number of tasks executing right now on any thread, changed only with Interlocked.
		/// </summary>
		private int _executing;
		/// <summary>
		/// Event installed by WaitEnd. The first idle thread that sees _executing at 0 swaps it out
		/// and sets it.
		/// </summary>
		private ManualResetEventSlim _waitExecuted;
		/// <summary>
		/// Per-thread marker telling whether the current thread is this queue's write thread, a
		/// read thread, or neither.
		/// </summary>
		[ThreadStatic] private static int _inThread;
		private static ILogger _log;

		public ReadWriteTaskQueueLegacy(string name, int numReadThread, ThreadPriority writePriority,
			ThreadPriority readPriority)
			: this(name, numReadThread, writePriority, readPriority, false)
		{
		}

		public ReadWriteTaskQueueLegacy(string name, int numReadThread, ThreadPriority writePriority,
			ThreadPriority readPriority, bool writeExclusive)
		{
			_name = name;
			// Recursion is allowed on the lock. When it is null, read and write tasks run with no
			// mutual exclusion.
			_rwLock = writeExclusive ? new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion) : null;
			// Slot 0 is the write thread. A negative read count still gives exactly one thread.
			_threads = new Thread[1 + Math.Max(numReadThread, 0)];
			_writeQueue = new PriorityQueue<ITask>(MaxLevel);
			_readQueue = new PriorityQueue<ITask>(MaxLevel);
			_scheduleQueue = new SortedDictionary<long, object>(LongAscComparer.Instance);
			for (var i = 0; i < _threads.Length; i++)
			{
				var write = i == 0;
				var th = new Thread(ThreadFunc);
				if (write)
				{
					th.Name = name + "-rw";
					th.Priority = writePriority;
				}
				else
				{
					th.Name = name + "-r" + i;
					th.Priority = readPriority;
					// Read threads are background threads, so they do not keep the process alive.
					// The write thread is a foreground thread.
					th.IsBackground = true;
				}

				// The flag passed here reaches ThreadFunc as its state and selects write or read
				// mode.
				th.Start(write);
				_threads[i] = th;
			}
		}

		public bool IsInWriteThread
		{
			get { return _inThread == InWriteThread; }
		}

		public bool IsInReadThread
		{
			get { return _inThread == InReadThread; }
		}

		protected void ThreadFunc(object state)
		{
			var write = (bool) state;
			_inThread = write ? InWriteThread : InReadThread;
			OnThreadStart(write);
			try
			{
				ThreadFuncCore(write);
			}
			finally
			{
				OnThreadExit(write);
				_inThread = InOtherThread;
			}
		}

		protected virtual void OnThreadStart(bool write)
		{
		}

		protected virtual void OnThreadExit(bool write)
		{
		}

		/// <summary>
		/// Main loop of every queue thread. It runs a queued task if one exists. Otherwise it first
		/// moves due scheduled tasks into the queues, and only then sleeps on its queue monitor
		/// until pulsed or until the computed timeout.
		/// </summary>
		protected void ThreadFuncCore(bool writeMode)
		{
			var tempList = new List<ScheduleEntry>();
			var next = new NextTask();
			var emptyCount = 0;
			var idleCount = 0;
			while (_active > 0)
			{
				fillNextTask(next, writeMode);
				if (next.task == null)
				{
					// Due scheduled tasks are only moved when nothing is queued, so queued work is
					// served before the schedule is polled again.
					if (pollSchedule(tempList))
					{
						fillNextTask(next, writeMode);
					}
				}

				if (next.task != null)
				{
					runTask(next.task, next.write);
					emptyCount = 0;
					idleCount = 0;
					// Yields after every task so the other queue threads get CPU time between
					// tasks.
					Thread.Yield();
					continue;
				}

				{
					// idleCount resets only when a task runs or the thread actually waits. Ten
					// passes in a row without either are logged as a warning.
					var skip = idleCount;
					if (skip >= 10) Log.Warn("{0} idle skpped skip={1}, empty={2}", _name, skip, emptyCount);
				}
				emptyCount++;
				idleCount++;
				try
				{
					if (_executing == 0)
					{
						var executed = Interlocked.Exchange(ref _waitExecuted, null);
						if (executed != null) executed.Set();
					}

					// A negative value means a schedule entry is already due, so the loop retries
					// at once and polls it.
					var wait = _nextSchedule - RxTypeUtil.JavaTimeNow;
					if(wait<0)
					{
						continue;
					}
					// emptyCount is at least 1 here. For example, on the second empty pass in a
					// row with the next entry 25 s away, wait = min(10000, 25000) = 10000.
					if (emptyCount <= WaitIntevals.Length)
					{
						wait = Math.Min(WaitIntevals[emptyCount - 1], wait);
					}
					else
					{
						// With no schedule (long.MaxValue) this caps the wait at Int32.MaxValue ms
						// so the cast to int below cannot overflow.
						wait = Math.Min(Int32.MaxValue, wait);
					}

					if (writeMode)
					{
						PriorityQueue<ITask> queue;
						lock (queue = _readQueue)
						{
							// The write thread also serves reads, so it skips waiting whenever
							// eligible read work exists.
							if ((!_suspendRead && !_readQueue.IsEmpty(_minLevel))) continue;
						}

						lock (queue = _writeQueue)
						{
							if (!_suspendWrite && !_writeQueue.IsEmpty(_minLevel)) continue;
							idleCount = 0;
							// Monitor.Wait releases the lock while sleeping. queueWrite,
							// queueRead, the Resume methods and the schedule code pulse this
							// monitor.
							Monitor.Wait(_writeQueue, (int) wait);
							continue;
						}
					}

					{
						PriorityQueue<ITask> queue;
						lock (queue = _readQueue)
						{
							if ((!_suspendRead && !_readQueue.IsEmpty(_minLevel))) continue;
							idleCount = 0;
							// Read threads share this monitor, which is why producers use PulseAll
							// on _readQueue.
							Monitor.Wait(_readQueue, (int) wait);
							continue;
						}
					}
				}
				catch (ThreadInterruptedException)
				{
					// An interrupt is only logged. The loop then checks _active again.
					Log.Info("{0} interrupted.", Thread.CurrentThread.Name);
				}
			}

			Log.Info("{0} exit.", Thread.CurrentThread.Name);
		}

		/// <summary>
		/// Tasks already completed, for example canceled ones, are dropped without running.
		/// _executing is incremented only after the lock is held, so it counts only tasks that are
		/// really running.
		/// </summary>
		private void runTask(ITask task, bool write)
		{
			if (task.Status.IsCompleted()) return;
			if (_rwLock != null)
			{
				if (write)
				{
					_rwLock.EnterWriteLock();
					Interlocked.Increment(ref _executing);
					try
					{
						task.Execute();
					}
					finally
					{
						Interlocked.Decrement(ref _executing);
						_rwLock.ExitWriteLock();
					}
				}
				else
				{
					_rwLock.EnterReadLock();
					Interlocked.Increment(ref _executing);
					try
					{
						task.Execute();
					}
					finally
					{
						Interlocked.Decrement(ref _executing);
						_rwLock.ExitReadLock();
					}
				}
			}
			else
			{
				Interlocked.Increment(ref _executing);
				try
				{
					task.Execute();
				}
				finally
				{
					Interlocked.Decrement(ref _executing);
				}
			}
		}

		/// <summary>
		/// Clears next and then fills it with the highest-priority eligible task for this thread.
		/// For the write thread, a read task at level 2 wins over a write task at level 2, and a
		/// write task at level 2 wins over a read task at level 1.
		/// </summary>
		private void fillNextTask(NextTask next, bool writeMode)
		{
			next.task = null;
			next.write = false;

			if (writeMode)
			{
				bool readEmpty, writeEmpty;
				{
					PriorityQueue<ITask> queue;
					lock (queue = _readQueue)
					{
						// Emptiness is sampled under each queue's own lock. Each Poll below takes
						// the lock again and checks suspension again, because the queue may change
						// in between.
						readEmpty = (_suspendRead || _readQueue.IsEmpty());
					}

					lock (queue = _writeQueue)
					{
						writeEmpty = (_suspendWrite || _writeQueue.IsEmpty());
					}
				}

				if (writeEmpty && readEmpty) return;
				// Polls from MaxLevel down to _minLevel, so levels below the minimum are never
				// taken.
				for (int i = MaxLevel; i >= _minLevel; i--)
				{
					if (!readEmpty)
					{
						PriorityQueue<ITask> queue;
						lock (queue = _readQueue)
						{
							if (!_suspendRead) next.task = _readQueue.Poll(i);
						}

						if (next.task != null) return;
					}

					if (!writeEmpty)
					{
						PriorityQueue<ITask> queue;
						lock (queue = _writeQueue)
						{
							if (!_suspendWrite) next.task = _writeQueue.Poll(i);
						}

						if (next.task != null)
						{
							next.write = true;
							return;
						}
					}
				}

				return;
			}

			{
				PriorityQueue<ITask> queue;
				// A read thread needs only the read queue, so the whole selection happens under
				// one lock.
				lock (queue = _readQueue)
				{
					if (!_suspendRead && !_readQueue.IsEmpty())
					{
						for (int i = MaxLevel; i >= _minLevel; i--)
						{
							next.task = _readQueue.Poll(i);
							if (next.task != null) return;
						}
					}
				}
			}
		}

		/// <summary>
		/// Moves every entry whose due time is at or before now out of the schedule and updates
		/// _nextSchedule. It then queues each entry at the task's current priority and returns
		/// whether anything moved. tempList is reused across calls and is empty again on return.
		/// </summary>
		private bool pollSchedule(List<ScheduleEntry> tempList)
		{
			lock (_scheduleQueue)
			{
				var now = RxTypeUtil.JavaTimeNow;
				for (;;)
				{
					var first = unsafeGetFirstSchedule();
					if (first == null || now < first.schedule) break;
					unsafeRemoveFirstSchedules(tempList);
				}

				if (tempList.Count > 0) unsafeUpdateSchedule();
			}

			if (tempList.Count == 0) return false;

			foreach (var item in tempList)
			{
				var task = item.task;
				// The queue type is switched under the task's SyncRoot, so Cancel and
				// ChangePriority see the task either in the schedule or in its new queue.
				lock (task.SyncRoot)
				{
					if (item.write)
					{
						queueWrite(task, task.Priority);
						task.UnsafeSetQueue(QueueType.Write);
						continue;
					}

					queueRead(task, task.Priority);
					task.UnsafeSetQueue(QueueType.Read);
				}
			}

			// After an unusually large batch the reused list is cut to 100 entries and trimmed, so
			// it does not keep a large buffer.
			if (tempList.Count > 100)
			{
				do
				{
					tempList.RemoveAt(tempList.Count - 1);
				} while (tempList.Count > 100);

				tempList.TrimExcess();
			}

			tempList.Clear();
			return true;
		}

		/// <summary>
		/// Caller must hold the _scheduleQueue lock. Returns the earliest entry, the first of a
		/// shared-time list, or null when nothing is scheduled.
		/// </summary>
		private ScheduleEntry unsafeGetFirstSchedule()
		{
			var e = _scheduleQueue.Values.GetEnumerator();
			if (!e.MoveNext()) return null;
			var o = e.Current;
			var entry = o as ScheduleEntry;
			if (entry != null) return entry;
			var list = (IList<ScheduleEntry>) o;
			return list[0];
		}

		/// <summary>
		/// Caller must hold the lock. Removes the whole earliest time key, appends its entries in
		/// insertion order, and returns how many were appended, or 0 when the schedule is empty.
		/// </summary>
		private int unsafeRemoveFirstSchedules(IList<ScheduleEntry> toAdd)
		{
			var it = _scheduleQueue.GetEnumerator();
			if (!it.MoveNext()) return 0;
			var obj = it.Current.Value;
			_scheduleQueue.Remove(it.Current.Key);

			ScheduleEntry entry;
			if ((entry = obj as ScheduleEntry) != null)
			{
				toAdd.Add(entry);
				return 1;
			}

			var list = (IList<ScheduleEntry>) obj;
			foreach (var c in list)
			{
				toAdd.Add(c);
			}

			return list.Count;
		}

		/// <summary>
		/// Raising the minimum only stores it. Lowering it can make held tasks eligible, so all
		/// read threads are woken, and the write thread too because it also serves reads.
		/// </summary>
		public void SetMinPriority(TaskPriority priority)
		{
			var level = (int) priority;
			lock (_readQueue)
			{
				if (_minLevel <= level)
				{
					_minLevel = level;
					return;
				}

				_minLevel = level;
				Monitor.PulseAll(_readQueue);
			}

			lock (_writeQueue)
			{
				Monitor.Pulse(_writeQueue);
			}
		}

		/// <summary>
		/// No pulse is needed here, since suspending never gives a waiting thread new work.
		/// </summary>
		public void SuspendWrite()
		{
			lock (_writeQueue)
			{
				if (_suspendWrite) return;
				_suspendWrite = true;
			}
		}

		public void ResumeWrite()
		{
			lock (_writeQueue)
			{
				if (!_suspendWrite) return;
				_suspendWrite = false;
				Monitor.Pulse(_writeQueue);
			}
		}

		public void SuspendRead()
		{
			lock (_readQueue)
			{
				if (_suspendRead) return;
				_suspendRead = true;
			}
		}

		public void ResumeRead()
		{
			lock (_readQueue)
			{
				if (!_suspendRead) return;
				_suspendRead = false;
				Monitor.PulseAll(_readQueue);
			}

			lock (_writeQueue)
			{
				Monitor.Pulse(_writeQueue);
			}
		}

		/// <summary>
		/// After Shutdown this returns an already canceled operation and queues nothing.
		/// </summary>
		public IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority)
		{
			if (task == null) throw new ArgumentNullException("task");
			if (name == null) throw new ArgumentNullException("name");
			if (_active <= 0) return CompletedOperation<T>.Canceled();
			var entry = new MyTask<T>(this, task, name, priority, QueueType.Read);
			queueRead(entry, priority);

			return entry;
		}

		/// <summary>
		/// The task is queued even while reads are suspended, and only the wake-up is skipped. The
		/// write thread is also pulsed because it can run read tasks.
		/// </summary>
		private void queueRead(ITask task, TaskPriority priority)
		{
			lock (_readQueue)
			{
				_readQueue.AddLast(task, (int) priority);
				if (_suspendRead) return;
				Monitor.PulseAll(_readQueue);
			}

			lock (_writeQueue)
			{
				Monitor.Pulse(_writeQueue);
			}
		}

		public IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority)
		{
			if (task == null) throw new ArgumentNullException("task");
			if (name == null) throw new ArgumentNullException("name");
			if (_active <= 0) return CompletedOperation<T>.Canceled();
			var entry = new MyTask<T>(this, task, name, priority, QueueType.Write);
			queueWrite(entry, priority);
			return entry;
		}

		/// <summary>
		/// A single Pulse is enough because only the write thread waits on this monitor.
		/// </summary>
		private void queueWrite(ITask task, TaskPriority priority)
		{
			lock (_writeQueue)
			{
				_writeQueue.AddLast(task, (int) priority);
				if (_suspendWrite) return;
				Monitor.Pulse(_writeQueue);
			}
		}

		public IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
		{
			// A delay of 1 ms or less takes the immediate path and skips the schedule.
			if (delayInMillis <= 1) return QueueRead(task, name, priority);
			if (task == null) throw new ArgumentNullException("task");
			if (name == null) throw new ArgumentNullException("name");
			if (_active <= 0) return CompletedOperation<T>.Canceled();

			return queueSchedule(task, name, priority, delayInMillis, false);
		}

		public IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority,
			int delayInMillis)
		{
			if (delayInMillis <= 1) return QueueWrite(task, name, priority);
			if (task == null) throw new ArgumentNullException("task");
			if (name == null) throw new ArgumentNullException("name");
			if (_active <= 0) return CompletedOperation<T>.Canceled();

			return queueSchedule(task, name, priority, delayInMillis, true);
		}

		/// <summary>
		/// Creates the task in the Schedule state, due at now + delay. If it became the earliest
		/// entry, _nextSchedule is lowered and the threads are woken outside the lock, so they can
		/// shorten their current sleep.
		/// </summary>
		private IRxAsyncOperation<T> queueSchedule<T>(Func<T> task, string name, TaskPriority priority,
			int delayInMillis, bool write)
		{
			var entry = new MyTask<T>(this, task, name, priority, QueueType.Schedule);
			var schedule = new ScheduleEntry(RxTypeUtil.JavaTimeNow + delayInMillis, entry, write);
			var setWake = false;
			lock (_scheduleQueue)
			{
				unsafeAddSchedule(schedule);
				var first = unsafeGetFirstSchedule();
				if (first.schedule < _nextSchedule)
				{
					setNextSchedule(first.schedule);
					setWake = true;
				}
			}

			if (setWake) wakeUpReadWrite();
			return entry;
		}

		private void setNextSchedule(long schedule)
		{
			// Interlocked keeps the 64-bit store atomic for threads that read the field without a
			// lock.
			Interlocked.Exchange(ref _nextSchedule, schedule);
		}

		/// <summary>
		/// Caller must hold the lock. The first entry at a time is stored alone, and the second
		/// turns the slot into a list. Entries that share a time keep their insertion order.
		/// </summary>
		private void unsafeAddSchedule(ScheduleEntry e)
		{
			object o;
			if (_scheduleQueue.TryGetValue(e.schedule, out o))
			{
				var se = o as ScheduleEntry;
				if (se != null)
				{
					var list = new List<ScheduleEntry>();
					list.Add(se);
					list.Add(e);
					_scheduleQueue[e.schedule] = list;
				}
				else
				{
					((IList<ScheduleEntry>) o).Add(e);
				}
			}
			else
			{
				_scheduleQueue[e.schedule] = e;
			}
		}

		private void wakeUpReadWrite()
		{
			lock (_readQueue) Monitor.PulseAll(_readQueue);
			lock (_writeQueue) Monitor.Pulse(_writeQueue);
		}

		public bool Shutdown(long waitMillis)
		{
			// Clearing _active first stops new submissions before the queues are emptied.
			Interlocked.Exchange(ref _active, 0);
			var waitTime = RxTypeUtil.JavaTimeNow + waitMillis;
			cancelQueues();
			if (waitMillis > 0)
			{
				// All joins share a single deadline of now + waitMillis. False means a thread did
				// not exit within its share of the time.
				for (var i = 0; i < _threads.Length; i++)
				{
					var wait = waitTime - RxTypeUtil.JavaTimeNow;
					if (wait <= 0) break;
					if (!_threads[i].Join((int) Math.Min(wait, int.MaxValue))) return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Empties all three queues under their locks and resets _nextSchedule. Canceled is called
		/// on each task only after every lock has been released.
		/// </summary>
		private void cancelQueues()
		{
			IList<ITask> readTasks, writeTasks;
			lock (_readQueue)
			{
				readTasks = _readQueue.Clear();
				Monitor.PulseAll(_readQueue);
			}

			lock (_writeQueue)
			{
				writeTasks = _writeQueue.Clear();
				Monitor.Pulse(_writeQueue);
			}

			var scheduled = new List<ScheduleEntry>();
			lock (_scheduleQueue)
			{
				while (unsafeRemoveFirstSchedules(scheduled) > 0)
				{
				}

				unsafeUpdateSchedule();
			}

			foreach (var entry in scheduled)
			{
				entry.task.Canceled();
			}

			foreach (var task in readTasks)
			{
				task.Canceled();
			}

			foreach (var task in writeTasks)
			{
				task.Canceled();
			}
		}

		/// <summary>
		/// Returns true at once after Shutdown. Otherwise it installs one shared event, clears both
		/// suspend flags so queued work can drain, and waits until an idle thread sees no running
		/// tasks and sets the event, or until the deadline passes.
		/// </summary>
		public bool WaitEnd(bool cancelWaitingTasks, long waitMillis)
		{
			if (_active <= 0) return true;
			var waitTime = RxTypeUtil.JavaTimeNow + waitMillis;

			if (cancelWaitingTasks) cancelQueues();
			var executed = _waitExecuted;
			for (; executed == null; executed = _waitExecuted)
			{
				executed = new ManualResetEventSlim();
				// Only one caller installs the event. A caller that loses the race disposes its
				// own event and waits on the installed one.
				if (Interlocked.CompareExchange(ref _waitExecuted, executed, null) == null)
				{
					lock (_readQueue)
					{
						_suspendRead = false;
						Monitor.PulseAll(_readQueue);
					}

					lock (_writeQueue)
					{
						_suspendWrite = false;
						Monitor.Pulse(_writeQueue);
					}

					break;
				}

				RxTypeUtil.SafeDispose(executed);
			}

			var wait = Math.Min(waitTime - RxTypeUtil.JavaTimeNow, int.MaxValue);
			if (wait <= 0) return false;
			return executed.Wait((int) wait);
		}

		[Obsolete("Very slow")]
		public int Count
		{
			get
			{
				// Each queue is counted under its own lock, so the total is not an atomic snapshot
				// across all three.
				var count = 0;

				lock (_scheduleQueue)
				{
					foreach (var o in _scheduleQueue.Values)
					{
						var v = o as IList<ScheduleEntry>;
						if (v != null)
						{
							count += v.Count;
						}
						else
						{
							count++;
						}
					}
				}

				lock (_readQueue)
				{
					count += _readQueue.Count;
				}

				lock (_writeQueue)
				{
					count += _writeQueue.Count;
				}

				return count;
			}
		}

		/// <summary>
		/// Caller holds the task's SyncRoot, so the queue type read here stays valid for the
		/// removal. Removing a scheduled task also recomputes _nextSchedule.
		/// </summary>
		private bool RemoveFromQueue(ITask task, int level)
		{
			var queue = task.Queue;
			switch (queue)
			{
				case QueueType.Read:
					lock (_readQueue)
					{
						return _readQueue.Remove(task, level);
					}
				case QueueType.Write:
					lock (_writeQueue)
					{
						return _writeQueue.Remove(task, level);
					}
				case QueueType.Schedule:
					lock (_scheduleQueue)
					{
						if (unsafeRemoveSchedule(task) == null) return false;
						unsafeUpdateSchedule();
						return true;
					}
				default:
					return false;
			}
		}

		// lock(_scheduleQueue)
		private ScheduleEntry unsafeRemoveSchedule(ITask task)
		{
			foreach (var o in _scheduleQueue.Values)
			{
				var e = o as ScheduleEntry;
				if (e != null)
				{
					if (e.task != task) continue;
					_scheduleQueue.Remove(e.schedule);
					return e;
				}

				var list = (IList<ScheduleEntry>) o;
				for (int i = 0, n = list.Count; i < n; i++)
				{
					e = list[i];
					if (e.task == task)
					{
						list.RemoveAt(i);
						if (list.Count == 0) _scheduleQueue.Remove(e.schedule);
						return e;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Caller must hold the lock. Sets _nextSchedule to the earliest remaining due time, or to
		/// long.MaxValue when the schedule is empty.
		/// </summary>
		private void unsafeUpdateSchedule()
		{
			var first = unsafeGetFirstSchedule();
			setNextSchedule(first != null ? first.schedule : long.MaxValue);
		}

		/// <summary>
		/// Scheduled tasks report success without touching any queue. The new level is kept on the
		/// task and used when pollSchedule later queues it. Raising a level pulses, because the
		/// task may now be at or above _minLevel.
		/// </summary>
		private bool ChangePriority(ITask task, int newLevel, int oldLevel, bool moveToFirst)
		{
			var queue = task.Queue;
			switch (queue)
			{
				case QueueType.Read:
					lock (_readQueue)
					{
						if (!_readQueue.UpdateLevel(task, newLevel, oldLevel, moveToFirst)) return false;
						if (newLevel > oldLevel)
						{
							trace("Read priority changed.{0} {1}->{2}, min={3}",
								task.Name, oldLevel, newLevel, _minLevel);
							Monitor.PulseAll(_readQueue);
						}

						return true;
					}
				case QueueType.Write:
					lock (_writeQueue)
					{
						if (!_writeQueue.UpdateLevel(task, newLevel, oldLevel, moveToFirst)) return false;
						if (newLevel > oldLevel)
						{
							trace("Write priority changed.{0} {1}->{2}, min={3}",
								task.Name, oldLevel, newLevel, _minLevel);
							Monitor.Pulse(_writeQueue);
						}

						return true;
					}
				case QueueType.Schedule:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Only tasks still in the schedule can be moved. Tasks already in the read or write queue
		/// return false.
		/// </summary>
		private bool ChangeSchedule(ITask task, long newSchedule)
		{
			var queue = task.Queue;
			switch (queue)
			{
				case QueueType.Read:
				case QueueType.Write:
					return false;
				case QueueType.Schedule:
					var removed = false;
					var wake = false;
					lock (_scheduleQueue)
					{
						var e = unsafeRemoveSchedule(task);
						if (e != null)
						{
							removed = true;
							// The entry is added back at its new time and the earliest due
							// time is recomputed. Threads are woken only if it changed.
							e.schedule = newSchedule;
							unsafeAddSchedule(e);
							var first = unsafeGetFirstSchedule();
							if (_nextSchedule != first.schedule)
							{
								setNextSchedule(first.schedule);
								wake = true;
							}
						}
					}

					if (wake) wakeUpReadWrite();
					return removed;
				default:
					return false;
			}
		}

		public override string ToString()
		{
			return "ModelOperationQueue [" + _name + "]";
		}

		private static void trace(string format, params object[] args)
		{
			Log.Info(format, args);
		}

		internal static ILogger Log
		{
			// Lazily creates the logger. CompareExchange keeps the first instance if two threads
			// race.
			get
			{
				if (_log == null)
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof (ReadWriteTaskQueueLegacy)),
						null);
				return _log;
			}
		}

		/// <summary>
		/// schedule is mutable so ChangeSchedule can move an entry to a new time.
		/// </summary>
		private class ScheduleEntry
		{
			public long schedule;
			public readonly bool write;
			public readonly ITask task;

			public ScheduleEntry(long schedule, ITask task, bool write)
			{
				this.schedule = schedule;
				this.task = task;
				this.write = write;
			}

			public string toString()
			{
				return new DateTime(schedule, DateTimeKind.Utc).ToLocalTime() + ":" + task.Name;
			}
		}

		private class LongAscComparer : IComparer<Int64>
		{
			public static readonly LongAscComparer Instance = new LongAscComparer();

			public int Compare(long l, long r)
			{
				if (l > r) return 1;
				if (l < r) return -1;
				return 0;
			}
		}

		/// <summary>
		/// Reused by each thread loop to carry the selected task and whether it came from the write
		/// queue, without allocating per pass.
		/// </summary>
		private class NextTask
		{
			public bool write;
			public ITask task;
		}

		/// <summary>
		/// Operation handle returned to callers. It records which container it is currently in, and
		/// that value is read and changed under its SyncRoot.
		/// </summary>
		private class MyTask<T> : AsyncOperationBase<T>, ISupportChangePriority, ISupportChangeSchedule,
			ITask
		{
			private readonly string _name;
			private Func<T> _task;
			private QueueType _queue;
			private int _priority;
			private readonly ReadWriteTaskQueueLegacy _owner;
			private object _queueCookie;
			private ICancelable _toCancel;


			public MyTask(ReadWriteTaskQueueLegacy owner, Func<T> task, string name, TaskPriority priority,
				QueueType queue)
			{
				_owner = owner;
				_task = task;
				_name = name;
				_priority = (int) priority;
				_queue = queue;
			}

			object IPriorityQueueItem.QueueCookie
			{
				get { return _queueCookie; }
				set { Interlocked.Exchange(ref _queueCookie, value); }
			}

			public QueueType Queue
			{
				get
				{
					lock (SyncRoot) return _queue;
				}
			}

			/// <summary>
			/// Caller must hold SyncRoot. pollSchedule calls this under the task's SyncRoot.
			/// </summary>
			public void UnsafeSetQueue(QueueType queue)
			{
				_queue = queue;
			}

			public override string Name
			{
				get { return _name; }
			}

			public TaskPriority Priority
			{
				get { return (TaskPriority) _priority; }
			}

			/// <summary>
			/// A task still queued is removed, its delegate is dropped and it is marked canceled
			/// here. A task that is no longer queued is handed to the base cancellation.
			/// </summary>
			public override bool Cancel()
			{
				var removed = false;

				lock (SyncRoot)
				{
					// remove from queue
					if (_owner.RemoveFromQueue(this, _priority))
					{
						_task = null;
						removed = true;
					}
				}

				if (removed)
				{
					Canceled();
					return true;
				}

				return base.Cancel();
			}

			/// <summary>
			/// While the delegate runs, cancellation is forwarded to it if it implements
			/// ICancelable.
			/// </summary>
			protected override void CancelExecute()
			{
				base.CancelExecute();
				ICancelable tmp;
				lock (SyncRoot)
				{
					tmp = _toCancel;
				}

				if (tmp != null)
					tmp.Cancel();
			}

			/// <summary>
			/// Takes the delegate exactly once under the lock. A second execution finds null and
			/// throws.
			/// </summary>
			protected override T ExecuteCore()
			{
				Func<T> task;
				bool cancelable;
				lock (SyncRoot)
				{
					task = _task;
					_toCancel = (object) task as ICancelable;
					cancelable = _toCancel != null;
					_task = null;
				}

				if (task == null) throw new InvalidOperationException("executed.");
				try
				{
					return task();
				}
				finally
				{
					if (cancelable)
					{
						Interlocked.Exchange(ref _toCancel, null);
					}
				}
			}

			public bool ChangePriority(TaskPriority priority, bool moveToFirst)
			{
				var level = (int) priority;
				lock (SyncRoot)
				{
					// Returns false when the level is unchanged and no move to the front was asked
					// for.
					if (_priority == level && !moveToFirst) return false;

					if (_owner.ChangePriority(this, level, _priority, moveToFirst))
					{
						_priority = level;
						return true;
					}
				}

				return false;
			}

			public bool ChangeSchedule(DateTime newSchedule)
			{
				// Converted to the same millisecond scale that the schedule keys use.
				var newScheduleJava = RxTypeUtil.ToJavaTime(newSchedule);
				lock (SyncRoot)
				{
					if (_owner.ChangeSchedule(this, newScheduleJava)) return true;
				}

				return false;
			}

			object ITask.SyncRoot
			{
				get { return SyncRoot; }
			}

			public override string ToString()
			{
				return _name + ":" + Status;
			}

			void ITask.Execute()
			{
				base.Execute();
			}

			bool ITask.Canceled()
			{
				return base.Canceled();
			}
		}

		private interface ITask : IRxAsyncOperation, IPriorityQueueItem
		{
			string Name { get; }
			object SyncRoot { get; }
			TaskPriority Priority { get; }
			QueueType Queue { get; }
			void UnsafeSetQueue(QueueType queue);
			void Execute();
			bool Canceled();
		}

		/// <summary>
		/// Container the task is currently in. Tasks move from Schedule to Read or Write when they
		/// fall due.
		/// </summary>
		private enum QueueType
		{
			Read,
			Write,
			Schedule,
		}
	}
}
