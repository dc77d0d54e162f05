/*
 * Adapts the FrameworkBridge.IBridge calls to the standard .NET APIs: DBNull checks, UTC XML date
 * text, property accessors, compiled regexes, web request settings and response headers, gzip
 * decoding, web error statuses and a Stopwatch-based PerfLog timer. Each member forwards to one
 * framework call, so callers can reach these features through the interface alone.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Xml;

namespace Zalritia.Common.Util
{
	public class Net40Bridge : FrameworkBridge.IBridge
	{
		public bool IsDBNull(object o)
		{
			return Convert.IsDBNull(o);
		}

		public string ToXmlUtcString(System.DateTime d)
		{
			// XmlDateTimeSerializationMode.Utc converts a local DateTime to UTC before formatting,
			// so the text always carries UTC time.
			return XmlConvert.ToString(d, XmlDateTimeSerializationMode.Utc);
		}

		public System.DateTime ParseXmlUtcString(string s)
		{
			return XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.Utc);
		}

		public Data.IPropertyAccessor GetPropertyAccessor(object obj)
		{
			return new Data.TypePropertyAccessor(obj);
		}

		public System.Text.RegularExpressions.Regex CreateCompiledRegex(string pattern, System.Text.RegularExpressions.RegexOptions options)
		{
			// Compiled is ORed into whatever options the caller passes, so it is set even when the
			// caller leaves it out.
			return new System.Text.RegularExpressions.Regex(pattern, options | System.Text.RegularExpressions.RegexOptions.Compiled);
		}

		public void SetTimeout(WebRequest request, int timeout)
		{
			// Only HttpWebRequest has ReadWriteTimeout, so other request types get just the
			// overall Timeout.
			request.Timeout = timeout;
			var httpReq = request as HttpWebRequest;
			if (httpReq != null)
				httpReq.ReadWriteTimeout = timeout;
		}

		public void SetContentLength(WebRequest request, int length)
		{
			request.ContentLength = length;
		}

		public string GetContentEncoding(HttpWebResponse response)
		{
			return response.ContentEncoding;
		}

		public String GetCharacterSet(HttpWebResponse response)
		{
			return response.CharacterSet;
		}

		public Stream GetGZipInputStream(Stream stream, bool leaveOpen)
		{
			// With leaveOpen true, disposing the GZipStream leaves the wrapped stream open for the
			// caller to dispose.
			return new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen);
		}

		public WebExceptionStatus WebErrorProtocol
		{
			get { return WebExceptionStatus.ProtocolError; }
		}

		public WebExceptionStatus WebErrorNameResolution
		{
			get { return WebExceptionStatus.NameResolutionFailure; }
		}

		public WebExceptionStatus WebErrorTimeout
		{
			get { return WebExceptionStatus.Timeout; }
		}

		class PerfTimer : PerfLog.ITimer
		{
			/// <summary>
			/// Stopwatch ticks per millisecond, found by integer division; for example a frequency
			/// of 10,000,000 gives 10,000.
			/// </summary>
			static readonly long Frequency;

			static PerfTimer()
			{
				Frequency = Stopwatch.Frequency / 1000L;
			}

			public long GetTicks()
			{
				// Raw Stopwatch timestamp in Stopwatch.Frequency units, not milliseconds.
				return Stopwatch.GetTimestamp();
			}
		}

		public PerfLog.ITimer CreatePerfLogTimer()
		{
			return new PerfTimer();
		}
	}
}
