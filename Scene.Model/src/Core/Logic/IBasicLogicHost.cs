/*
 * Services shared by the logic hosts: the current account, the sync data mapper, and transactions.
 * It also queues reads, writes and dispatches as named, prioritized async operations. The read and
 * write methods each have an overload that adds a delay in milliseconds.
 */
using System;
using Zalritia.Common;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;

namespace Scene.Model.Core.Logic {
    public interface IBasicLogicHost : IAsyncCompositeLogicHost {
        CAccount Current { get; }

        ISyncDataMapper SyncData { get; }

        ITransaction BeginTransaction();

        IRxAsyncOperation<T> QueueRead<T>(Func<T> task, String name, TaskPriority priority);

        IRxAsyncOperation<T> QueueRead<T>(Func<T> task, String name, TaskPriority priority, int delayInMillis);

        IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, String name, TaskPriority priority);

        IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, String name, TaskPriority priority, int delayInMillis);

        IRxAsyncOperation<T> Dispatch<T>(Func<T> task, String name, TaskPriority priority);
    }
}
