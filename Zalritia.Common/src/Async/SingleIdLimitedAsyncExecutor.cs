/*
 * Adds a concurrency limit to the single-id executor: each new operation's DoBegin call is queued
 * on an AsyncOperationQueue sized by maxExecutions, whose limit MaxExecutions reads and writes.
 */
using System;

namespace Zalritia.Common.Async {
	public abstract class SingleIdLimitedAsyncExecutor<TRet, TId, TArg> : SingleIdAsyncExecutor<TRet, TId, TArg> {
		private readonly AsyncOperationQueue _queue;

		public SingleIdLimitedAsyncExecutor(bool allowLowerPriority, int maxExecutions) : base(allowLowerPriority) {
			_queue = new AsyncOperationQueue(maxExecutions);
		}

		public int MaxExecutions {
			get { return _queue.MaxExecutions; }
			set { _queue.MaxExecutions = value; }
		}

		protected override IRxAsyncOperation<TRet> BeginCore(Entry entry, TArg arg, TaskPriority priority) {
			// An exception from DoBegin becomes a failed completed operation inside the queued
			// task, so the queue still receives an operation.
			return _queue.Queue<TRet>(() => {
				try {
					object state;
					IRxAsyncOperation<TRet> operation = DoBegin(arg, priority, out state);
					System.Threading.Interlocked.Exchange(ref entry.State, state);
					return operation;
				} catch (Exception e) {
					return CompletedOperation<TRet>.Failed(e);
				}
			}, priority);
		}

		public override bool Cancel() {
			// Queued tasks are cancelled first, then the base class aborts the tracked entries.
			_queue.CancelAll(true);
			return base.Cancel();
		}
	}
}
