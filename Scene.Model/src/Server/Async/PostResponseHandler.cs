/*
 * Response handlers that read a response body into a result: raw bytes, a JSON-deserialized
 * object, the whole text, or nothing. Text and JSON use the charset the response declares and fall
 * back to UTF-8 without a BOM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

using Scene.Model.Util;

namespace Scene.Model.Server.Async {
	public class BinaryResponseHandler : HttpResponseHandlerBase<byte[]> {
		protected override byte[] GetResult(
				HttpWebResponse response, Stream stream, long contentLengthHint) {
			// The hint sizes the buffer up front: a hint of 5000 gives capacity 5000, while a hint
			// of 0 or less starts at 1024 and lets the buffer grow.
			using (var ms = contentLengthHint > 0
					? new MemoryStream((int)contentLengthHint) : new MemoryStream(1024)) {
				RxTypeUtil.CopyTo(stream, ms);
				return ms.ToArray();
			}
		}
	}

	public class JsonResponseHandler<T> : HttpResponseHandlerBase<T> {
		private static ILogger _log;

		protected override T GetResult(
				HttpWebResponse response, Stream stream, long contentLengthHint) {
			var cs = FrameworkBridge.GetCharacterSet(response);
			// NOTE: Json data must be UTF-8(or UTF-16, UTF-32) based on RFC4627
			var encoding = cs != null
					? Encoding.GetEncoding(cs) : RxStringUtil.UTF8NoBOM;
			// Disposing the reader after parsing also closes the response stream.
			using (var reader = new StreamReader(stream, encoding)) {
				return ModelUtil.ReadJson<T>(reader);
			}
		}

		internal static ILogger Log {
			get {
				if (_log == null) {
					Interlocked.CompareExchange(ref _log,
							LoggerFactory.GetLogger(typeof(JsonResponseHandler<>)), null);
				}
				return _log;
			}
		}
	}

	public class VoidResponseHandler : IHttpResponseHandler {
		public static readonly VoidResponseHandler Default = new VoidResponseHandler();

		/// <summary>
		/// Never reads the body and always yields null, for calls whose reply carries no data that
		/// is used.
		/// </summary>
		public object GetResult(HttpWebResponse response) { return null; }
	}

	public class StringResponseHandler : HttpResponseHandlerBase<string> {
		protected override string GetResult(
				HttpWebResponse response, Stream stream, long contentLengthHint) {
			var cs = FrameworkBridge.GetCharacterSet(response);
			var encoding = cs != null ? Encoding.GetEncoding(cs) : RxStringUtil.UTF8NoBOM;
			using (var reader = new StreamReader(stream, encoding)) {
				return reader.ReadToEnd();
			}
		}
	}
}
