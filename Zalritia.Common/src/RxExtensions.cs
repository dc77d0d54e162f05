/*
 * Small extension helpers for the async, service and collection types. They classify async and
 * suspend states, fetch a typed service, and project a collection into an array. They also adapt
 * parameterless actions so they can be queued as result-returning read or write tasks.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common.Async;
using Zalritia.Common.Util;

namespace Zalritia.Common
{
    public static class RxExtensions
    {
        /// <summary>
        /// IsCompleted treats every status whose integer value is at or above this threshold as
        /// completed, so completed states must be numbered after every in-progress state.
        /// </summary>
        internal const int AsyncOperationStatusCompletedStart = 0x2;

        public static bool IsCompleted(this AsyncOperationStatus status)
        {
            // For example, a status numbered 1 yields false, and statuses numbered 2 or more yield
            // true.
            return (int)status >= AsyncOperationStatusCompletedStart;
        }

        /// <summary>
        /// Extension block that adds an IsSucceeded property to any IAsyncState; it is true only
        /// for the Succeeded status, not for other completed statuses.
        /// </summary>
        extension(IAsyncState state)
        {
            public bool IsSucceeded
            {
                get { return state.Status == AsyncOperationStatus.Succeeded; }
            }
        }

        public static bool IsSuspendRequired(this SuspendStatus status)
        {
            // Both the transitional and the final suspend state count as requiring suspension.
            return status == SuspendStatus.Suspending || status == SuspendStatus.Suspended;
        }

        public static TService GetService<TService>(this IServiceProvider provider) where TService : class
        {
            // The cast throws InvalidCastException for an object of another type; a null result
            // passes through as null because TService is a reference type.
            return (TService)RxTypeUtil.GetService(provider, typeof(TService));
        }

        /// <summary>
        /// Returns null for a null list and EmptyArrays&lt;TRet&gt;.Instance for an empty one. The
        /// array is sized from Count before enumerating, so the collection must not grow during the
        /// call. Items keep enumeration order.
        /// </summary>
        public static TRet[] ToArray<TRet, TSrc>(this ICollection<TSrc> list, Func<TSrc, TRet> selector)
        {
            if (list == null)
            {
                return null;
            }

            var count = list.Count;
            if (count <= 0)
            {
                return EmptyArrays<TRet>.Instance;
            }

            var buf = new TRet[count];
            var idx = 0;
            foreach (var item in list)
            {
                buf[idx++] = selector(item);
            }

            return buf;
        }

        public static IRxAsyncOperation QueueReadVoid(this IAsyncReadWriteTaskQueue queue, Action task,
                                                      string name, TaskPriority priority)
        {
            // The action is wrapped in a delegate returning null so that it fits
            // QueueRead<object>; the operation's result is therefore null.
            return queue.QueueRead<object>(() => {
                                           task();
                                           return null;
                                           }, name, priority);
        }

        public static IRxAsyncOperation QueueReadVoid(this IAsyncReadWriteTaskQueue queue, Action task,
                                                      string name, TaskPriority priority, int delayInMillis)
        {
            // Same adaptation as above, with the delay passed through to the queue unchanged.
            return queue.QueueRead<object>(() => {
                                           task();
                                           return null;
                                           }, name, priority, delayInMillis);
        }

        public static IRxAsyncOperation QueueWriteVoid(this IAsyncReadWriteTaskQueue queue, Action task,
                                                       string name, TaskPriority priority)
        {
            // The write-side counterpart of QueueReadVoid; the wrapped delegate returns null as
            // the operation result.
            return queue.QueueWrite<object>(() => {
                                            task();
                                            return null;
                                            }, name, priority);
        }

        public static IRxAsyncOperation QueueWriteVoid(this IAsyncReadWriteTaskQueue queue, Action task,
                                                       string name, TaskPriority priority, int delayInMillis)
        {
            // Same adaptation as above, with the delay forwarded to QueueWrite.
            return queue.QueueWrite<object>(() => {
                                            task();
                                            return null;
                                            }, name, priority, delayInMillis);
        }
    }
}
