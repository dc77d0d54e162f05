/*
 * Declares an asynchronous operation with status, cancel, service lookup, result, error and a
 * Completed event; the generic form hides the object-typed Result with a typed one.
 */
using System;

namespace Zalritia.Common {
	public interface IRxAsyncOperation : IAsyncState, ICancelable, IServiceProvider {
		object Result { get; }
		Exception Error { get; }
		event Action Completed;
	}

	public interface IRxAsyncOperation<T> : IRxAsyncOperation {
		new T Result { get; }
	}
}
