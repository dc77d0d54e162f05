/*
 * Idle-time logic base that subclasses poll with CanContinue between steps, ending the run as
 * canceled when a cancel is pending, or as failed with CanceledByBusyException when AbortIfBusy is
 * set and SetBusy(true) was called.
 */
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;

namespace Scene.Model.Core.Logic
{
	public abstract class ModelIdleLogicBase<TResult, THost> :
		ModelLogicBase<TResult, THost>, ISupportBusy where THost : IBasicLogicHost
	{
		protected readonly bool AbortIfBusy;
		private int _busy;

		public ModelIdleLogicBase(THost host, bool abortIfBusy, TaskPriority priority) : base(host, priority)
		{
			AbortIfBusy = abortIfBusy;
		}

		public bool IsBusy
		{
			get { return _busy > 0; }
		}

		public void SetBusy(bool busy)
		{
			int b = busy ? 1 : 0;
			// Exchange returns the old value, so OnBusyChanged runs only on a real change.
			if (Interlocked.Exchange(ref _busy, b) == b) return;
			OnBusyChanged();
		}

		protected virtual void OnBusyChanged() {}

		protected virtual bool CanContinue()
		{
			// Canceling finish idle logic.
			if (IsCanceling) {
				Canceled();
				return false;
			}

			// When busy, finish logic as 'failed' so that user-initiated actions
			// take precedence over idle task.
			if (AbortIfBusy && IsBusy) {
				Failed(new CanceledByBusyException());
				return false;
			}

			return true;
		}
	}
}
