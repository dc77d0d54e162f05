/*
 * Writes a multipart/form-data body straight onto the request stream. Text parameters come in
 * through the constructor and file streams through AddFile. Initialize sets the method and a
 * content type that names a per-instance boundary. OnStreamReady then writes each parameter part,
 * each file part copied from its stream, and the closing boundary. File streams are only read
 * here; disposing them is left to the caller.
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

namespace Scene.Model.Server.Async {
	public abstract class FormDataRequestHandler : IHttpRequestHandler {
		#region FileEntry
		private class FileEntry {
			public readonly string Name;
			public readonly Stream Data;
			public readonly string FileName;
			public readonly string ContentType;

			public FileEntry(string name, Stream data, string filename, string contentType) {
				Name = name;
				Data = data;
				FileName = filename;
				ContentType = contentType;
			}
		}
		#endregion

		private static readonly string CrLf = "\r\n";
		private static readonly byte[] CrLfBin = RxStringUtil.UTF8NoBOM.GetBytes(CrLf);

		/// <summary>
		/// Text fields to write as parts; when null or empty, only file parts are written.
		/// </summary>
		private ICollection<KeyValuePair<string, string>> _parameters;

		private IList<FileEntry> _files = new List<FileEntry>();

		private string _boundary;

		private static ILogger _log;

		protected abstract string Method { get; }

		public FormDataRequestHandler(ICollection<KeyValuePair<string, string>> parameters) {
			_parameters = parameters;
			// A new GUID in "N" format gives 32 hex digits, so each handler has its own boundary,
			// used in the Content-Type header and between parts.
			_boundary = Guid.NewGuid().ToString("N");
		}
		
		public FormDataRequestHandler AddFile(
				string name, Stream data, string filename, string contentType) {
			if (name == null) {
				throw new ArgumentNullException("name");
			}
			if (data == null) {
				throw new ArgumentNullException("data");
			}
			// A null content type falls back to application/octet-stream. A null filename is kept
			// and later just leaves out the filename attribute.
			if (contentType == null) {
				contentType = "application/octet-stream";
			}
			_files.Add(new FileEntry(name, data, filename, contentType));
			// Returns this so calls can be chained, as the dump upload in ServerInternalApi does.
			return this;
		}

		/// <summary>ファイル・サイズを確認・計測するのに使う(情報はログに出力)。実装のため使用要注意。</summary>
		internal string DebugFileSize { get; set; }

		public void Initialize(HttpWebRequest request) {
			request.Method = Method;
			request.ContentType = "multipart/form-data; boundary=" + _boundary;
		}

		/// <summary>
		/// Always true, so the request stream is opened even with no parameters or files; the body
		/// then holds only the closing boundary.
		/// </summary>
		public bool IsStreamRequired { get { return true; } }

		public void OnStreamReady(HttpWebRequest request, Stream stream) {
			var sb = new StringBuilder(1024);
			var encoding = RxStringUtil.UTF8NoBOM;

			/*
			 * --xxxyyyzzz(CRLF)
			 * Content-Disposition: form-data; name="key"(CRLF)
			 * Content-Type: text/plain; charset=UTF-8(CRLF)
			 * Content-Transfer-Encoding: 8bit(CRLF)
			 * (CRLF)
			 * (value with UTF-8)
			 * (CRLF)
			 */

			if (!RxTypeUtil.IsNullOrEmpty(_parameters)) {
				foreach (var p in _parameters) {
					sb.Length = 0;
					sb.Append("--").Append(_boundary).Append(CrLf);
					sb.Append("Content-Disposition: form-data; name=\"")
							.Append(p.Key).Append("\"").Append(CrLf);
					sb.Append("Content-Type: text/plain; charset=UTF-8").Append(CrLf);
					sb.Append("Content-Transfer-Encoding: 8bit").Append(CrLf);
					sb.Append(CrLf);
					// A null value still produces a part, with an empty body.
					if (p.Value != null) {
						sb.Append(p.Value);
					}
					sb.Append(CrLf);
					writeBytes(stream, sb.ToString(), encoding);
				}
			}

			/*
			--111222333(CRLF)
			Content-Disposition: file; name="content"; filename="thumbnail.txt"(CRLF)
			Content-Type: application/octet-stream(CRLF)
			Content-Transfer-Encoding: binary(CRLF)
			(CRLF)
			(BINARY DATA)
			(CRLF)
			 */

			foreach (var f in _files) {
				sb.Length = 0;
				sb.Append("--").Append(_boundary).Append(CrLf);
				sb.Append("Content-Disposition: form-data; name=\"").Append(f.Name).Append("\"");
				if (f.FileName != null) {
					sb.Append("; filename=\"").Append(f.FileName).Append("\"");
				}
				sb.Append(CrLf);
				sb.Append("Content-Type: ").Append(f.ContentType).Append(CrLf);
				sb.Append("Content-Transfer-Encoding: binary").Append(CrLf);
				sb.Append(CrLf);
				writeBytes(stream, sb.ToString(), encoding);
				// Copies from the stream's current position to its end; the returned byte count is
				// used only for the debug log.
				long fileLen = RxTypeUtil.CopyTo(f.Data, stream);
				// source file may not exists CRLF
				stream.Write(CrLfBin, 0, CrLfBin.Length);
				if (DebugFileSize != null) {
					Log.Info("File transferred {0}:name={1}, size={2}",
							DebugFileSize, f.Name, fileLen);
				}
			}
			/*
			--111222333
			 */
			sb.Length = 0;
			// The closing boundary adds two trailing dashes, which ends the multipart body.
			sb.Append("--").Append(_boundary).Append("--").Append(CrLf);
			writeBytes(stream, sb.ToString(), encoding);
		}

		private void writeBytes(Stream stream, string s, Encoding enc) {
			byte[] value = enc.GetBytes(s);
			stream.Write(value, 0, value.Length);
		}

		internal static ILogger Log {
			get {
				if (_log == null) {
					// Racing threads may each create a logger, but CompareExchange stores only the
					// first.
					Interlocked.CompareExchange(ref _log,
							LoggerFactory.GetLogger(typeof(FormDataRequestHandler)), null);
				}
				return _log;
			}
		}
	}

	public class PostFileRequestHandler : FormDataRequestHandler {
		public PostFileRequestHandler(ICollection<KeyValuePair<string, string>> parameters)
			: base(parameters) { }

		protected override string Method { get { return "POST"; } }
	}
}
