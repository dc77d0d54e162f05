/*
 * Operation that is already finished from the moment it is created, built by the Succeeded, Failed
 * or Canceled factory methods. Its status never changes, Cancel always returns false, and a
 * Completed handler runs at once when it is added, with any exception it throws logged instead of
 * rethrown.
 */
using System;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Async
{
	public class CompletedOperation<T> : IRxAsyncOperation<T>
	{
		private readonly AsyncOperationStatus _status;
		private ILogger _log;

		private CompletedOperation(AsyncOperationStatus status)
		{
			_status = status;
		}

		public static CompletedOperation<T> Succeeded(T result)
		{
			return new CompletedOperation<T>(AsyncOperationStatus.Succeeded)
			{
				Result = result
			};
		}

		public static CompletedOperation<T> Failed(Exception error)
		{
			return new CompletedOperation<T>(AsyncOperationStatus.Failed)
			{
				Error = error
			};
		}

		public static CompletedOperation<T> Canceled()
		{
			return new CompletedOperation<T>(AsyncOperationStatus.Canceled);
		}

		public bool Cancel()
		{
			return false;
		}

		public AsyncOperationStatus Status
		{
			get { return _status; }
		}

		public Exception Error { get; private set; }

		public event Action Completed
		{
			add
			{
				if (value == null)
				{
					return;
				}
				try
				{
					value();
				}
				catch (Exception e)
				{
					Log.Warn(e, "Failed to call completed. status={0}", Status);
				}
			}
			// Handlers are never stored, so removing one does nothing.
			remove { }
		}

		public T Result { get; private set; }

		object IRxAsyncOperation.Result
		{
			get { return Result; }
		}

		/// <summary>
		/// Always returns null, unlike AsyncOperationBase, which returns itself for a matching
		/// type.
		/// </summary>
		public object GetService(Type type)
		{
			return null;
		}

		public override string ToString()
		{
			return "CompletedOperation<" + typeof (T).Name + ">:" + Status;
		}

		internal ILogger Log
		{
			get
			{
				if (_log == null)
				{
					_log = LoggerFactory.GetLogger(GetType());
				}
				return _log;
			}
		}
	}
}
