/*
 * Runs named tasks on a fixed set of dedicated threads: one foreground thread that takes both
 * write and read tasks, and background threads that take only read tasks. Callers put a function
 * into a read queue, a write queue or, when a delay is given, a time-ordered schedule, and get
 * back an async operation that can be canceled, re-prioritised or rescheduled while it is still
 * queued. Every change to the queues happens under lock(_queues), and idle threads sleep on that
 * same monitor until they are pulsed. Only the write thread moves due scheduled entries into the
 * read or write queue, and it times its waits by the next due time. An optional
 * ReaderWriterLockSlim runs write tasks alone and read tasks side by side, while Shutdown and
 * WaitEnd cancel or drain the queues and wait for the threads or for running tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Util
{

    /****
     * thread safe for multi-threads.
     * 
     *  [thread1]
     *  writePriority.
     *  WriteTask and ReadTask.
     *  [thread2~(numReadThread+1)]
     *  readPriority.
     *  ReadTask.
     */
    public class ReadWriteTaskQueue : IAsyncReadWriteTaskQueue
    {

        /// <summary>
        /// Values of the per-thread _inThread marker; a thread that is not one of these queue
        /// threads reads the default 0.
        /// </summary>
        private const int InOtherThread = 0;
        private const int InWriteThread = 1;
        private const int InReadThread = 2;
        /// <summary>
        /// Highest priority level; both priority queues are built with it, and every poll loop
        /// counts down from it to _minLevel.
        /// </summary>
        private const int MaxLevel = 2;

        /// <summary>
        /// Records which container currently holds a task, so that cancel and reschedule know where
        /// to look for it.
        /// </summary>
        private enum QueueType
        {
            Read = 0,
            Write = 1,
            Schedule = 2,
        };

        /// <summary>
        /// Caps on the write thread's first and second idle waits after it last ran a task; later
        /// waits are bounded only by the next schedule time.
        /// </summary>
        private static readonly int[] WaitIntevals = new int[] { 10 * 1000, 60 * 1000 };

        /// <summary>
        /// Holds the read, write and schedule containers; it also serves as the monitor for every
        /// Wait and PulseAll in this class.
        /// </summary>
        private readonly Queues _queues;
        /// <summary>
        /// The suspend flags and _minLevel are written only under lock(_queues), and the poll loops
        /// read them under the same lock.
        /// </summary>
        private bool _suspendWrite;
        private bool _suspendRead;
        /// <summary>
        /// Tasks queued at a level below this stay in their queue until SetMinPriority lowers it
        /// again.
        /// </summary>
        private int _minLevel;
        /// <summary>
        /// Null unless the queue was built with writeExclusive set; runTask takes its write or read
        /// side around each task.
        /// </summary>
        private readonly ReaderWriterLockSlim _rwLock;

        private readonly string _name;
        private readonly Thread[] _threads;
        /// <summary>
        /// Number of tasks inside runTask, changed only with Interlocked; WaitEnd uses zero here,
        /// together with empty queues, to mean that the work has drained.
        /// </summary>
        private int _executing;
        /// <summary>
        /// Shared by every pending WaitEnd call. runTask sets it and drops it, under lock(_queues),
        /// when a finishing task brings _executing to zero.
        /// </summary>
        private ManualResetEventSlim _waitExecuted;

        /// <summary>
        /// The field is static per thread rather than per instance, so on a write thread of any
        /// ReadWriteTaskQueue it reads InWriteThread.
        /// </summary>
        [ThreadStatic]
        private static int _inThread;

        public ReadWriteTaskQueue(string name, int numReadThread, ThreadPriority writePriority, ThreadPriority readPriority)
            : this(name, numReadThread, writePriority, readPriority, false)
        { }

        /// <summary>
        /// Starts every thread at once, so tasks can be queued as soon as the constructor returns.
        /// A negative numReadThread is treated as zero, which leaves only the write thread.
        /// </summary>
        public ReadWriteTaskQueue(string name, int numReadThread, ThreadPriority writePriority, ThreadPriority readPriority, bool writeExclusive)
        {
            _name = name;
            // SupportsRecursion lets a task that is running under the lock enter it again on the
            // same thread.
            _rwLock = writeExclusive ? new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion) : null;

            _threads = new Thread[1 + Math.Max(numReadThread, 0)];
            _queues = new Queues();
            for (int i = 0, n = _threads.Length; i < n; i++)
            {
                // Index 0 is the write thread; it is left as a foreground thread, which can keep
                // the process alive until Shutdown stops it.
                bool writeMode = (i == 0);
                Thread th = new Thread(ThreadFunc);
                if (writeMode)
                {
                    th.Name = name + "-rw";
                    th.Priority = writePriority;
                }
                else
                {
                    th.Name = name + "-r" + i;
                    th.Priority = readPriority;
                    th.IsBackground = true;
                }
                // The bool passed to Start reaches ThreadFunc as its state argument and selects
                // the write or the read loop.
                th.Start(writeMode);
                _threads[i] = th;
            }
        }

        /// <summary>
        /// Uses the thread-static marker, so it holds on a write thread of any instance of this
        /// class, not only this one.
        /// </summary>
        public bool IsInWriteThread
        {
            get { return _inThread == InWriteThread; }
        }

        public bool IsInReadThread
        {
            get { return _inThread == InReadThread; }
        }

        #region threads

        /// <summary>
        /// Entry point of every queue thread. It sets the thread marker before the start hook and
        /// resets it after the exit hook, which runs even if the loop throws.
        /// </summary>
        protected void ThreadFunc(object state)
        {
            var writeMode = (bool)state;
            _inThread = writeMode ? InWriteThread : InReadThread;
            OnThreadStart(writeMode);
            try
            {
                ThreadFuncCore(writeMode);
            }
            finally
            {
                OnThreadExit(writeMode);
                _inThread = InOtherThread;
            }
        }

        /// <summary>
        /// Hooks for subclasses; both run on the queue thread itself, with write true only on the
        /// write thread.
        /// </summary>
        protected virtual void OnThreadStart(bool write)
        { }

        protected virtual void OnThreadExit(bool write)
        { }

        protected void ThreadFuncCore(bool writeMode)
        {
            if (writeMode)
                ThreadFuncWrite();
            else
                ThreadFuncRead();
            Log.Info("{0} exit.", Thread.CurrentThread.Name);
        }

        /// <summary>
        /// Write-thread loop. It polls read and write tasks (unless suspended), moves due scheduled
        /// entries and sleeps on the monitor between polls. The task runs outside the lock, so
        /// producers and read threads are not blocked while it executes.
        /// </summary>
        protected virtual void ThreadFuncWrite()
        {
            var result = new PollResult();
            int poll = 0;
            // The loop ends only when Shutdown sets _active to 0; the inner loop checks it again
            // after every wake-up so the thread can leave a wait promptly.
            while (_active > 0)
            {
                try
                {
                    lock (_queues)
                    {
                        while (_active > 0)
                        {
                            bool found = _queues.Poll(result, !_suspendRead, !_suspendWrite, _minLevel);
                            // A scheduled promotion may have filled the read queue, so the read
                            // threads are pulsed as well.
                            if (result.wakeup)
                                unsafeWakeup();

                            if (found) break;

                            // Counts waits since the last task ran. For example, with no schedule
                            // and no work, the waits last 10000 ms, then 60000 ms, then
                            // int.MaxValue ms; with an entry due in 5000 ms, the first wait is
                            // min(10000, 5000) = 5000 ms.
                            poll++;
                            var span = result.wait;
                            // A negative span means the next due time had already passed when it
                            // was measured; a 10-second wait is used, and any pulse ends it
                            // sooner.
                            if (span < 0)
                                span = WaitIntevals[0];
                            else if (poll <= WaitIntevals.Length)
                                span = Math.Min(WaitIntevals[poll - 1], span);
                            else
                                span = Math.Min(int.MaxValue, span);
                            // Releases _queues while waiting; SetMinPriority, Resume*, the queue
                            // methods and cancelQueues pulse this monitor to end the wait early.
                            Monitor.Wait(_queues, (int)span);
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt only ends the current wait; the outer loop keeps running while
                    // _active is positive.
                    Log.Info("{0} interrupted.", Thread.CurrentThread.Name);
                }
                if (result.task != null)
                {
                    // Resetting the counter means the next idle period starts again with the short
                    // 10-second and 60-second caps.
                    poll = 0;
                    runTask(result.task, result.write);
                    Thread.Yield();
                    // Cleared so that an interrupt on a later pass cannot run the same task a
                    // second time.
                    result.task = null;
                }
            }
        }

        /// <summary>
        /// Read-thread loop. It takes only read tasks, never moves scheduled entries, and waits
        /// without a timeout, so it depends on a pulse whenever a read task becomes available or
        /// the queue shuts down.
        /// </summary>
        protected virtual void ThreadFuncRead()
        {
            ITask task = null;
            while (_active > 0)
            {
                try
                {
                    lock (_queues)
                    {
                        while (_active > 0)
                        {
                            // While reads are suspended the thread skips polling and goes straight
                            // back to waiting; ResumeRead pulses it.
                            if (!_suspendRead)
                            {
                                task = _queues.PollRead(_minLevel);
                                if (task != null)
                                    break;
                            }
                            Monitor.Wait(_queues);
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    Log.Info("{0} interrupted.", Thread.CurrentThread.Name);
                }
                if (task != null)
                {
                    runTask(task, false);
                    Thread.Yield();
                    task = null;
                }
            }
        }

        /// <summary>
        /// Must be called while holding lock(_queues); Monitor.PulseAll throws otherwise. Every
        /// call site in this class holds the lock.
        /// </summary>
        private void unsafeWakeup()
        {
            Monitor.PulseAll(_queues);
        }

        /// <summary>
        /// Runs one task on the calling queue thread and keeps _executing accurate even when
        /// Execute throws, because the decrement is in a finally block.
        /// </summary>
        private void runTask(ITask task, bool write)
        {
            // Holds the count left after this task's decrement; it stays 0 if no decrement was
            // reached, which also leads to the event being set.
            int sub = 0;

            try
            {
                if (_rwLock != null)
                {
                    if (write)
                    {
                        // With writeExclusive, a write task waits here until no read task holds
                        // the read side, and blocks new readers while it runs.
                        _rwLock.EnterWriteLock();
                        Interlocked.Increment(ref _executing);
                        try
                        {
                            task.Execute();
                        }
                        finally
                        {
                            // The decrement happens before the lock is released, so a WaitEnd that
                            // sees the event set also finds this task no longer counted.
                            sub = Interlocked.Decrement(ref _executing);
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
                            sub = Interlocked.Decrement(ref _executing);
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
                        sub = Interlocked.Decrement(ref _executing);
                    }
                }
            }
            finally
            {
                // When the last running task ends, the shared WaitEnd event is set and cleared. A
                // later WaitEnd then creates a fresh event instead of reusing one that is already
                // set.
                if (sub <= 0)
                {
                    lock (_queues)
                    {
                        if (_waitExecuted != null)
                        {
                            _waitExecuted.Set();
                            _waitExecuted = null;
                        }
                    }
                }
            }
        }

        #endregion

        #region hooks

        /// <summary>
        /// Levels are polled from MaxLevel down to the minimum. Lowering the minimum can make
        /// queued tasks eligible, so the threads are woken. Raising it needs no wake-up, because
        /// the threads only take fewer tasks.
        /// </summary>
        public void SetMinPriority(TaskPriority priority)
        {
            int level = (int)priority;
            lock (_queues)
            {
                if (_minLevel > level)
                {
                    _minLevel = level;
                    unsafeWakeup();
                }
                else
                {
                    _minLevel = level;
                }
            }
        }

        /// <summary>
        /// Takes effect at the next poll; a task that is already running is not affected. The write
        /// thread still moves due scheduled entries while writes are suspended.
        /// </summary>
        public void SuspendWrite()
        {
            lock (_queues)
            {
                if (_suspendWrite)
                    return;
                _suspendWrite = true;
            }
        }

        /// <summary>
        /// Wakes all threads because write tasks may have piled up during the suspension.
        /// </summary>
        public void ResumeWrite()
        {
            lock (_queues)
            {
                if (!_suspendWrite)
                    return;
                _suspendWrite = false;
                unsafeWakeup();
            }
        }

        /// <summary>
        /// The write thread also stops taking read tasks while reads are suspended, because it
        /// passes !_suspendRead to Poll.
        /// </summary>
        public void SuspendRead()
        {
            lock (_queues)
            {
                if (_suspendRead)
                    return;
                _suspendRead = true;
            }
        }

        public void ResumeRead()
        {
            lock (_queues)
            {
                if (!_suspendRead)
                    return;
                _suspendRead = false;
                unsafeWakeup();
            }
        }

        #endregion

        #region queue

        /// <summary>
        /// Returns an operation that is already canceled once Shutdown has set _active to 0, so
        /// nothing is queued after shutdown begins. Otherwise the same MyTask is both the queued
        /// item and the caller's handle.
        /// </summary>
        public IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority)
        {
            if (task == null)
                throw new ArgumentNullException("task");
            if (name == null)
                throw new ArgumentNullException("name");
            if (_active <= 0)
                return CompletedOperation<T>.Canceled();
            var myTask = new MyTask<T>(this, task, name, priority, QueueType.Read);
            queueRead(myTask, priority);
            return myTask;
        }

        /// <summary>
        /// No pulse is sent while reads are suspended; ResumeRead wakes the threads later.
        /// </summary>
        private void queueRead(ITask task, TaskPriority priority)
        {
            lock (_queues)
            {
                _queues.QueueRead(task, priority);
                if (!_suspendRead)
                    unsafeWakeup();
            }
        }

        public IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority)
        {
            if (task == null)
                throw new ArgumentNullException("task");
            if (name == null)
                throw new ArgumentNullException("name");
            if (_active <= 0)
                return CompletedOperation<T>.Canceled();
            var myTask = new MyTask<T>(this, task, name, priority, QueueType.Write);
            queueWrite(myTask, priority);
            return myTask;
        }

        /// <summary>
        /// The pulse reaches the read threads too, but they take nothing from the write queue and
        /// go back to waiting.
        /// </summary>
        private void queueWrite(ITask task, TaskPriority priority)
        {
            lock (_queues)
            {
                _queues.QueueWrite(task, priority);
                if (!_suspendWrite)
                    unsafeWakeup();
            }
        }

        #endregion

        #region schedule

        /// <summary>
        /// A delay of 1 ms or less is queued at once, with no schedule entry.
        /// </summary>
        public IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            if (delayInMillis <= 1)
                return QueueRead(task, name, priority);
            if (task == null)
                throw new ArgumentNullException("task");
            if (name == null)
                throw new ArgumentNullException("name");
            if (_active <= 0)
                return CompletedOperation<T>.Canceled();
            // Queued tasks start in the schedule container and move to the read queue only when
            // the write thread finds them due.
            return queueSchedule(task, name, priority, delayInMillis, false);
        }

        public IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            if (delayInMillis <= 1)
                return QueueWrite(task, name, priority);
            if (task == null)
                throw new ArgumentNullException("task");
            if (name == null)
                throw new ArgumentNullException("name");
            if (_active <= 0)
                return CompletedOperation<T>.Canceled();
            return queueSchedule(task, name, priority, delayInMillis, true);
        }

        /// <summary>
        /// One scheduled task. The schedule field is changed only by ChangeSchedule, after the
        /// entry has been taken out of the dictionary, so an entry's key and its schedule agree
        /// while it is stored.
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
            /// <summary>
            /// Formats schedule as UTC DateTime ticks converted to local time, followed by the task
            /// name.
            /// </summary>
            public String toString()
            {
                return new DateTime(schedule, DateTimeKind.Utc).ToLocalTime() + ":" + task.Name;
            }
        };

        /// <summary>
        /// Plain ascending order, so the dictionary lists the earliest due time first;
        /// updateSchedule and pollSchedule rely on that.
        /// </summary>
        private class LongAscComparer : IComparer<long>
        {
            public static readonly LongAscComparer Instance = new LongAscComparer();
            #region IComparer<Int64> Members

            public int Compare(long l, long r)
            {
                if (l > r)
                    return 1;

                if (l < r)
                    return -1;

                return 0;
            }

            #endregion
        }

        /// <summary>
        /// Only the write thread's wait depends on the schedule, so a pulse is sent only when the
        /// new entry becomes the earliest due time, which shortens that wait.
        /// </summary>
        private IRxAsyncOperation<T> queueSchedule<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis, bool write)
        {
            var myTask = new MyTask<T>(this, task, name, priority, QueueType.Schedule);
            // Due time is the current value of RxTypeUtil.JavaTimeNow plus the delay; the waits
            // and joins in this class treat differences on this clock as milliseconds.
            ScheduleEntry e = new ScheduleEntry(RxTypeUtil.JavaTimeNow + delayInMillis, myTask, write);

            lock (_queues)
            {
                if (_queues.QueueSchedule(e))
                    unsafeWakeup();
            }
            return myTask;
        }

        #endregion

        #region lifecycle

        /// <summary>
        /// Positive while the queue accepts work; Shutdown sets it to 0 with Interlocked.Exchange,
        /// and the thread loops and queue methods read it without a lock.
        /// </summary>
        private int _active = 1;

        /// <summary>
        /// Stops accepting work, cancels every queued task and wakes all threads so their loops see
        /// _active at 0. A running task is left to finish. With a positive wait, it joins the
        /// threads in order against one shared deadline and returns false on the first join that
        /// times out.
        /// </summary>
        public bool Shutdown(long waitMillis)
        {
            Interlocked.Exchange(ref _active, 0);
            var until = RxTypeUtil.JavaTimeNow + waitMillis;
            cancelQueues();
            if (waitMillis > 0)
            {
                for (int n = 0; n < _threads.Length; n++)
                {
                    var left = until - RxTypeUtil.JavaTimeNow;
                    // When the deadline has already passed before a thread's turn, the loop ends
                    // and the method returns true without joining the rest.
                    if (left <= 0)
                        break;
                    if (!_threads[n].Join((int)Math.Min(left, int.MaxValue)))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Empties all three containers and cancels what was in them. The suspend flags are cleared
        /// so that no thread stays parked by a suspension.
        /// </summary>
        private void cancelQueues()
        {
            IList<ITask> remains;
            lock (_queues)
            {
                _suspendRead = false;
                _suspendWrite = false;
                remains = _queues.Clear();
                unsafeWakeup();
            }
            // The cancel calls run outside lock(_queues). MyTask.Cancel takes its own SyncRoot
            // before _queues, so calling it while holding _queues would take the two locks in the
            // opposite order.
            foreach (ITask o in remains)
            {
                // The queues are already empty, so Cancel cannot find the task to remove; if it
                // reports false, Canceled completes the operation as canceled directly.
                if (!o.Cancel())
                    o.Canceled();
            }
        }

        /// <summary>
        /// Waits until queued and running work has drained, optionally cancelling the queued tasks
        /// first. It returns true at once after Shutdown, and false when the time runs out first.
        /// </summary>
        public bool WaitEnd(bool cancelWaitingTasks, long waitMillis)
        {
            if (_active <= 0)
                return true;

            var until = RxTypeUtil.JavaTimeNow + waitMillis;

            if (cancelWaitingTasks)
                cancelQueues();

            ManualResetEventSlim waiter;
            lock (_queues)
            {
                // Suspensions are lifted so that suspended work can drain; otherwise the event
                // might never be set.
                _suspendRead = false;
                _suspendWrite = false;
                // Nothing running and nothing queued: no task end would ever set the event.
                if (Interlocked.CompareExchange(ref _executing, 0, 0) == 0 && _queues.IsEmpty())
                    return true;
                // Concurrent WaitEnd callers share one event, and runTask sets it for all of them
                // together.
                if (_waitExecuted == null)
                    _waitExecuted = new ManualResetEventSlim(false);
                unsafeWakeup();

                waiter = _waitExecuted;
            }
            // The remaining time is capped at int.MaxValue because ManualResetEventSlim.Wait takes
            // an int timeout.
            long left = Math.Min(until - RxTypeUtil.JavaTimeNow, int.MaxValue);
            if (left <= 0)
                return false;
            return waiter.Wait((int)left);
        }
        /// <summary>
        /// Counts the scheduled entries one by one while holding the lock.
        /// </summary>
        [Obsolete("Very slow")]
        public int Count
        {
            get
            {
                lock (_queues)
                {
                    return _queues.Count;
                }
            }
        }
        #endregion

        #region inner operation

        /// <summary>
        /// What the queues need from a queued operation: its name and priority, the container it
        /// sits in, and a way to run or cancel it. UnsafeSetQueue is called under lock(_queues)
        /// without SyncRoot.
        /// </summary>
        interface ITask : IRxAsyncOperation, IPriorityQueueItem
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
        /// task.Queue is read under lock(_queues), the only lock under which pollSchedule changes
        /// it, so the queue kind cannot change between the check and the removal.
        /// </summary>
        private bool RemoveFromQueue(ITask task, TaskPriority priority)
        {
            // Called from MyTask.Cancel with SyncRoot already held; the Queue getter re-enters
            // that lock on the same thread. A false result means the task is no longer queued,
            // because it was taken to run or already removed.
            lock (_queues)
            {
                switch (task.Queue)
                {
                    case QueueType.Read:
                        return _queues.RemoveRead(task, priority);

                    case QueueType.Write:
                        return _queues.RemoveWrite(task, priority);

                    case QueueType.Schedule:
                        return _queues.RemoveSchedule(task);
                }
                return false;
            }
        }

        /// <summary>
        /// Called from MyTask.ChangePriority with SyncRoot and _queues already held. A false result
        /// from the queue means the task is not at oldLevel in that queue, so the caller leaves
        /// _priority unchanged.
        /// </summary>
        private bool ChangePriority(ITask task, TaskPriority newLevel, TaskPriority oldLevel, bool moveToFirst)
        {
            lock (_queues)
            {
                switch (task.Queue)
                {
                    case QueueType.Read:
                        if (!_queues.ChangeReadPriority(task, newLevel, oldLevel, moveToFirst))
                            return false;
                        // A raised level may put the task at or above _minLevel, or ahead of other
                        // work, so the threads are woken. A lowered level cannot create new work
                        // to take.
                        if (newLevel > oldLevel)
                        {
                            trace("Read priority changed.{0} {1}->{2}, min={3}", task.Name, oldLevel, newLevel, _minLevel);
                            unsafeWakeup();
                        }
                        return true;

                    case QueueType.Write:
                        if (!_queues.ChangeWritePriority(task, newLevel, oldLevel, moveToFirst))
                            return false;
                        if (newLevel > oldLevel)
                        {
                            trace("Write priority changed.{0} {1}->{2}, min={3}", task.Name, oldLevel, newLevel, _minLevel);
                            unsafeWakeup();
                        }
                        return true;

                    // A scheduled task has no level in any queue yet. Returning true lets the
                    // caller store the new level, which pollSchedule uses when it promotes the
                    // task.
                    case QueueType.Schedule:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only a task that is still in the schedule container can be rescheduled. Once it has been
        /// promoted or run, the result is false.
        /// </summary>
        private bool ChangeSchedule(ITask task, long newSchedule)
        {
            if (task.Queue == QueueType.Schedule)
            {
                bool poll;
                lock (_queues)
                {
                    bool result = _queues.ChangeSchedule(task, newSchedule, out poll);
                    // Pulsed only when the new time became the earliest, so that the write
                    // thread's timed wait is shortened.
                    if (poll)
                        unsafeWakeup();
                    return result;
                }
            }
            return false;
        }

        #endregion

        #region inner class Tasks

        /// <summary>
        /// Reused by the write thread on every pass. Poll resets task, wakeup and wait before
        /// filling them, and write tells runTask which side of the lock to take.
        /// </summary>
        private class PollResult
        {
            public bool write;
            public ITask task;
            /// <summary>
            /// Time left until the next scheduled entry, as measured when Poll found no task; with
            /// no schedule it is close to long.MaxValue.
            /// </summary>
            public long wait;
            public bool wakeup;
            public PollResult() { }
        }

        /// <summary>
        /// Holds the containers for queued tasks. It has no locking of its own, and every call in
        /// this class is made while holding lock(_queues).
        /// </summary>
        private class Queues
        {
            private readonly PriorityQueue<ITask> _readQueue;
            private readonly PriorityQueue<ITask> _writeQueue;
            /// <summary>
            /// Each value is a single ScheduleEntry, or a List&lt;ScheduleEntry&gt; once two or
            /// more entries share the same due time; every reader checks which form it has.
            /// </summary>
            private readonly SortedDictionary<long, Object> _scheduleQueue;
            /// <summary>
            /// The earliest due time, or long.MaxValue when nothing is scheduled. It decides
            /// whether a new entry needs a wake-up and how long the write thread waits.
            /// </summary>
            private long _nextSchedule = long.MaxValue;
            /// <summary>
            /// Scratch lists for pollSchedule, kept between calls to avoid allocating a new list
            /// each time.
            /// </summary>
            private List<ScheduleEntry> _tempScheduleList = new List<ScheduleEntry>();
            private List<long> _tempLongList = new List<long>();

            public Queues()
            {
                _writeQueue = new PriorityQueue<ITask>(MaxLevel);
                _readQueue = new PriorityQueue<ITask>(MaxLevel);
                _scheduleQueue = new SortedDictionary<long, object>(LongAscComparer.Instance);
            }

            /// <summary>
            /// Returns every task that was queued, read, write or scheduled, and leaves all three
            /// containers empty; cancelQueues cancels them afterwards outside the lock.
            /// </summary>
            public IList<ITask> Clear()
            {
                List<ITask> result = new List<ITask>();
                // ## my task gurantees engueued once.
                result.AddRange(_readQueue.Clear());
                result.AddRange(_writeQueue.Clear());

                foreach (object o in _scheduleQueue.Values)
                {
                    ScheduleEntry entry = o as ScheduleEntry;
                    if (entry != null)
                    {
                        result.Add(entry.task);
                    }
                    else
                    {
                        foreach (ScheduleEntry e in (IList<ScheduleEntry>)o)
                        {
                            result.Add(e.task);
                        }
                    }
                }
                _scheduleQueue.Clear();

                return result;
            }

            public bool RemoveRead(ITask task, TaskPriority priority)
            {
                return _readQueue.Remove(task, (int)priority);
            }

            public bool RemoveWrite(ITask task, TaskPriority priority)
            {
                return _writeQueue.Remove(task, (int)priority);
            }

            /// <summary>
            /// Recomputes _nextSchedule after a removal. No pulse is sent, because a write thread
            /// that wakes early only polls again.
            /// </summary>
            public bool RemoveSchedule(ITask task)
            {
                if (removeSchedule(task) != null)
                {
                    updateSchedule();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Because the dictionary is sorted ascending, its first key is the earliest due time.
            /// </summary>
            private void updateSchedule()
            {
                using (var itor = _scheduleQueue.Keys.GetEnumerator())
                {
                    if (!itor.MoveNext())
                        _nextSchedule = long.MaxValue;
                    else
                        _nextSchedule = itor.Current;
                }
            }

            /// <summary>
            /// Removes the entry, restamps it and stores it again under the new key. poll is true
            /// only if the new time is now the earliest. Example: entries at 100 and 200, and 200
            /// moved to 50, gives _nextSchedule 50 and poll true.
            /// </summary>
            public bool ChangeSchedule(ITask task, long newSchedule, out bool poll)
            {
                var entry = removeSchedule(task);
                if (entry == null)
                {
                    poll = false;
                    return false;
                }
                updateSchedule();
                entry.schedule = newSchedule;
                poll = QueueSchedule(entry);
                return true;
            }

            public bool ChangeReadPriority(ITask task, TaskPriority newPriority, TaskPriority oldPriority, bool moveToFirst)
            {
                return _readQueue.UpdateLevel(task, (int)newPriority, (int)oldPriority, moveToFirst);
            }

            public bool ChangeWritePriority(ITask task, TaskPriority newPriority, TaskPriority oldPriority, bool moveToFirst)
            {
                return _writeQueue.UpdateLevel(task, (int)newPriority, (int)oldPriority, moveToFirst);
            }

            // get and remove the item. 
            private ScheduleEntry removeSchedule(ITask task)
            {
                // Linear search over all due times, because the dictionary is keyed by time and
                // not by task.
                foreach (Object o in _scheduleQueue.Values)
                {
                    ScheduleEntry entry = o as ScheduleEntry;
                    if (entry != null)
                    {
                        if (entry.task != task)
                            continue;

                        // The method returns right after the removal, so the enumeration is never
                        // advanced over the changed dictionary.
                        _scheduleQueue.Remove(entry.schedule);
                        return entry;
                    }

                    var list = (IList<ScheduleEntry>)o;
                    for (int n = 0, nn = list.Count; n < nn; n++)
                    {
                        entry = list[n];
                        if (entry.task == task)
                        {
                            list.RemoveAt(n);
                            // A list that still holds entries keeps its key, even when only one
                            // entry is left; readers handle a list of any length.
                            if (list.Count == 0)
                                _scheduleQueue.Remove(entry.schedule);
                            return entry;
                        }
                    }
                }
                return null;
            }

            public bool IsEmpty()
            {
                return _readQueue.IsEmpty()
                    && _writeQueue.IsEmpty()
                    && _scheduleQueue.Count == 0;
            }

            /// <summary>
            /// Each scheduled entry counts once, whether it is stored alone or in a list.
            /// </summary>
            public int Count
            {
                get
                {
                    int count = _readQueue.Count + _writeQueue.Count;
                    foreach (Object o in _scheduleQueue.Values)
                    {
                        IList<ScheduleEntry> list = o as IList<ScheduleEntry>;
                        if (list != null)
                            count += list.Count;
                        else
                            count += 1;
                    }
                    return count;
                }
            }

            public void QueueRead(ITask task, TaskPriority priority)
            {
                _readQueue.AddLast(task, (int)priority);
            }

            public void QueueWrite(ITask task, TaskPriority priority)
            {
                _writeQueue.AddLast(task, (int)priority);
            }

            /// <summary>
            /// Entries with the same due time are kept in the order they were added: the second
            /// entry turns the single value into a two-item list, and later ones are appended to
            /// it.
            /// </summary>
            public bool QueueSchedule(ScheduleEntry e)
            {
                object li;
                if (_scheduleQueue.TryGetValue(e.schedule, out li))
                {
                    ScheduleEntry single = li as ScheduleEntry;
                    if (single != null)
                    {
                        var list = new List<ScheduleEntry>();
                        list.Add(single);
                        list.Add(e);
                        _scheduleQueue[e.schedule] = list;
                    }
                    else
                    {
                        ((IList<ScheduleEntry>)li).Add(e);
                    }
                }
                else
                {
                    _scheduleQueue[e.schedule] = e;
                }
                // Returns true only when this entry moves the earliest due time forward; the
                // callers use the result to decide whether to pulse.
                if (_nextSchedule > e.schedule)
                {
                    _nextSchedule = e.schedule;
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// Takes the oldest task at the highest level that has one, from MaxLevel down to
            /// minLevel. Tasks below minLevel stay queued and the result is null.
            /// </summary>
            public ITask PollRead(int minLevel)
            {
                if (_readQueue.IsEmpty())
                    return null;
                for (int p = MaxLevel; p >= minLevel; p--)
                {
                    var task = _readQueue.Poll(p);
                    if (task != null)
                        return task;
                }
                return null;
            }

            /// <summary>
            /// Takes a ready task first. Only when there is none does it promote due scheduled
            /// entries and try again. wakeup is set when a promoted task was taken, so that the
            /// caller pulses the read threads for the other promoted read tasks.
            /// </summary>
            public bool Poll(PollResult toFill, bool read, bool write, int minLevel)
            {
                toFill.task = null;
                toFill.wakeup = false;
                toFill.wait = 0;
                if (pollImpl(toFill, read, write, minLevel))
                    return true;

                if (pollSchedule() && pollImpl(toFill, read, write, minLevel))
                {
                    toFill.wakeup = true;
                    return true;
                }
                // Reached after pollSchedule has run, so _nextSchedule is current; the write
                // thread turns this into its wait time.
                toFill.wait = _nextSchedule - RxTypeUtil.JavaTimeNow;
                return false;
            }

            /// <summary>
            /// Chooses one task from the allowed queues. When both queues hold work, each level is
            /// checked read first, then write. Example: a read at level 0 and a write at level 2
            /// gives the write; a read and a write both at level 2 give the read.
            /// </summary>
            private bool pollImpl(PollResult toFill, bool read, bool write, int minLevel)
            {
                if (write & read)
                {
                    // An empty queue is excluded, so the code falls through to the single-queue
                    // branches below.
                    if (_writeQueue.IsEmpty())
                        write = false;
                    if (_readQueue.IsEmpty())
                        read = false;

                    if (write & read)
                    {
                        for (int p = MaxLevel; p >= minLevel; p--)
                        {
                            toFill.task = _readQueue.Poll(p);
                            if (toFill.task != null)
                            {
                                toFill.write = false;
                                return true;
                            }
                            toFill.task = _writeQueue.Poll(p);
                            if (toFill.task != null)
                            {
                                toFill.write = true;
                                return true;
                            }
                        }
                        return false;
                    }
                }
                if (write)
                {
                    if (_writeQueue.IsEmpty())
                        return false;
                    for (int p = MaxLevel; p >= minLevel; p--)
                    {
                        toFill.task = _writeQueue.Poll(p);
                        if (toFill.task != null)
                        {
                            toFill.write = true;
                            return true;
                        }
                    }
                    return false;
                }
                if (read)
                {
                    if (_readQueue.IsEmpty())
                        return false;
                    for (int p = MaxLevel; p >= minLevel; p--)
                    {
                        toFill.task = _readQueue.Poll(p);
                        if (toFill.task != null)
                        {
                            toFill.write = false;
                            return true;
                        }
                    }
                    return false;
                }

                return false;
            }

            /// <summary>
            /// Walks the due times in ascending order and collects every entry whose time is at or
            /// before now. It stops at the first future key, which becomes _nextSchedule, or sets
            /// long.MaxValue when none is left. It returns true when it moved anything.
            /// </summary>
            private bool pollSchedule()
            {
                long now = RxTypeUtil.JavaTimeNow;

                using (var itor = _scheduleQueue.GetEnumerator())
                {
                    for (; ; )
                    {
                        if (!itor.MoveNext())
                        {
                            _nextSchedule = long.MaxValue;
                            break;
                        }
                        var kv = itor.Current;
                        var entry = kv.Value as ScheduleEntry;
                        IList<ScheduleEntry> list = null;
                        if (entry == null)
                        {
                            list = (IList<ScheduleEntry>)kv.Value;
                            // All entries under one key share its time, so the first one decides
                            // whether the whole group is due.
                            entry = list[0];
                        }
                        if (now < entry.schedule)
                        {
                            _nextSchedule = entry.schedule;
                            break;
                        }
                        if (list != null)
                            _tempScheduleList.AddRange(list);
                        else
                            _tempScheduleList.Add(entry);
                        // Keys are removed only after the enumerator has been disposed, because
                        // the dictionary cannot change while it is being enumerated.
                        _tempLongList.Add(kv.Key);
                    }
                }
                if (_tempScheduleList.Count == 0)
                    return false;

                foreach (long k in _tempLongList)
                {
                    _scheduleQueue.Remove(k);
                }

                foreach (ScheduleEntry entry in _tempScheduleList)
                {
                    // The queue kind is changed under the queue lock, which Cancel and
                    // ChangeSchedule also take before removing, so they see either Schedule or
                    // the new kind, never a half-updated state.
                    if (entry.write)
                    {
                        // The task is added at its current Priority, which ChangePriority may have
                        // raised or lowered while it was scheduled.
                        _writeQueue.AddLast(entry.task, (int)entry.task.Priority);
                        entry.task.UnsafeSetQueue(QueueType.Write);
                    }
                    else
                    {
                        _readQueue.AddLast(entry.task, (int)entry.task.Priority);
                        entry.task.UnsafeSetQueue(QueueType.Read);
                    }
                }
                // Keeps the reusable list from holding a large capacity after a burst. Example:
                // 250 promoted entries are cut to 100, then TrimExcess shrinks the capacity to
                // 100, then Clear empties the list.
                if (_tempScheduleList.Count > 100)
                {
                    do
                    {
                        _tempScheduleList.RemoveAt(_tempScheduleList.Count - 1);
                    } while (_tempScheduleList.Count > 100);
                    _tempScheduleList.TrimExcess();
                }
                _tempScheduleList.Clear();
                _tempLongList.Clear();

                return true;
            }


        }


        /// <summary>
        /// The operation handed back to callers and placed in the queues. SyncRoot guards _task,
        /// _priority and _toCancel. Cancel, ChangePriority and ChangeSchedule take SyncRoot before
        /// _queues, and code running under _queues changes _queue without SyncRoot.
        /// </summary>
        private class MyTask<T> : AsyncOperationBase<T>, ISupportChangePriority, ISupportChangeSchedule, ITask
        {
            private readonly string _name;
            private Func<T> _task;
            private QueueType _queue;
            private int _priority;
            private readonly ReadWriteTaskQueue _owner;
            /// <summary>
            /// Set through IPriorityQueueItem.QueueCookie; this class only stores the value.
            /// </summary>
            private object _queueCookie;
            /// <summary>
            /// Captured by ExecuteCore while the function runs, so that CancelExecute can forward
            /// the cancel to it.
            /// </summary>
            private ICancelable _toCancel;

            public MyTask(ReadWriteTaskQueue owner, Func<T> task, string name, TaskPriority priority, QueueType queue)
            {
                _owner = owner;
                _task = task;
                _name = name;
                _priority = (int)priority;
                _queue = queue;
            }

            object IPriorityQueueItem.QueueCookie
            {
                get { return _queueCookie; }
                set { Interlocked.Exchange(ref _queueCookie, value); }
            }

            public QueueType Queue
            {
                get { lock (SyncRoot) return _queue; }
            }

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
                get { return (TaskPriority)_priority; }
            }

            /// <summary>
            /// First tries to take the task out of whatever container holds it. Success means it
            /// never ran, so the function is dropped and the operation completes as canceled.
            /// Otherwise the task has already been taken to run or has finished, and the base class
            /// decides.
            /// </summary>
            public override bool Cancel()
            {
                bool result = false;
                lock (SyncRoot)
                {
                    if (_owner.RemoveFromQueue(this, (TaskPriority)_priority))
                    {
                        _task = null;
                        result = true;
                    }
                }
                if (result)
                {
                    Canceled();
                    return true;
                }
                return base.Cancel();
            }

            protected override void CancelExecute()
            {
                base.CancelExecute();
                ICancelable toCancel;
                lock (SyncRoot)
                {
                    toCancel = _toCancel;
                }
                if (toCancel != null)
                    toCancel.Cancel();
            }

            /// <summary>
            /// Takes the function and nulls it under SyncRoot, so it can run at most once. A second
            /// run, or a run after Cancel removed the task, throws InvalidOperationException
            /// instead of calling it.
            /// </summary>
            protected override T ExecuteCore()
            {
                Func<T> task;
                bool useCancelable = false;
                lock (SyncRoot)
                {
                    task = _task;
                    _toCancel = (object)task as ICancelable;
                    useCancelable = _toCancel != null;
                    _task = null;
                }
                if (task == null)
                    throw new InvalidOperationException("executed.");
                try
                {
                    return task();
                }
                finally
                {
                    // Cleared only when it was set, so CancelExecute cannot cancel a function that
                    // has already returned.
                    if (useCancelable)
                        Interlocked.Exchange(ref _toCancel, null);
                }
            }

            /// <summary>
            /// Returns false without touching the queues when the level is unchanged and no move to
            /// the front is requested.
            /// </summary>
            public bool ChangePriority(TaskPriority priority, bool moveToFirst)
            {
                int level = (int)priority;
                lock (SyncRoot)
                {
                    if (_priority == level && !moveToFirst)
                        return false;
                    // _queues is held until _priority is stored, so pollSchedule, which reads
                    // Priority under _queues only, never promotes the task at the old level.
                    lock (_owner._queues)
                    {
                        if (_owner.ChangePriority(this, priority, (TaskPriority)_priority, moveToFirst))
                        {
                            _priority = level;
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// The DateTime is converted to the clock used by the schedule keys. The result is
            /// false once the task has left the schedule container.
            /// </summary>
            public bool ChangeSchedule(DateTime newSchedule)
            {
                long javaNewSchedule = RxTypeUtil.ToJavaTime(newSchedule);
                lock (SyncRoot)
                {
                    if (_owner.ChangeSchedule(this, javaNewSchedule))
                        return true;
                }
                return false;

            }

            object ITask.SyncRoot
            {
                get { return base.SyncRoot; }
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

        #endregion


        #region tracing

        /// <summary>
        /// Created on first use. CompareExchange keeps the first logger stored if two threads race,
        /// and the other one is discarded.
        /// </summary>
        private static ILogger _log;
        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(ReadWriteTaskQueue)), null);
                return _log;
            }
        }

        private static void trace(String format, params object[] args)
        {
            Log.Info(format, args);
        }

        #endregion


        public override string ToString()
        {
            return "ModelOperationQueue [" + _name + "]";
        }
    }
}
