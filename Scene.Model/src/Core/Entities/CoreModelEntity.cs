/*
 * Base class for model entities. It supplies one monitor used for both reading and writing,
 * PropertiesChanged and PropertiesReset events, and the sending of operations to the host's
 * dispatcher. ModelUpdator merges incoming changes into a single pending Operation per updator.
 * The first change creates and dispatches that operation, and later changes merge into it until it
 * executes. Its Execute applies the latest row through the subclass's Update, and its Commit
 * raises the events; Rollback only logs. ActionOperation wraps plain delegates in an atomic status
 * machine that follows the same Execute, then Commit or Rollback, order.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Zalritia.Common.Logging;
using Scene.Model.Core.Entities.Impl;

namespace Scene.Model.Core.Entities
{
	public abstract class CoreModelEntity : IDisposable, ICoreModelEntity
	{
		/// <summary>
		/// Read-only view over the given set; it keeps the reference instead of copying, so later
		/// changes to the set show through.
		/// </summary>
		internal class SetPropertyNames : IPropertyNames
		{
			private readonly HashSet<string> _names;

			public SetPropertyNames(HashSet<string> names)
			{
				if (names == null)
					throw new ArgumentNullException("names");

				_names = names;
			}

			public int Count
			{
				get { return _names.Count; }
			}

			public bool Contains(string name)
			{
				return _names.Contains(name);
			}

			public IEnumerator<string> GetEnumerator()
			{
				return _names.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}
		}

		public interface IHost
		{
			IModelDispatcher Dispatcher { get; }
		}

		protected abstract class ModelUpdator<TModel, TDb>
			where TModel : CoreModelEntity
			where TDb : class
		{
			/// <summary>
			/// Accumulates either a full reset or a set of property names, together with the newest
			/// row, until it executes.
			/// </summary>
			private class Operation : IModelOperation
			{
				private readonly ModelUpdator<TModel, TDb> _owner;
				/// <summary>
				/// Once a reset is set, names are ignored and Commit raises PropertiesReset
				/// instead.
				/// </summary>
				private bool _reset;
				private HashSet<string> _properties;
				private TDb _entity;
				private bool _executed;

				public Operation(ModelUpdator<TModel, TDb> owner)
				{
					_owner = owner;
				}

				/// <summary>
				/// Only the operation that is still current may run, and the executed flag makes a
				/// second call a no-op. Update runs under this operation's lock; if it calls
				/// NotifyChanged on the same thread it merges back into this operation, which works
				/// because Monitor locks are reentrant.
				/// </summary>
				public void Execute()
				{
					if (!_owner.OnExecuting(this))
						return;

					lock (this) {
						if (_executed)
							return;

						_executed = true;
						// The entity is null when only NotifyChanged names were merged; then
						// nothing is applied and only events are raised at Commit.
						if (_entity != null)
							_owner.Update(_entity, _properties);
					}
				}

				public void Rollback()
				{
					lock (this) {
						if (!_executed)
							return;
					}

					_owner.OnRollbacked(this);
				}

				/// <summary>
				/// _executing is cleared first, so notifications made after this point start a new
				/// operation.
				/// </summary>
				public void Commit()
				{
					_owner.OnCommitted(this);

					lock (this) {
						if (!_executed)
							return;
					}

					if (_reset) {
						_owner._owner.NotifyPropertiesResetInModel();
					} else if (!_properties.IsNullOrEmpty() && _owner._owner.IsNotifyPropertiesChangedRequired) {
						_owner._owner.NotifyPropertiesChangedInModel(new SetPropertyNames(_properties));
					}
				}

				public void Reset(TDb entityOrNull)
				{
					lock (this) {
						_reset = true;
						_properties = null;
						if (entityOrNull != null)
							_entity = entityOrNull;
					}
				}

				public void Changed(TDb entityOrNull, string name)
				{
					// A null name is treated as a full reset.
					if (name == null) {
						Reset(entityOrNull);
						return;
					}

					lock (this) {
						if (entityOrNull != null)
							_entity = entityOrNull;
						if (_reset)
							return;
						if (_properties == null)
							_properties = new HashSet<string>();
						_properties.Add(name);
					}
				}

				public void Changed(TDb entityOrNull, ICollection<string> names)
				{
					// More than 10 names collapses into a reset. Example: 8 pending names plus 3
					// new gives 11, so the check fails and Reset runs; counts are taken before
					// duplicates are removed.
					if (names == null || names.Count > 10) {
						Reset(entityOrNull);
						return;
					}

					lock (this) {
						if ((_properties == null) || (_properties.Count + names.Count <= 10)) {
							if (entityOrNull != null)
								_entity = entityOrNull;
							// When a reset is already pending, the row is still updated but the
							// names are dropped.
							if (_reset)
								return;
							if (_properties == null)
								_properties = new HashSet<string>();
							foreach (string name in names) {
								_properties.Add(name);
							}
							return;
						}
					}

					Reset(entityOrNull);
				}

				public override string ToString()
				{
					return "[reset=" + _reset + ", properties=" + _properties + ", entity=" + _entity + "]";
				}
			}

			protected readonly TModel _owner;
			/// <summary>
			/// _current is the dispatched operation that has not yet run; _executing is the one
			/// between Execute and Commit or Rollback.
			/// </summary>
			private Operation _current;
			private Operation _executing;

			public ModelUpdator(TModel owner)
			{
				_owner = owner;
			}

			protected abstract void Update(TDb entity, HashSet<string> properties);

			private void OnCommitted(Operation operation)
			{
				lock (this) {
					if (!object.ReferenceEquals(operation, _executing))
						return;

					_executing = null;
				}
			}

			private void OnRollbacked(Operation operation)
			{
				lock (this) {
					if (!object.ReferenceEquals(operation, _executing))
						return;

					_executing = null;
				}

				Log.Warn("Model update rollbacked. model={0}, operation={1}", _owner, operation);
			}

			/// <summary>
			/// Claims the operation for execution; a stale one, dropped by Cancel or replaced,
			/// returns false.
			/// </summary>
			private bool OnExecuting(Operation operation)
			{
				lock (this) {
					if (!object.ReferenceEquals(operation, _current))
						return false;

					_current = null;
					_executing = operation;
					return true;
				}
			}

			/// <summary>
			/// Drops only the pending operation; one already executing still commits.
			/// </summary>
			public void Cancel()
			{
				lock (this) {
					_current = null;
				}
			}

			public void NotifyReset()
			{
				// On the dispatcher thread during an execution, the change merges into that
				// execution so it is raised at its Commit; otherwise it goes to the pending
				// operation.
				if (_owner._dispatcher.CheckAccess() && _executing != null) {
					_executing.Reset(null);
				} else {
					this.Reset(null);
				}
			}

			public void Reset(TDb entity)
			{
				resetImpl(entity);
			}

			/// <summary>
			/// The first change creates the operation and dispatches it after the lock is released;
			/// later calls only merge until Execute claims it.
			/// </summary>
			private void resetImpl(TDb entityOrNull)
			{
				Operation newOp = null;
				lock (this) {
					if (_current == null)
						newOp = _current = new Operation(this);

					_current.Reset(entityOrNull);
				}

				if (newOp != null)
					_owner._dispatcher.Dispatch(newOp, false);
			}

			public void NotifyChanged(string name)
			{
				if (_owner._dispatcher.CheckAccess() && _executing != null) {
					_executing.Changed(null, name);
				} else {
					changedImpl(null, name);
				}
			}

			public void Changed(TDb entity, string name)
			{
				changedImpl(entity, name);
			}

			private void changedImpl(TDb entityOrNull, string name)
			{
				Operation newOp = null;
				lock (this) {
					if (_current == null)
						newOp = _current = new Operation(this);

					_current.Changed(entityOrNull, name);
				}

				if (newOp != null)
					_owner._dispatcher.Dispatch(newOp, false);
			}

			public void NotifyChanged(ICollection<string> names)
			{
				if (_owner._dispatcher.CheckAccess() && _executing != null) {
					_executing.Changed(null, names);
				} else {
					changedImpl(null, names);
				}
			}

			public void Changed(TDb entity, ICollection<string> names)
			{
				changedImpl(entity, names);
			}

			private void changedImpl(TDb entityOrNull, ICollection<string> names)
			{
				Operation newOp = null;
				lock (this) {
					if (_current == null)
						newOp = _current = new Operation(this);

					_current.Changed(entityOrNull, names);
				}

				if (newOp != null)
					_owner._dispatcher.Dispatch(newOp, false);
			}

			protected void Lock()
			{
				_owner.BeginWrite();
			}

			protected void Unlock()
			{
				_owner.EndWrite();
			}
		}

		/// <summary>
		/// Negative statuses are internal steps reported as Executing; the non-negative ones are
		/// cast straight to AsyncOperationStatus, so their numbers must keep matching its members.
		/// </summary>
		private class ActionOperation : IModelOperation, IAsyncState, ICancelable
		{
			private const int Ready = 0;
			private const int Executing = 1;
			private const int Succeeded = 2;
			private const int Failed = 3;
			private const int Canceled = 4;
			private const int Executed = -1;
			private const int Committing = -2;

			private readonly Action _execute;
			private readonly Action _commit;
			private int _status;

			public ActionOperation(Action execute, Action commit)
			{
				_execute = execute;
				_commit = commit;
			}

			public void Execute()
			{
				// Runs only from Ready, so a cancelled or already started operation never
				// executes.
				if (System.Threading.Interlocked.CompareExchange(ref _status, Executing, Ready) != Ready)
					return;

				try {
					_execute();
					System.Threading.Interlocked.Exchange(ref _status, Executed);
				} finally {
					// If execute throws, the status ends as Failed and the exception propagates.
					if (_status != Executed)
						System.Threading.Interlocked.Exchange(ref _status, Failed);
				}
			}

			public void Rollback()
			{
				// Rolling back an executed operation marks it Failed when a commit step was
				// pending, or Succeeded when there was none.
				if (System.Threading.Interlocked.CompareExchange(ref _status, (_commit != null ? Failed : Succeeded), Executed) != Executed)
					return;

				if (_execute != null)
					Log.Warn("Executed operation is rollbacked.");
			}

			public void Commit()
			{
				if (_commit == null) {
					System.Threading.Interlocked.CompareExchange(ref _status, Succeeded, Executed);
					return;
				}

				if (System.Threading.Interlocked.CompareExchange(ref _status, Committing, Executed) != Executed)
					return;

				try {
					_commit();
					System.Threading.Interlocked.Exchange(ref _status, Succeeded);
				} finally {
					if (_status != Succeeded)
						System.Threading.Interlocked.Exchange(ref _status, Failed);
				}
			}

			/// <summary>
			/// Succeeds only before execution has started.
			/// </summary>
			public bool Cancel()
			{
				return System.Threading.Interlocked.CompareExchange(ref _status, Canceled, Ready) == Ready;
			}

			public AsyncOperationStatus Status
			{
				get {
					int status = _status;
					return (status < Ready) ? AsyncOperationStatus.Executing : (AsyncOperationStatus)status;
				}
			}

			public override string ToString()
			{
				string status = "Unknown";
				switch (_status) {
					case Ready:
						status = "Ready";
						break;
					case Executing:
						status = "Executing";
						break;
					case Executed:
						status = "Executed";
						break;
					case Committing:
						status = "Committing";
						break;
					case Succeeded:
						status = "Succeeded";
						break;
					case Canceled:
						status = "Canceled";
						break;
					case Failed:
						status = "Failed";
						break;
				}
				return "ModelOperation[" + status + ", execute=" + _execute + ", commit=" + _commit + "]";
			}
		}

		internal const int DisposeLockTimeout = 500;

		protected readonly IHost _host;
		private readonly object _lock = new object();
		private readonly IModelDispatcher _dispatcher;
		private int _disposed;

		protected CoreModelEntity(IHost host)
		{
			_host = host;
			_dispatcher = host.Dispatcher;
		}

		public event Action<IPropertyNames> PropertiesChanged;

		public event Action PropertiesReset;

		/// <summary>
		/// Change events are built only when there is a subscriber.
		/// </summary>
		protected virtual bool IsNotifyPropertiesChangedRequired
		{
			get { return (this.PropertiesChanged != null); }
		}

		/// <summary>
		/// Handler exceptions are logged and swallowed, so the commit that raises them still
		/// completes.
		/// </summary>
		protected virtual void NotifyPropertiesChangedInModel(IPropertyNames properties)
		{
			var action = PropertiesChanged;
			if (action != null) {
				try {
					action(properties);
				} catch (Exception ex) {
					Log.Warn(ex, "NotifyPropertiesChanged failed. {0}, properties={1}", this, properties.Join(","));
				}
			}
		}

		protected void NotifyPropertiesResetInModel()
		{
			var action = this.PropertiesReset;
			if (action != null) {
				try {
					action();
				} catch (Exception ex) {
					Log.Warn(ex, "NotifyPropertiesReset failed. {0}", this);
				}
			}
		}

		protected virtual IAsyncState Dispatch(Action execute, bool alwaysAsync)
		{
			var op = new ActionOperation(execute, null);
			_dispatcher.Dispatch(op, alwaysAsync);
			return op;
		}

		protected virtual void DispatchOrExecute(Action execute, Action commit)
		{
			var op = new ActionOperation(execute, commit);
			_dispatcher.Dispatch(op, false);
		}

		protected virtual IAsyncState Dispatch(Action execute, Action commit)
		{
			var op = new ActionOperation(execute, commit);
			_dispatcher.Dispatch(op, true);
			return op;
		}

		/// <summary>
		/// Reads and writes share one monitor, so readers also exclude each other; the same thread
		/// may re-enter.
		/// </summary>
		public void BeginRead()
		{
			System.Threading.Monitor.Enter(_lock);
		}

		public bool TryRead()
		{
			return System.Threading.Monitor.TryEnter(_lock);
		}

		public void EndRead()
		{
			System.Threading.Monitor.Exit(_lock);
		}

		protected void BeginWrite()
		{
			System.Threading.Monitor.Enter(_lock);
		}

		protected bool TryWrite(int timeoutInMillis)
		{
			return System.Threading.Monitor.TryEnter(_lock, timeoutInMillis);
		}

		protected void EndWrite()
		{
			System.Threading.Monitor.Exit(_lock);
		}

		public void Dispose()
		{
			this.Dispose(true);
		}

		/// <summary>
		/// Only sets the disposed flag; overrides call this first and then release their own
		/// resources.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			System.Threading.Interlocked.Exchange(ref _disposed, 1);
		}

		protected internal bool IsDisposed
		{
			get { return (_disposed > 0); }
		}

		/// <summary>
		/// Retries ToArray after any exception, up to retry attempts, and returns the shared empty
		/// array once all attempts fail. Example: with retry 3, if the first attempt throws and the
		/// second succeeds, i is 1 and that result is returned. A retry of 0 always gives the empty
		/// array.
		/// </summary>
		internal T[] ToArrayWithRetry<T>(List<T> list, int retry)
		{
			T[] ret = null;
			int i;
			for (i = 0; i < retry; ++i) {
				try {
					ret = list.ToArray();
				} catch {
					continue;
				}
				break;
			}
			if (i >= retry)
				return EmptyArrays<T>.Instance;

			return ret;
		}

		private static ILogger Log
		{
			get {
				if (_log == null)
					System.Threading.Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(CoreModelEntity)), null);
				return _log;
			}
		}

		private static ILogger _log;
	}
}
