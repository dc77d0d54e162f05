/*
 * Gives mutual exclusion per key. Lock registers an Item for the id; other callers for the same id
 * wait on that Item's monitor until Unlock removes it and wakes them, and then they retry the
 * registration. The lock is not reentrant: a second Lock on the same id from the holder waits for
 * an Unlock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zalritia.Common.Util
{
    public class IdLock<T>
    {
        class Item : IDisposable
        {
            int _locked = 1;
            int _waitingThreads;
            public void Wait()
            {
                // Fast path for an Item already released before the caller got here.
                if (_locked == 0) { return; }

                lock (this)
                {
                    // The loop re-checks after every wake, and Dispose clears _locked before
                    // pulsing, so a woken waiter leaves the loop.
                    while (_locked > 0)
                    {
                        Interlocked.Increment(ref _waitingThreads);
                        try
                        {
                            Monitor.Wait(this);
                        }
                        finally { Interlocked.Decrement(ref _waitingThreads); }
                    }
                }
            }

            public void Dispose()
            {
                // _locked is cleared before taking the monitor, so a thread about to enter Wait
                // sees zero and does not block.
                Interlocked.Exchange(ref _locked, 0);
                lock (this)
                {
                    if (_waitingThreads > 0) { Monitor.PulseAll(this); }
                }
            }
        }

        readonly IDictionary<T, Item> _locks = new Dictionary<T, Item>();

        public void Lock(T id)
        {
            // After a wake another caller may already have registered a new Item for the id, so
            // the whole check repeats.
            for (; ; )
            {
                Item l;
                lock (_locks)
                {
                    if (!_locks.TryGetValue(id, out l))
                    {
                        l = new Item();
                        _locks[id] = l;
                        break;
                    }
                }
                // The wait happens outside the _locks lock, so callers for other ids are not held
                // up.
                l.Wait();
            }
        }

        public void Unlock(T id)
        {
            Item l;
            lock (_locks)
            {
                if (!_locks.TryGetValue(id, out l)) { throw new InvalidOperationException("Not lock owner"); }
                _locks.Remove(id);
            }
            l.Dispose();
        }
    }
}
