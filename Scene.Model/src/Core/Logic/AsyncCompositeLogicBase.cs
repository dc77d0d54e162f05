/*
 * Runs a multi-step async logic behind one returned operation: ExecuteAsync creates a fresh
 * MyOperation and calls the subclass's BeginExecute, which starts each step and registers it with
 * SetCurrentOperation. When the registered step finishes, a failure or cancellation is forwarded
 * to Failed or Canceled, which settle the returned operation; success is left to the subclass,
 * which starts the next step or calls Succeeded. Cancel and abort requests on the returned
 * operation come back through MyOperation to CancelCore and AbortCore, and AbortCore passes them
 * on to the step held in _current.
 */
using System;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Util;

namespace Scene.Model.Core.Logic
{
	//Suite for multiple async operation chaining logic.
	//When Execute() returns promise, underlying suite takes a role of that obejct.
	//Multicast delegate-like behavior(nested cancel/abort),
	//wrapping runtime exception.
	public abstract class AsyncCompositeLogicBase<TResult, THost> :
		IServiceProvider, ISupportChangePriority, ICancelHandle where THost : IAsyncCompositeLogicHost
	{
		private MyOperation<TResult, THost> _operation;
		private IRxAsyncOperation _current;

		private int _priority;

		protected readonly THost Host;

		private const bool LogFailed = true;

		public AsyncCompositeLogicBase(THost host, TaskPriority priority)
		{
			Host = host;
			// Priority is kept as an int so the protected setter can swap it with
			// Interlocked.Exchange.
			_priority = (int) priority;
		}

		public bool IsCanceling
		{
			get
			{
				if (_operation == null) return false;
				return _operation.IsCanceling;
			}
		}

		public AsyncOperationStatus Status
		{
			get
			{
				if (_operation == null)
					return AsyncOperationStatus.Initial;
				return _operation.Status;
			}
		}

		public TaskPriority Priority
		{
			get { return (TaskPriority) _priority; }
			protected set { Interlocked.Exchange(ref _priority, (int) value); }
		}

		public virtual object GetService(Type serviceType)
		{
			if (serviceType.IsAssignableFrom(GetType())) return this;
			return null;
		}

		public virtual string Name
		{
			get { return GetType().Name; }
		}

		// Execute logic.
		// Throws InvalidOperationException if called if previous execution is in progress.
		public virtual IRxAsyncOperation<TResult> ExecuteAsync()
		{
			// A completed earlier run may be replaced by a new operation; only a run still in
			// progress blocks this call.
			if (_operation != null && !_operation.Status.IsCompleted())
				throw new InvalidOperationException("Not completed.status=" + _operation.Status);
			Interlocked.Exchange(ref _operation, new MyOperation<TResult, THost>(this));
			try {
				BeginExecute();
			}
			catch (Exception ex) {
				_operation.Failed(ex);
			}
			return _operation;
		}

		protected bool IsBegun()
		{
			return _operation != null;
		}

		protected abstract void BeginExecute();

		protected virtual void OnCompleted()
		{
		}

		protected virtual void CancelCore() {}

		protected virtual void AbortCore()
		{
			if (Status.IsCompleted()) return;
			RxTypeUtil.SafeCancelOrAbort(_current);
		}

		public virtual bool ChangePriority(TaskPriority priority, bool moveToFirst)
		{
			IRxAsyncOperation op = _current;
			// No step has been registered yet, so there is nothing to reprioritize and the change
			// counts as accepted.
			if (op == null) return true; // Not yet started.
			ISupportChangePriority cp = op.GetService<ISupportChangePriority>();
			if (cp == null) return false;
			return cp.ChangePriority(priority, moveToFirst);
		}

		protected TaskPriority GetCurrentPriority(TaskPriority defaultPriority)
		{
			return ModelUtil.GetMinPriority(_current, defaultPriority);
		}

		protected void SetCurrentOperation(IRxAsyncOperation op)
		{
			SetCurrentOperation(op, null);
		}

		protected IRxAsyncOperation CurrentOperation {
			get { return _current; }
		}

		// Remove operation when (any) subtask completes.
		protected virtual void SetCurrentOperation(IRxAsyncOperation op, Action<Exception> onError)
		{
			if (op == null)
				throw new ArgumentNullException("op");
			Interlocked.Exchange(ref _current, op);
			op.Completed += () => {
				// Only the step still held in _current may settle the logic; once a newer step has
				// replaced it, this older completion is ignored. A succeeded step falls through
				// with no action.
				if (Interlocked.CompareExchange(ref _current, null, op) != op) return;
				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					break;
				case AsyncOperationStatus.Failed:
					if (onError != null)
						onError(op.Error);
					else
						Failed(op.Error);
					break;
				default:
					Canceled();
					break;
				}
			};
		}

		protected virtual bool Canceled()
		{
			Log.Info("{0} canceled.", Name);
			return _operation.Canceled();
		}

		protected virtual bool Failed(Exception error)
		{
			// UserException is logged by message only; any other error also hands the exception
			// object to LogUtil.
			if (error is UserException) {
				Log.Info("{0} failed. cause={1}", Name, error != null ? error.Message : string.Empty);
			}
			else {
				LogUtil.Info(Log, error, "{0} failed. cause={1}", Name, error != null ? error.Message : string.Empty);
			}

			return _operation.Failed(error);
		}

		protected virtual bool Succeeded(TResult result)
		{
			return _operation.Succeeded(result);
		}

		private ILogger _log;
		protected ILogger Log
		{
			get
			{
				if (_log == null)
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(GetType()), null);
				return _log;
			}
		}

		private class MyOperation<T, H> : DelegatingAsyncOperation<T>
			where H : IAsyncCompositeLogicHost
		{
			private readonly AsyncCompositeLogicBase<T, H> _owner;

			public MyOperation(AsyncCompositeLogicBase<T, H> owner)
			{
				_owner = owner;
			}

			protected override void OnCompleted()
			{
				base.OnCompleted();
				_owner.OnCompleted();
			}

			public override object GetService(Type type)
			{
				// Asking the operation for a service first asks the logic, so a caller holding
				// only the returned operation can reach its ISupportChangePriority.
				object s = _owner.GetService(type);
				if (s != null) return s;
				return base.GetService(type);
			}

			protected override void CancelExecute()
			{
				base.CancelExecute();
				_owner.CancelCore();
			}

			protected override void AbortExecute()
			{
				base.AbortExecute();
				_owner.AbortCore();
			}
		}
	}
}
