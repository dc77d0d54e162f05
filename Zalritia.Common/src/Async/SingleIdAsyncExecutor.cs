/*
 * Starts at most one operation per id: Begin derives an id with GetId and, while that id's earlier
 * Result has not completed, hands back the same Result instead of starting again. A new request
 * gets an Entry whose Result is attached to the operation that BeginCore gets from DoBegin; on
 * completion the entry leaves _entries and OnCompleted runs. lock(this) guards _entries, and
 * Cancel empties the map before aborting each result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalritia.Common;

namespace Zalritia.Common.Async {
	public abstract class SingleIdAsyncExecutor<TRet, TId, TArg> : ICancelable {
		private readonly IDictionary<TId, Entry> _entries = new Dictionary<TId, Entry>();
		private readonly bool _allowLowerPriority;

		public SingleIdAsyncExecutor(bool allowLowerPriority) {
			_allowLowerPriority = allowLowerPriority;
		}

		public IRxAsyncOperation<TRet> Begin(TArg arg, TaskPriority priority) {
			Entry entry;
			TId id = GetId(arg);
			bool isNew = true;

			lock (this) {
				if (_entries.TryGetValue(id, out entry) && !entry.Result.Status.IsCompleted()) {
					isNew = false;
				} else {
					// A missing or completed entry is replaced here, so a later request for the
					// same id starts a fresh operation.
					_entries[id] = entry = new Entry(id, _allowLowerPriority);
				}
			}

			if (!isNew) {
				// A joining caller's priority reaches the shared Result only when that Result
				// offers ISupportChangePriority; otherwise the priority is ignored.
				ISupportChangePriority csp = entry.Result.GetService<ISupportChangePriority>();
				if (csp != null) {
					csp.ChangePriority(priority, false);
				}

				return entry.Result;
			}

			try {
				IRxAsyncOperation<TRet> operation = BeginCore(entry, arg, priority);
				entry.Executing = operation;
				entry.Result.Attach(entry.Executing);
				entry.Result.Completed += () => {
					lock (this) {
						Entry current;
						// The reference comparison keeps this handler from removing a newer Entry
						// that a later Begin stored under the same id.
						if (_entries.TryGetValue(entry.Id, out current) && entry == current) {
							_entries.Remove(entry.Id);
						}
					}

					OnCompleted(entry);
				};
			} catch (Exception e) {
				lock (this) {
					Entry current;
					if (_entries.TryGetValue(entry.Id, out current) && entry == current) {
						_entries.Remove(entry.Id);
					}
				}

				entry.Result.Failed(e);
			}

			return entry.Result;
		}

		protected virtual IRxAsyncOperation<TRet> BeginCore(Entry entry, TArg arg, TaskPriority priority) {
			object state;
			IRxAsyncOperation<TRet> operation = DoBegin(arg, priority, out state);
			Interlocked.Exchange(ref entry.State, state);

			return operation;
		}

		protected virtual void OnCompleted(Entry entry) {
		}

		public virtual bool Cancel() {
			Entry[] entries;
			lock (this) {
				entries = _entries.Values.ToArray();
				_entries.Clear();
			}

			bool ret = true;
			foreach (Entry entry in entries) {
				// When Abort returns false, Canceled is called on that result and Cancel as a
				// whole returns false; an empty map gives true.
				if (!entry.Result.Abort()) {
					ret = false;
					entry.Result.Canceled();
				}
			}

			return ret;
		}

		protected abstract IRxAsyncOperation<TRet> DoBegin(TArg arg, TaskPriority priority, out object state);

		protected abstract TId GetId(TArg arg);

		protected class Entry {
			public readonly TId Id;
			public readonly UncancelableDelegatingAsyncOperation<TRet> Result;
			public IRxAsyncOperation<TRet> Executing;
			public object State;
			private int _requestSkipped;

			public Entry(TId id, bool allowLowerPriority) {
				Id = id;
				Result = new UncancelableDelegatingAsyncOperation<TRet>(allowLowerPriority);
			}

			public bool IsRequestSkipped {
				get { return _requestSkipped > 0; }
				set { Interlocked.Exchange(ref _requestSkipped, value ? 1 : 0); }
			}
		}
	}
}
