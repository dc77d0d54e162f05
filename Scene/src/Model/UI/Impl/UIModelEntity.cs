/*
 * Provides a base for UI-side model entities that batches property-change notifications and runs
 * work through a UI dispatcher. Setters go through SetUI, which raises PropertyChanged at once or,
 * between BeginUpdate and EndUpdate, records the name and raises it when the outermost EndUpdate
 * returns. The nested UIUpdator listens to a core model's change events, merges them into one
 * pending operation, and applies them on the dispatcher to a weakly held UI entity under the
 * model's read lock. ActionOperation and UIDelegatingOperation carry plain actions and async
 * completions through the same dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Scene.Model.Core.Entities;
using Zalritia.Common.Logging;

namespace Scene.Model.UI.Impl
{
	public abstract class UIModelEntity : IUIModelEntity, INotifyPropertyChanged
	{
		public interface IHost
		{
			IUIDispatcher Dispatcher { get; }
		}

		protected readonly IHost _host;
		/// <summary>
		/// Nesting depth of BeginUpdate calls; notifications are deferred while it is above zero.
		/// </summary>
		private int _updating;
		/// <summary>
		/// Names changed during an update; each is raised once when the depth returns to zero,
		/// however often it was set.
		/// </summary>
		private readonly HashSet<string> _changedProperties = new HashSet<string>();
		/// <summary>
		/// True only during an update begun with initial=true at depth zero. SetUI then assigns
		/// without recording or raising anything.
		/// </summary>
		private bool _initializing;
		private IUIDispatcher _dispatcher;
		protected UIModelEntity(IHost host)
		{
			_host = host;
			_dispatcher = host.Dispatcher;
		}

		/// <summary>
		/// An initial update marks initialization only when it is the outermost one; nested inside
		/// another update it just deepens the count. Each call needs a matching EndUpdate.
		/// </summary>
		protected virtual void BeginUpdate(bool initial)
		{
			if (initial && _updating == 0)
			{
				_updating++;
				_initializing = true;
			}
			else
			{
				_updating++;
			}
		}

		/// <summary>
		/// At depth zero the recorded names are copied and the set is cleared before raising, so a
		/// handler that starts a new update records into an empty set. With no listener the names
		/// are dropped. An extra EndUpdate that drives the count below zero resets it to zero.
		/// Example: BeginUpdate, set A, set A, set B, EndUpdate raises A once and B once.
		/// </summary>
		protected virtual void EndUpdate()
		{
			_updating--;
			if (_updating > 0)
			{
			}
			else if (_updating == 0)
			{
				_initializing = false;
				if (_changedProperties.Count > 0)
				{
					if (IsPropertyChangedRequired)
					{
						string[] properties = _changedProperties.ToArray();
						_changedProperties.Clear();
						foreach (string property in properties)
						{
							OnPropertyChangedInUI(property);
						}
					}
					else
					{
						_changedProperties.Clear();
					}
				}
			}
			else
			{
				_updating = 0;
			}
		}

		/// <summary>
		/// When false, deferred names are discarded at the end of an update instead of raised; by
		/// default that happens whenever nobody is subscribed.
		/// </summary>
		protected virtual bool IsPropertyChangedRequired => PropertyChanged != null;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// A throwing subscriber is logged and swallowed, so the calling setter does not fail and
		/// the remaining names of an EndUpdate flush are still raised.
		/// </summary>
		protected virtual void OnPropertyChangedInUI(string property)
		{
			var handler = PropertyChanged;
			if (handler != null)
			{
				try
				{
					handler(this, new PropertyChangedEventArgs(property));
				}
				catch (Exception ex)
				{
					LogUtil.Warn(Log, ex, "OnPropertyChanged failed. {0}, property={1}", this, property);
				}
			}
		}

		protected void OnPropertyChangedInUI<T>(Expression<Func<T>> propGet)
		{
			var prop = UIModelUtil.EnsureProperty(propGet);
			OnPropertyChangedInUI(prop.Name);
		}

		protected virtual bool SetUI<T>(Expression<Func<T>> propGet, ref T field, T newValue)
		{
			var prop = UIModelUtil.EnsureProperty(propGet);
			return SetUI(prop.Name, ref field, newValue);
		}

		/// <summary>
		/// Returns whether the field was assigned. During initialization it assigns even an equal
		/// value and returns true without notifying. Otherwise an equal value, compared with
		/// Object.Equals so two nulls count as equal, returns false and leaves the field untouched.
		/// A real change is raised now or recorded for EndUpdate.
		/// </summary>
		protected virtual bool SetUI<T>(string name, ref T field, T newValue)
		{
			if (_initializing)
			{
				field = newValue;
				return true;
			}

			if (Object.Equals(field, newValue))
				return false;
			field = newValue;

			if (_updating > 0)
			{
				_changedProperties.Add(name);
			}
			else
			{
				OnPropertyChangedInUI(name);
			}
			return true;
		}

		/// <summary>
		/// Calls are removed unless DEBUG is defined, so release builds never check the thread.
		/// </summary>
		[Conditional("DEBUG")]
		internal void VerifyAccess()
		{
			if (!_dispatcher.CheckAccess())
			{
				throw new InvalidOperationException("Not in UI");
			}
		}

		#region UIOperation

		/// <summary>
		/// Wraps the action in an ActionOperation, hands it to the dispatcher with the given mode,
		/// and returns it so callers can follow its status.
		/// </summary>
		protected virtual IAsyncState UIOperation(Action action, UIOperationDispatch mode)
		{
			var op = new ActionOperation(action, null);
			_dispatcher.Dispatch(op, mode);
			return op;
		}

		protected virtual IAsyncState UIOperation(Action execute, Action end, UIOperationDispatch mode)
		{
			var op = new ActionOperation(execute, end);
			_dispatcher.Dispatch(op, mode);
			return op;
		}

		/// <summary>
		/// Status moves from Ready to Executing, Executed, Committing and Succeeded, or to Failed
		/// when an action throws. Canceled is reachable only from Ready. Each step is a
		/// CompareExchange, so Execute and End run their action at most once and do nothing when
		/// the state is not the expected one.
		/// </summary>
		private class ActionOperation : IUIOperation, IAsyncState, ICancelable
		{
			/// <summary>
			/// Non-negative values are cast straight to AsyncOperationStatus in Status, so their
			/// numbers are read as that enum's values. The negative ones are internal.
			/// </summary>
			private const int Ready = 0;
			private const int Executing = 1;
			private const int Executed = -1;
			private const int Committing = -2;
			private const int Succeeded = 2;
			private const int Canceled = 4;
			private const int Failed = 3;
			private readonly Action _execute;
			private readonly Action _end;
			private int _status;
			public ActionOperation(Action execute, Action end)
			{
				_execute = execute;
				_end = end;
			}

			public void Execute()
			{
				if (System.Threading.Interlocked.CompareExchange(ref _status, Executing, Ready) != Ready)
					return;
				try
				{
					_execute();
					System.Threading.Interlocked.Exchange(ref _status, Executed);

				}
				finally
				{
					// Any state other than Executed here means _execute threw. The state becomes
					// Failed and the exception still propagates.
					if (_status != Executed)
					{
						System.Threading.Interlocked.Exchange(ref _status, Failed);
					}
				}
			}

			public void End()
			{
				// Without an end action, only an executed operation becomes Succeeded; a failed,
				// cancelled or never-run one keeps its state.
				if (_end == null)
				{
					System.Threading.Interlocked.CompareExchange(ref _status, Succeeded, Executed);
				}
				else
				{
					if (System.Threading.Interlocked.CompareExchange(ref _status, Committing, Executed) != Executed)
						return;
					try
					{
						_end();
						System.Threading.Interlocked.Exchange(ref _status, Succeeded);
					}
					finally
					{
						if (_status != Succeeded)
						{
							System.Threading.Interlocked.Exchange(ref _status, Failed);
						}
					}
				}
			}

			public bool Cancel()
			{
				// Succeeds only before Execute has started and returns false after that.
				return System.Threading.Interlocked.CompareExchange(ref _status, Canceled, Ready) == Ready;
			}

			public AsyncOperationStatus Status
			{
				get
				{
					int status = _status;
					// The internal Executed and Committing states are reported as Executing; for
					// example, Committing (-2) is shown as 1.
					return status >= 0 ? (AsyncOperationStatus)status : (AsyncOperationStatus)Executing;
				}
			}

			public override string ToString()
			{
				string value = "Unknown";
				switch (_status)
				{
					case Ready:
						value = "Ready";
						break;
					case Executing:
						value = "Executing";
						break;
					case Executed:
						value = "Executed";
						break;
					case Committing:
						value = "Committing";
						break;
					case Succeeded:
						value = "Succeeded";
						break;
					case Canceled:
						value = "Canceled";
						break;
					case Failed:
						value = "Failed";
						break;
					default:
						break;
				}
				return "UIOperation[" + value + ", execute=" + _execute + ", end=" + _end + "]";
			}
		}
		#endregion

		#region UIUpdator

		/// <summary>
		/// Holds the UI through a WeakReference so the updater does not keep it alive; once it has
		/// been collected, the next lookup detaches from the model's events. Changes arriving
		/// before the UI thread runs are merged into the single pending operation, and only the
		/// call that creates that operation dispatches it.
		/// </summary>
		protected abstract class UIUpdator<TModel, TUI> where TModel : ICoreModelEntity where TUI : UIModelEntity
		{
			protected readonly TModel _model;
			private readonly WeakReference _ui;
			/// <summary>
			/// _current collects changes not yet applied; _executing is the operation whose Execute
			/// has started and whose End has not yet run.
			/// </summary>
			private Operation _current;
			private Operation _executing;
			private bool _endUpdate;
			public UIUpdator(TModel model, TUI ui)
			{
				_model = model;
				_ui = new WeakReference(ui);
				Attach();
			}

			/// <summary>
			/// Ignores operations that never became _executing, such as ones cancelled before
			/// running, then closes the UI update opened in OnExecuting.
			/// </summary>
			private void OnEnd(Operation operation)
			{
				lock (this)
				{
					if (operation != _executing)
						return;
					_executing = null;
				}
				if (_endUpdate)
				{
					_endUpdate = false;
					var ui = getUI();
					if (ui != null)
						ui.EndUpdate();
				}
			}

			/// <summary>
			/// Claims the operation only if it is still the pending one, clearing _current so that
			/// later changes start a new dispatched operation. While the dispatcher is updating, it
			/// opens one UI update so this pass's property changes are raised together at End.
			/// </summary>
			private bool OnExecuting(Operation operation)
			{
				var ui = getUI();
				if (ui == null)
					return false;

				lock (this)
				{
					if (operation != _current)
						return false;
					_current = null;
					_executing = operation;
				}
				if (ui._dispatcher.IsUpdating && !_endUpdate)
				{
					ui.BeginUpdate(false);
					_endUpdate = true;
				}
				return true;
			}

			protected abstract void ResetUI(TUI ui);
			protected abstract void UpdateUI(TUI ui, HashSet<string> modelProperties);

			private class Operation : IUIOperation
			{
				private readonly UIUpdator<TModel, TUI> _model;
				private bool _reset;
				private HashSet<string> _properties;
				public Operation(UIUpdator<TModel, TUI> owner)
				{
					_model = owner;
				}

				public void Execute()
				{
					if (!_model.OnExecuting(this))
						return;

					lock (this)
					{
						// A reset replaces any collected names, so only ResetUI runs; both flags
						// are cleared afterwards.
						if (_reset)
						{
							_model.resetUI();
						}
						else if (_properties != null)
						{
							_model.updateUI(_properties);
						}
						_reset = false;
						_properties = null;
					}
				}

				public void End()
				{
					_model.OnEnd(this);
				}

				/// <summary>
				/// Clears the collected names; once reset, later Changed calls are ignored until
				/// Execute consumes the flag.
				/// </summary>
				public void Reset()
				{
					lock (this)
					{
						_reset = true;
						_properties = null;
					}
				}

				public void Changed(string name)
				{
					// A null name means a full reset.
					if (name == null)
					{
						Reset();
						return;
					}
					lock (this)
					{
						if (_reset)
							return;
						if (_properties == null)
						{
							_properties = new HashSet<string>();
						}
						_properties.Add(name);
					}
				}

				public void Changed(IEnumerable<string> names)
				{
					if (names == null)
					{
						Reset();
						return;
					}
					lock (this)
					{
						if (_reset)
							return;
						if (_properties == null)
						{
							_properties = new HashSet<string>();
						}
						RxTypeUtil.AddAll(_properties, names);
					}
				}

				public override string ToString()
				{
					return "[reset=" + _reset + ", properties=" + _properties + "]";
				}
			}

			public virtual void Detach()
			{
				_model.PropertiesChanged -= raisePropertiesChanged;
				_model.PropertiesReset -= raisePropertiesReset;
			}

			public virtual void Attach()
			{
				_model.PropertiesChanged += raisePropertiesChanged;
				_model.PropertiesReset += raisePropertiesReset;
			}

			private TUI getUI()
			{
				var ui = _ui.Target as TUI;
				if (ui != null)
					return ui;
				Detach();
				return null;
			}

			private void raisePropertiesChanged(IPropertyNames names)
			{
				if (getUI() == null)
					return;

				BeginUpdate(names);
			}
			private void raisePropertiesReset()
			{
				if (getUI() == null)
					return;

				BeginReset();
			}

			/// <summary>
			/// Drops the pending operation. When the dispatcher later runs it, OnExecuting no
			/// longer finds it current, so it does nothing.
			/// </summary>
			public void Cancel()
			{
				lock (this)
				{
					_current = null;
				}
			}

			public void BeginReset()
			{
				var ui = getUI();
				if (ui == null)
					return;
				Operation op = null;
				lock (this)
				{
					if (_current == null)
					{
						op = _current = new Operation(this);
					}
					_current.Reset();
				}
				if (op != null)
				{
					ui._dispatcher.Dispatch(op, UIOperationDispatch.ModelLock);
				}
			}

			public void BeginUpdate(string modelProperty)
			{
				// A null property name is treated as a full reset.
				if (modelProperty == null)
				{
					BeginReset();
					return;
				}
				BeginUpdate(new[] { modelProperty });
			}

			public void BeginUpdate(IEnumerable<string> modelProperties)
			{
				var ui = getUI();
				if (ui == null)
					return;

				Operation op = null;
				lock (this)
				{
					if (_current == null)
					{
						op = _current = new Operation(this);
					}
					_current.Changed(modelProperties);
				}
				if (op != null)
				{
					ui._dispatcher.Dispatch(op, UIOperationDispatch.ModelLock);
				}
			}

			/// Must be in UI thread
			private void resetUI()
			{
				var ui = getUI();
				if (ui == null)
					return;
				// The model's read lock is held while the subclass reads it and is released even
				// if ResetUI throws.
				_model.BeginRead();
				try
				{
					ResetUI(ui);
				}
				finally
				{
					_model.EndRead();
				}
			}

			/// Must be in UI thread
			private void updateUI(HashSet<string> modelProperties)
			{
				var ui = getUI();
				if (ui == null)
					return;
				// Same read-lock pairing as resetUI, around the property-specific update.
				_model.BeginRead();
				try
				{
					UpdateUI(ui, modelProperties);
				}
				finally
				{
					_model.EndRead();
				}
			}
		}
		#endregion

		#region UIDelegatingOperation
		/// <summary>
		/// This class allows creation of operation object before start background operation.
		/// </summary>
		protected internal class UIDelegatingOperation<T> : DelegatingAsyncOperation<T>
		{
			private readonly UIModelEntity _ui;
			private readonly bool _alwaysAsync;

			public UIDelegatingOperation(UIModelEntity entity, bool alwaysAsync)
			{
				_ui = entity;
				_alwaysAsync = alwaysAsync;
			}

			protected override void RaiseCompleted(Action action)
			{
				// Completion callbacks run through the entity's dispatcher, in Always mode when
				// alwaysAsync is set and in Inplace mode otherwise.
				_ui.UIOperation(() => base.RaiseCompleted(action), _alwaysAsync ? UIOperationDispatch.Always : UIOperationDispatch.Inplace);
			}
		}
		#endregion

		#region Log
		private static ILogger _log;
		/// <summary>
		/// Same lazy, shared-instance logger initialization as in the accessor, kept private to
		/// this class.
		/// </summary>
		private static ILogger Log => _log ?? System.Threading.Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(UIModelEntity)), null) ?? _log;
		#endregion
	}
}
