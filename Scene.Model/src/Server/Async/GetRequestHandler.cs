/*
 * Configures a GET with no body. The shared Default instance holds no state, and IsStreamRequired
 * being false makes the request skip the request stream.
 */
using System.IO;
using System.Net;

using Zalritia.Common.Util;

namespace Scene.Model.Server.Async {
	public class GetRequestHandler : IHttpRequestHandler {
		public static readonly GetRequestHandler Default = new GetRequestHandler();

		public void Initialize(HttpWebRequest request) {
			request.Method = "GET";
		}

		public bool IsStreamRequired { get { return false; } }

		public void OnStreamReady(HttpWebRequest request, Stream stream) { }
	}
}
