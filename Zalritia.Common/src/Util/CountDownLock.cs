/*
 * Works as a counting latch: a ManualResetEvent is signaled only while the count is zero, so Wait
 * blocks until every Increment has been matched by a Decrement. Increment and Decrement change the
 * count under a lock on the instance and flip the event at the zero/one boundary. Decrement also
 * raises Unlocked when the count reaches zero. Dispose releases the event through
 * RxTypeUtil.SafeDispose.
 */
using System;
using System.Threading;

namespace Zalritia.Common.Util
{
    public class CountDownLock : IDisposable
    {
        private ManualResetEvent _event;
        private int _lockCount;

        public CountDownLock(int initialLockCount)
        {
            if (initialLockCount < 0) { throw new ArgumentException("initialLockCount < 0"); }
            _lockCount = initialLockCount;
            // The event starts signaled when the initial count is zero, so a Wait before any
            // Increment returns at once.
            _event = new ManualResetEvent(_lockCount == 0);
        }

        ~CountDownLock()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _event = RxTypeUtil.SafeDispose(_event);
        }

        public int Increment()
        {
            lock (this)
            {
                ++_lockCount;
                // Only the step from zero to one resets the event; higher counts find it already
                // unsignaled.
                if (_lockCount == 1) { _event.Reset(); }
                return _lockCount;
            }
        }

        public int Decrement()
        {
            int c;
            lock (this)
            {
                // The count never goes below zero; an unmatched Decrement throws instead.
                if (_lockCount <= 0) { throw new InvalidOperationException("lockCount == 0"); }
                --_lockCount;
                if (_lockCount == 0) { _event.Set(); }
                c = _lockCount;
            }

            // Unlocked is raised after the lock is released, so a handler that calls Increment or
            // Decrement does not run while holding it.
            if (c == 0)
            {
                var h = Unlocked;
                if (h != null)
                {
                    h(this, EventArgs.Empty);
                }
            }
            return c;
        }

        public event EventHandler Unlocked;

        public bool Wait(TimeSpan timeout)
        {
            // A negative timeout becomes an immediate check, and one beyond Int32.MaxValue
            // milliseconds waits forever: 30 days is 2,592,000,000 ms, which exceeds
            // 2,147,483,647, so Timeout.Infinite is used.
            long t = (long)timeout.TotalMilliseconds;
            if (t < 0) { t = 0; }
            int mt = (t > Int32.MaxValue) ? Timeout.Infinite : (int)t;
            return Wait(mt);
        }

        public bool Wait(int millisecondsTimeout)
        {
            return WaitHandle.WaitOne(millisecondsTimeout);
        }

        public WaitHandle WaitHandle
        {
            get { return _event; }
        }
    }
}
