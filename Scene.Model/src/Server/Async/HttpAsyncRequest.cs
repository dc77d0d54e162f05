/*
 * Specializes the generic web request for HTTP through pluggable handlers. The request handler
 * configures the HttpWebRequest and may write a body, and the response handler turns a 2xx
 * response into the result.
 */
using System;
using System.Net;
using System.IO;

using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Scene.Resources;

namespace Scene.Model.Server.Async {
	public class HttpAsyncRequest<TResult>
			: WebAsyncRequest<TResult, HttpWebRequest, HttpWebResponse> {
		public HttpAsyncRequest(Uri url) : base(url) { }

		/// <summary>application provided request handler</summary>
		protected IHttpRequestHandler HttpRequestHandler { get; private set; }
		/// <summary>application provided response handler</summary>
		protected IHttpResponseHandler HttpResponseHandler { get; private set; }

		/// <summary>create one and execute asynchronous request</summary>
		public IRxAsyncOperation<TResult> Begin(
				IHttpRequestHandler request, IHttpResponseHandler response) {
			if (request == null) {
				throw new ArgumentNullException("request");
			}
			if (response == null) {
				throw new ArgumentNullException("response");
			}
			// The handlers must be stored before Begin() runs, because the base Begin calls
			// CreateRequest, which calls HttpRequestHandler.Initialize. RequestHandler is set only
			// when a body is needed, and that decides whether the base opens a request stream.
			HttpRequestHandler = request;
			HttpResponseHandler = response;
			if (request.IsStreamRequired) {
				RequestHandler = HttpRequestHandler.OnStreamReady;
			}
			return Begin();
		}

		protected virtual string UserAgent { get { return ServerUtil.DefaultUserAgent; } }

		protected override HttpWebRequest CreateRequest(Uri url) {
			var request = (HttpWebRequest)WebRequest.Create(url);
			// NOTE: Client needs a little time to get response after server sent all response data.
			if (Timeout > 0) {
				FrameworkBridge.SetTimeout(request, Timeout);
			}
			string ua = UserAgent;
			if (ua != null) {
				request.UserAgent = ua;
			}
			HttpRequestHandler.Initialize(request);
			return request;
		}

		protected override TResult ProcessResponse(WebResponse response) {
			var res = (HttpWebResponse)response;
			// Dividing the status by 100 gives its class: 204 gives 2 and passes, while 404 gives
			// 4 and throws. The base then reports the exception through its error handling.
			if (((int)res.StatusCode) / 100 != 2) {
				throw new WebException(ModelTexts.Server, null,
						FrameworkBridge.WebErrorTimeout, response);
			}
			return (TResult)HttpResponseHandler.GetResult(res);
		}
	}
}
