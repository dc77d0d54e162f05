/*
 * Declares queuing a Func with a priority, returning an async operation for its result.
 */
using System;

namespace Zalritia.Common {
	public interface IAsyncTaskQueue {
		IRxAsyncOperation<T> Queue<T>(Func<T> task, TaskPriority priority);
	}
}
