/*
 * Runs registered boot tasks one by one on the calling thread, in the order they were added. The
 * first exception stops the sequence and propagates, so later tasks do not run.
 */
using System;
using System.Collections.Generic;

namespace Scene.Boot
{
	/// <summary>
	/// 逐次タスク
	/// </summary>
	public class SequentialTask : IBootTask
	{
		#region Fields

		private IList<IBootTask> _tasks = new List<IBootTask>();

		#endregion

		#region Methods

		/// <summary>
		/// 依存タスクを登録する
		/// </summary>
		public SequentialTask Add(IBootTask task)
		{
			if(task == null) {
				throw new ArgumentNullException("task");
			}
			_tasks.Add(task);

			return this;
		}

		#endregion

		#region TaskBase Members

		public void Execute()
		{
			foreach(var task in _tasks) {
				task.Execute();
			}
		}

		#endregion

		#region IBootTask Members

		public string Name
		{
			get { return GetType().Name; }
		}

		#endregion
}
}
