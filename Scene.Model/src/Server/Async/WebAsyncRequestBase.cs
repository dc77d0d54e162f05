/*
 * Gives every web request its URL, timeout and state, plus one process-wide timeout watcher. The
 * watcher maps each started request to a deadline and, on a timer, calls OnTimeout for those past
 * it. Requests register on start and unregister on completion. The static Shutdown and AbortAll
 * call OnTimeout on every registered request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

using Threading = System.Threading;

namespace Scene.Model.Server.Async {
	public abstract class WebAsyncRequestBase : ICancelable {
		private class TimeoutWatcher {
			/// <summary>
			/// Milliseconds between deadline checks, so a request is aborted at the first check
			/// after its deadline, up to about 10 seconds past its Timeout.
			/// </summary>
			private const int WatchInterval = 10000;

			private Threading.Timer _timer;
			private readonly IDictionary<WebAsyncRequestBase, long> _requests =
					new Dictionary<WebAsyncRequestBase, long>();

			public void StartWatch(WebAsyncRequestBase request) {
				long timeout = request.Timeout;
				// A Timeout of zero or less means the request is not watched. The timer starts
				// with the first watched request and is disposed when the last one is removed.
				if (timeout <= 0) {
					return;
				}
				timeout += RxTypeUtil.JavaTimeNow;
				lock(this) {
					_requests[request] = timeout;
					if (_timer == null) {
						_timer = new Threading.Timer(OnElapsed, null,
								WatchInterval, WatchInterval);
					}
				}
			}

			public void EndWatch(WebAsyncRequestBase request) {
				lock (this) {
					_requests.Remove(request);
					if (_requests.Count == 0) {
						_timer = _timer.SafeDispose();
					}
				}
			}

			protected virtual void OnElapsed(object state) {
				// Due requests are collected under the lock but timed out after it is released, so
				// OnTimeout never runs while the watcher is locked.
				var canceled = new List<WebAsyncRequestBase>();
				lock (this) {
					if (_timer == null) return;
					long now = RxTypeUtil.JavaTimeNow;
					foreach (var p in _requests) {
						if (p.Value < now) {
							canceled.Add(p.Key);
						}
					}
				}
				// They stay registered, so later ticks call OnTimeout again until the request
				// completes and EndWatch removes it.
				foreach (var req in canceled) {
					Log.Info("WebAsyncRequest request timeout and cancel. url={0} requests", req.Url);
					safeOnTimeout(req);
				}
			}

			public void Shutdown() {
				WebAsyncRequestBase[] requests;
				lock(this) {
					// Unlike CancelAll, this also stops the timer and forgets every request before
					// timing them out; CancelAll leaves the registrations in place.
					_timer = _timer.SafeDispose();
					requests = _requests.Keys.ToArray();
					_requests.Clear();
				}
				foreach (var req in requests) {
					safeOnTimeout(req);
				}
				Log.Info("WebAsyncRequest Shutdown. cancel {0} requests", requests.Length);
			}

			public void CancelAll() {
				IEnumerable<WebAsyncRequestBase> requests;
				lock (this) {
					requests = _requests.Keys.ToArray();
				}
				foreach (var req in requests) {
					safeOnTimeout(req);
				}
				Log.Info("WebAsyncRequest AbortAll. cancel {0} requests", requests.Count());
			}

			private static void safeOnTimeout(WebAsyncRequestBase req) {
				try {
					req.OnTimeout();
				} catch (Exception e) {
					Log.Info(e, "WebAsyncRequest Abort failed. url={0}", req.Url);
				}
			}
		}

		private static readonly TimeoutWatcher _timeoutWatcher = new TimeoutWatcher();
		// Not really thread safe, but safe enough for ordering, state check.
		private int _state;
		private readonly Uri _url;

		private static ILogger _log;

		public abstract bool Cancel();
		protected abstract void OnTimeout();

		public WebAsyncRequestBase(Uri url) {
			_url = url;
		}

		public Uri Url { get { return _url; } }

		public int Timeout { get; set; }

		public RequestState State {
			get { return (RequestState)_state; }
			protected set { Threading.Interlocked.Exchange(ref _state, (int)value); }
		}

		protected virtual void OnRequestStarted() {
			_timeoutWatcher.StartWatch(this);
		}

		protected virtual void OnRequestCompleted() {
			_timeoutWatcher.EndWatch(this);
		}

		public static void Shutdown() {
			_timeoutWatcher.Shutdown();
		}

		public static void AbortAll() {
			_timeoutWatcher.CancelAll();
		}

		private static ILogger Log {
			get {
				if (_log == null) {
					Threading.Interlocked.CompareExchange(ref _log,
							LoggerFactory.GetLogger(typeof(WebAsyncRequestBase)), null);
				}
				return _log;
			}
		}
	}
}
