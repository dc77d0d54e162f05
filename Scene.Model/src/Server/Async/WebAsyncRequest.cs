/*
 * Drives one web request through the Begin/End asynchronous pattern and exposes it as a single
 * async operation. Begin creates the operation and the request. It then either opens the request
 * stream so RequestHandler can write the body (OnRequestReady), or goes straight to the response
 * (OnResponseReady), which passes it to the subclass's ProcessResponse. Every failure path ends in
 * HandleError, which turns the exception into a failed or canceled operation.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

using Scene.Resources;

namespace Scene.Model.Server.Async {
	public abstract class WebAsyncRequest<TResult, TWebRequest, TWebResponse>
			: WebAsyncRequestBase
			where TWebRequest : WebRequest
			where TWebResponse : WebResponse {
		private DelegatingAsyncOperation<TResult> _operation;
		private TWebRequest _request;
		// NOTE: Updated via Timer thread
		private int _aborting;

		private ILogger _log;

		protected abstract TResult ProcessResponse(WebResponse response);

		public WebAsyncRequest(Uri url) : base(url) { }

		/// <summary>Subtypes may override this method for cleanup</summary>
		protected virtual void Cleanup() { }

		public Action<TWebRequest, Stream> RequestHandler { get; set; }

		public virtual IRxAsyncOperation<TResult> Begin() {
			if (State != RequestState.Ready) {
				throw new InvalidOperationException("Begun");
			}

			_operation = new DelegatingAsyncOperation<TResult>();
			_operation.SetCancelOp(RxTypeUtil.AsCancelable(Cancel));
			// Runs for any outcome. Only success sets State to Completed, so a failed or canceled
			// request keeps its last phase, and the timeout watch always ends.
			_operation.Completed += () => {
				// NOTE only if TimeoutWatcher haven't changed state.
				if (_operation.Status == AsyncOperationStatus.Completed) {
					State = RequestState.Completed;
				}
				OnRequestCompleted();
			};

			try {
				OnRequestStarted();

				_request = CreateRequest(Url);
				// With a body handler the state moves through WaitRequest, ProcessRequest,
				// WaitResponse and ProcessResponse; without one it skips the two request phases.
				if (RequestHandler != null) {
					State = RequestState.WaitRequest;
					_request.BeginGetRequestStream(OnRequestReady, null);
				} else {
					State = RequestState.WaitResponse;
					_request.BeginGetResponse(OnResponseReady, null);
				}
			} catch (Exception ex) {
				// Synchronous failures while creating or starting the request reach the caller
				// through the returned operation, not as a thrown exception.
				HandleError(ex, "Connect");
			}
			return _operation;
		}

		protected virtual TWebRequest CreateRequest(Uri url) {
			return (TWebRequest)WebRequest.Create(url);
		}

		public override bool Cancel() {
			if (State == RequestState.Completed) {
				// NOTE: completed but asynchronous operation may not ready.
				return _operation.Status == AsyncOperationStatus.Canceled;
			}

			// Abort makes the pending End call throw a RequestCanceled WebException, which
			// HandleError turns into Canceled because IsTimeout is false. The return value shows
			// the status right now, so it can still be false while that callback is pending.
			try {
				_request.Abort();
			} catch (Exception e) {
				Log.Info("Cancel failed. url={0}, cause={1}", Url, e.Message);
			}
			return _operation.Status == AsyncOperationStatus.Canceled;
		}

		protected override void OnTimeout() {
			if (State == RequestState.Completed) {
				return;
			}
			try {
				// The flag is set before Abort so that HandleError, run by the resulting callback,
				// reports a failure rather than a cancellation.
				IsTimeout = true;
				_request.Abort();
			} catch (Exception e) {
				Log.Info("Cancel failed. url={0}, cause={1}", Url, e.Message);
			}
		}

		protected bool IsTimeout {
			get { return _aborting > 0; }
			private set { Interlocked.Exchange(ref _aborting, (value ? 1 : 0)); }
		}

		protected virtual void OnRequestReady(IAsyncResult result) {
			Stream stream;
			try {
				stream = _request.EndGetRequestStream(result);
			} catch(Exception e) {
				HandleError(e, "GetRequestStream");
				return;
			}
			State = RequestState.ProcessRequest;
			try {
				// A throwing body handler skips the response phase, while the finally closes the
				// request stream in every case.
				var handler = RequestHandler;
				if (handler != null) {
					handler(_request, stream);
				}
			} catch (Exception e) {
				HandleError(e, "HandleRequestStream");
				return;
			} finally {
				stream.SafeDispose();
			}
			try {
				State = RequestState.WaitResponse;
				_request.BeginGetResponse(OnResponseReady, null);
			} catch (Exception e) {
				HandleError(e, "HandleRequestStream");
			}
		}

		// NOTE: Execute only once per request.
		// thread safety: synchronized by Timer thread
		protected virtual void OnResponseReady(IAsyncResult result) {
			WebResponse response = null;
			try {
				response = _request.EndGetResponse(result);
			} catch (Exception e) {
				// Taking the response off the exception lets ProcessResponse handle error replies
				// as well. Only exceptions that carry no response, such as connection or abort
				// failures, go to HandleError.
				try {
					// Receive 4xx/5xx as WebException.
					// When it occurs EndGetResponse does not return proper Response object.
					var webException = e as WebException;
					if (webException != null) {
						response = webException.Response;
					}
				} catch {
				}
				if (response == null) {
					HandleError(e, "GetResponse");
					return;
				}
			}
			State = RequestState.ProcessResponse;
			try {
				_operation.Succeeded(ProcessResponse(response));
			} catch (Exception e) {
				HandleError(e, "ProcessResponse");
				return;
			} finally {
				// The response is disposed after ProcessResponse whether it returned or threw, so
				// response handlers must finish reading inside GetResult.
				response.SafeDispose();
			}
		}

		protected virtual void HandleError(Exception error, string pos) {
			// Cleanup runs first for every error. Connect failures and cancels skip the general
			// logging below, and user exceptions are failed with no logging at all. Other errors
			// are logged at a level chosen by their type and then failed.
			Cleanup();
			var webException = error as WebException;
			if (webException != null) {
				switch (webException.Status) {
					case WebExceptionStatus.ConnectFailure:
						Log.Debug("Connect failed at {0}. url={1}, detail={2}",
								pos, Url, error.Message);
						_operation.Failed(WrapException(error));
						return;
					// There's no way to abort with ConnectFailure, Timeout...
					case WebExceptionStatus.RequestCanceled:
						// Client cancel?
						Log.Debug("Operation canceled at {0}. aborting={1}, url={2}, detail={3}",
								pos, IsTimeout, Url, error.Message);
						if (!IsTimeout) {  // False: Client cancel
							_operation.Canceled();
						} else {
							_operation.Failed(WrapException(error));
						}
						return;
				}
			}
			// Never log user error.
			if (error is UserException) {
				_operation.Failed(WrapException(error));
				return;
			}
			// WebException 99% response from server
			if (webException != null) {
				// Known error
				if (Log.IsDebugEnabled) {
					Log.Debug(error, "Operation failed at {0}. url={1}", pos, Url);
				} else {
					Log.Info("Operation failed at {0}. url={1}. message={2}",
							pos, Url, webException.Message);
				}
			} else if (error.GetError<System.Net.Sockets.SocketException>() != null) {
				// SocketException 99% no internet connection
				Log.Debug("Network error(SocketException) at {0}. url={1}, detail={2}",
						pos, Url, error.Message);
			} else {
				Log.Info(error, "Operation failed at {0}. url={1}", pos, Url);
			}
			_operation.Failed(WrapException(error));
		}

		protected void Failed(Exception error) {
			_operation.Failed(error);
		}

		protected virtual Exception WrapException(Exception error) { return error; }

		protected ILogger Log {
			get {
				if (_log == null) {
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(GetType()), null);
				}
				return _log;
			}
		}
	}
}
