/*
 * Application idle, busy and visibility flags with change events. IsIdle is read-only. QueueIdle
 * queues a task factory under a priority.
 */
using System;
using Zalritia.Common;

namespace Scene.Model.Core {
    public interface IAppState {
        bool IsIdle { get; }

        bool IsBusy { get; set; }
        bool IsVisible { get; set; }

        event Action StateChanged;
        event Action<bool> IdleChanged;

        IRxAsyncOperation<T> QueueIdle<T>(Func<IRxAsyncOperation<T>> task, TaskPriority priority);
    }
}
