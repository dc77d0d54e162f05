/*
 * Encodes the parameters as an application/x-www-form-urlencoded body once, in the constructor, so
 * Initialize can set an exact Content-Length before the body is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;

using Zalritia.Common.Util;

namespace Scene.Model.Server.Async {
	/// <summary>Base abstract RequestHandler</summary>
	public abstract class FormUrlencodedRequestHandler : IHttpRequestHandler {
		private byte[] _data;

		public FormUrlencodedRequestHandler(ICollection<KeyValuePair<string, string>> parameters) {
			var encoding = RxStringUtil.UTF8NoBOM;
			string s = RxStringUtil.ToQueryString(parameters, encoding);
			if (s.Length > 0) {
				_data = encoding.GetBytes(s);
			} else {
				_data = new byte[0];
			}
		}

		protected abstract string Method { get; }

		public void Initialize(HttpWebRequest request) {
			request.Method = Method;
			request.ContentType = "application/x-www-form-urlencoded";
			FrameworkBridge.SetContentLength(request, _data.Length);
		}

		/// <summary>
		/// An empty query string gives zero bytes. No request stream is then opened, and the
		/// request goes straight to waiting for the response with Content-Length 0.
		/// </summary>
		public bool IsStreamRequired { get { return _data.Length > 0; } }

		public void OnStreamReady(HttpWebRequest request, Stream stream) {
			stream.Write(_data, 0, _data.Length);
		}
	}
}
