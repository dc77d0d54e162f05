/*
 * Declares a task queue with separate read and write queuing methods, each taking a task, a name,
 * a priority and optionally a delay in milliseconds, plus checks for the current thread, a minimum
 * priority setter and a Shutdown with a wait limit.
 */
using System;

namespace Zalritia.Common {
	public interface IAsyncReadWriteTaskQueue {
		IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority);
		IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis);
		IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority);
		IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis);

		bool IsInWriteThread { get; }
		bool IsInReadThread { get; }
		void SetMinPriority(TaskPriority priority);

		bool Shutdown(long waitMillis);
	}
}
