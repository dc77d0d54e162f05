/*
 * Runs boot tasks concurrently: every registered task except the first goes to a thread-pool
 * thread, and the first runs on the calling thread. Every thread, after its own task, drains a
 * shared queue of option tasks, so each option task runs once on whichever thread reaches it
 * first. Exceptions are collected under a lock instead of being thrown. After all threads have
 * signalled, the collected errors are logged and one of them is rethrown. BeginExecute starts all
 * tasks without waiting and defers that wait-and-throw until its result is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Boot
{
	/// <summary>
	/// 並列起動タスク
	/// </summary>
	public class ParallelTask : IBootTask
	{
		#region Fields

		private IList<IBootTask> _tasks = new List<IBootTask>();
		/// <summary>
		/// Shared by all worker threads and accessed only under a lock on itself, so removing the
		/// head and running it happens exactly once per option task.
		/// </summary>
		private LinkedList<IBootTask> _optionTasks = new LinkedList<IBootTask>();
		private IList<Entry> _errors = new List<Entry>();

		#endregion

		#region Methods

		/// <summary>
		/// 依存タスクを登録する
		/// </summary>
		public ParallelTask Add(IBootTask task)
		{
			if(task == null) {
				throw new ArgumentNullException("task");
			}
			_tasks.Add(task);

			return this;
		}

		public ParallelTask AddOptionTask(IBootTask task)
		{
			// 並列タスクの間に挟んで実行するオプションタスクを登録する
			_optionTasks.AddLast(task);

			return this;
		}

		/// <summary>
		/// With no tasks registered it returns at once, and queued option tasks are not run.
		/// </summary>
		public void Execute()
		{
			_errors.Clear();
			if(_tasks.Count == 0) {
				return;
			}

			// 最初のスレッド以外で起動する
			var events = new LinkedList<WaitHandle>();
			for(int i = 1, m = _tasks.Count; i < m; i++) {
				var task = _tasks[i];
				var e = new Executor(this, task).Start();
				events.AddLast(e);
			}

			// Running the first task inline saves one pool thread and means the caller's thread
			// also takes part in draining the option tasks.
			execute(_tasks[0]);

			endExecute(events);
		}

		/// <summary>
		/// Waits on each handle in turn, then disposes it and removes it from the list. A
		/// UserException, if any was collected, is rethrown in preference to the other errors so
		/// that user-facing messages reach the caller. Otherwise the first error in the list is
		/// thrown, which is the first one recorded, not necessarily from the first task.
		/// </summary>
		private void endExecute(LinkedList<WaitHandle> handles)
		{
			// ここまでに開始したスレッドが終わるまで待つ
			for(var node = handles.First; node != null; ) {
				node.Value.WaitOne();
				RxTypeUtil.SafeDispose(node.Value);
				var next = node.Next;
				handles.Remove(node);
				node = next;
			}
			if(_errors.Count > 0) {
				// タスクの実行に失敗していればエラーにする
				var logger = LoggerFactory.GetLogger(GetType());
				UserException top = null;
				foreach(var e in _errors) {
					logger.Error(e.Error, "{0} failed.{1}", e.Task.Name, e.Error.Message);
					if(top == null) {
						top = e.Error as UserException;
					}
				}
				throw top ?? _errors[0].Error;
			}
		}

		public IDisposable BeginExecute()
		{
			// タスクを並列で一斉に開始するが、終了の確認はしない
			var handles = new LinkedList<WaitHandle>();
			for(int i = 0, m = _tasks.Count; i < m; i++) {
				var task = _tasks[i];
				var e = new Executor(this, task).Start();
				handles.AddLast(e);
			}

			return new ActionDisposable(() => endExecute(handles));
		}

		private void addError(IBootTask task, Exception error)
		{
			var e = new Entry(task, error);
			lock(_errors) {
				_errors.Add(e);
			}
		}

		/// <summary>
		/// Option-task failures are recorded under the task whose thread ran them, not under the
		/// option task itself.
		/// </summary>
		private void execute(IBootTask task)
		{
			try {
				task.Execute();
			} catch(Exception ex) {
				addError(task, ex);
			}
			while(true) {
				IBootTask optTask = null;
				lock(_optionTasks) {
					if(_optionTasks.Count == 0) {
						break;
					}

					optTask = _optionTasks.First.Value;
					_optionTasks.RemoveFirst();
				}

				try {
					optTask.Execute();
				} catch(Exception ex) {
					addError(task, ex);
				}
			}
		}
		
		#endregion

		#region IBootTask Members

		public string Name
		{
			get { return GetType().Name; }
		}

		#endregion

		#region Inner Classes

		private class Executor
		{
			private readonly IBootTask _task;
			private readonly ParallelTask _owner;
			private ManualResetEvent _event;

			public Executor(ParallelTask owner, IBootTask task)
			{
				_owner = owner;
				_task = task;
			}

			/// <summary>
			/// The event is created before the work item is queued, so the thread can always signal
			/// it.
			/// </summary>
			public WaitHandle Start()
			{
				var e = _event = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(onThreadFunc);
				return e;
			}

			private void onThreadFunc(object state)
			{
				try {
					_owner.execute(_task);
				} finally {
					// Signalled in finally so that the waiting thread is released even if execute
					// throws.
					_event.Set();
				}
			}
		}

		private class ActionDisposable : IDisposable
		{
			private readonly Action _dispose;

			public ActionDisposable(Action dispose)
			{
				_dispose = dispose;
			}

			#region IDisposable Members

			public void Dispose()
			{
				_dispose.Invoke();
			}

			#endregion
		}

		private class Entry
		{
			public Entry(IBootTask task, Exception error)
			{
				Task = task;
				Error = error;
			}

			public IBootTask Task { get; private set; }
			public Exception Error { get; private set; }
		}

		#endregion
	}
}
