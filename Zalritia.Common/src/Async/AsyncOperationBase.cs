/*
 * Base class for an asynchronous operation that a subclass runs through ExecuteCore and that
 * finishes exactly once, as succeeded, failed or canceled. Execute moves the status from Created
 * to Executing and reports the outcome through Succeeded or Failed. Cancel, Canceled, Succeeded
 * and Failed all change status under SyncRoot and treat any status at or above Succeeded as final,
 * so a later call returns false. After a status change, OnCompleted runs outside the lock,
 * detaches every stored Completed handler and invokes it, so each handler runs at most once.
 */
using System;
using System.Threading;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Zalritia.Common.Async
{
	public abstract class AsyncOperationBase<T> : IRxAsyncOperation<T>, ICancelHandle
	{
		/// <summary>
		/// Holds an AsyncOperationStatus as an int so that Interlocked.Exchange can write it.
		/// </summary>
		private int _status;
		/// <summary>
		/// Set to 1 when Cancel arrives while the operation is running; a subclass reads it through
		/// IsCanceling.
		/// </summary>
		private int _canceling;
		protected readonly object SyncRoot = new object();
		/// <summary>
		/// Stored as object for Interlocked.Exchange and cast back to T in the getter.
		/// </summary>
		private object _result = default(T);
		private Exception _error;
		/// <summary>
		/// Combined Completed handlers, cleared by OnCompleted once the operation has finished.
		/// </summary>
		private Delegate _completed;
		private ILogger _log;


		protected AsyncOperationBase()
		{
		}


		public T Result
		{
			get { return (T) _result; }
			private set { Interlocked.Exchange(ref _result, value); }
		}

		public virtual string Name
		{
			get { return GetType().Name; }
		}

		public AsyncOperationStatus Status
		{
			get { return (AsyncOperationStatus) _status; }
			private set { Interlocked.Exchange(ref _status, (int) value); }
		}

		object IRxAsyncOperation.Result
		{
			get { return Result; }
		}


		public Exception Error
		{
			get { return _error; }
			private set { Interlocked.Exchange(ref _error, value); }
		}

		public event Action Completed
		{
			add
			{
				if (value == null)
				{
					return;
				}
				lock (SyncRoot)
				{
					// A handler added after completion is not stored; it runs at once on the
					// caller's thread, outside the lock.
					if (!Status.IsCompleted())
					{
						_completed = Delegate.Combine(_completed, value);
						return;
					}
				}
				RaiseCompleted(value);
			}
			remove
			{
				if (value == null)
				{
					return;
				}
				lock (SyncRoot)
				{
					_completed = Delegate.Remove(_completed, value);
				}
			}
		}


		public bool IsCanceling
		{
			get { return _canceling != 0; }
		}

		/// <summary>
		/// Cancelling an operation that has not started finishes it as Canceled at once. A finished
		/// operation returns true only if it was canceled. A running operation gets the canceling
		/// flag and then CancelExecute, and the result is true only if the status is Canceled by
		/// the time that hook returns.
		/// </summary>
		public virtual bool Cancel()
		{
			bool cancelCompleted = false;
			lock (SyncRoot)
			{
				if (_status == (int) AsyncOperationStatus.Created)
				{
					Status = AsyncOperationStatus.Canceled;
					cancelCompleted = true;
				}
				else if (_status >= (int) AsyncOperationStatus.Succeeded)
				{
					return _status == (int) AsyncOperationStatus.Canceled;
				}
				else
				{
					Interlocked.Exchange(ref _canceling, 1);
				}
			}
			if (cancelCompleted)
			{
				OnCompleted();
				return true;
			}

			CancelExecute();
			return Status == AsyncOperationStatus.Canceled;
		}

		protected virtual void CancelExecute()
		{
		}

		/// <summary>
		/// Forces the Canceled state unless the operation has already finished, then raises
		/// completion.
		/// </summary>
		public bool Canceled()
		{
			lock (SyncRoot)
			{
				if (_status >= (int) AsyncOperationStatus.Succeeded)
				{
					return false;
				}
				Status = AsyncOperationStatus.Canceled;
			}
			OnCompleted();
			return true;
		}

		public bool Succeeded(T result)
		{
			lock (SyncRoot)
			{
				if (_status >= (int) AsyncOperationStatus.Succeeded)
				{
					return false;
				}
				Result = result;
				Status = AsyncOperationStatus.Succeeded;
			}
			OnCompleted();
			return true;
		}

		public bool Failed(Exception error)
		{
			lock (SyncRoot)
			{
				if (_status >= (int) AsyncOperationStatus.Succeeded)
				{
					return false;
				}
				Error = error;
				Status = AsyncOperationStatus.Failed;
			}
			OnCompleted();
			return true;
		}

		/// <summary>
		/// Runs only from Created. Any other status leaves it without doing anything, and a skip is
		/// logged unless the operation was canceled first. If ExecuteCore itself completed the
		/// operation, the Succeeded or Failed call here returns false and the earlier outcome
		/// stands.
		/// </summary>
		public void Execute()
		{
			lock (SyncRoot)
			{
				if (_status == (int) AsyncOperationStatus.Created)
				{
					Status = AsyncOperationStatus.Executing;
				}
				else
				{
					if (_status != (int) AsyncOperationStatus.Canceled)
					{
						Log.Info("Execute skipped. status={0}", Status);
					}
					return;
				}
			}
			try
			{
				T result = ExecuteCore();
				Succeeded(result);
			}
			catch (Exception e)
			{
				Failed(e);

				// UserException failures are logged at debug level without a stack trace, and any
				// other exception is logged as a warning.
				if (e is UserException)
				{
					Log.Debug("Failed to execute {0}. {1}", Name, e.Message);
				}
				else
				{
					Log.Warn(e, "Failed to execute {0}.", Name);
				}
			}
		}

		/// <summary>
		/// Override this method and make specific processing.
		/// Use this method instead of Execute method.
		/// </summary>
		protected abstract T ExecuteCore();

		protected virtual void OnCompleted()
		{
			Action action;
			lock (SyncRoot)
			{
				// The handlers are taken and cleared under the lock, so a handler added at the
				// same moment is either stored here or run at once by the add accessor.
				action = (Action) _completed;
				_completed = null;
			}
			OnCompletedCore();
			if (action != null)
			{
				RaiseCompleted(action);
			}
		}

		protected virtual void OnCompletedCore()
		{
		}

		/// <summary>
		/// An exception thrown by a handler is logged and swallowed, so it cannot reach the code
		/// that completed the operation.
		/// </summary>
		protected virtual void RaiseCompleted(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Log.Warn(e, "Failed to call completed. status={0}", Status);
			}
		}

		/// <summary>
		/// Returns this operation when the requested type is one of its own types or interfaces,
		/// otherwise null.
		/// </summary>
		public virtual object GetService(Type type)
		{
			if (type.IsAssignableFrom(GetType()))
			{
				return this;
			}
			return null;
		}

		public override string ToString()
		{
			return Name + "-" + Status;
		}

		/// <summary>
		/// The logger for the concrete type is created on first use.
		/// </summary>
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
