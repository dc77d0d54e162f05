/*
 * Shared model helpers: JSON conversion through one serializer setup, fourteen-digit and
 * eight-digit date strings in local or UTC form, GUID text ids, Java-time conversion, a service
 * lookup along an exception chain, text shortening and a handler for an invalid model version.
 * Every JSON method builds its serializer from createJsonSerializer, so a change there affects all
 * reads and writes. Each date parser tries the exact format first and then again with surrounding
 * whitespace allowed. The nullable Parse helpers turn any failure into null.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core;
using Zalritia.Common.Configuration;

namespace Scene.Model.Util {
	public static class ModelUtil {

		/// <summary>
		/// Both bounds are fourteen digits, the same width as text written with LongDateFormat.
		/// </summary>
		public const string LongDateMax = "99999999999999";
		public const string LongDateMin = "00000000000000";
		public const string LongDateFormat = "yyyyMMddHHmmss";
		public const string ShortDateFormat = "yyyyMMdd";
		private static ILogger _log;
		internal static ILogger Log {
			get {
				if (null == _log) {
					// When threads race, only the first logger stored wins, and every caller then
					// reads that same instance.
					System.Threading.Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(ModelUtil)), null);
				}
				return _log;
			}
		}

		/// <summary>
		/// A fresh serializer per call ignores unknown JSON members, throws on reference loops,
		/// leaves out null properties, keeps default values and writes no type names.
		/// </summary>
		private static JsonSerializer createJsonSerializer() {
			JsonSerializer serializer = JsonSerializer.Create();
			serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
			serializer.ReferenceLoopHandling = ReferenceLoopHandling.Error;
			serializer.NullValueHandling = NullValueHandling.Ignore;
			serializer.DefaultValueHandling = DefaultValueHandling.Include;
			serializer.TypeNameHandling = TypeNameHandling.None;
			serializer.StringEscapeHandling = StringEscapeHandling.Default;
			return serializer;
		}

		public static string ToJson(object o) {
			if (null == o) {
				// A null object gives a null string, not the JSON text null.
				return null;
			}

			JsonSerializer serializer = createJsonSerializer();

			using (StringWriter sw = new StringWriter()) {
				serializer.Serialize(sw, o);
				return sw.ToString();
			}
		}

		/// <summary>
		/// Unlike ToJson, null is handed to the serializer, and the writer stays open for the
		/// caller.
		/// </summary>
		public static void WriteJson(TextWriter w, object o) {
			JsonSerializer serializer = createJsonSerializer();
			serializer.Serialize(w, o);
		}


		public static T FromJson<T>(this string json) {
			if (null == json) {
				// A null string gives default(T), so null for reference types and zero or false
				// for value types.
				return default(T);
			}
			JsonSerializer serializer = createJsonSerializer();
			using (JsonTextReader r = new JsonTextReader(new StringReader(json))) {
				return serializer.Deserialize<T>(r);
			}
		}

		public static T ReadJson<T>(TextReader r) {
			JsonSerializer serializer = createJsonSerializer();
			// The caller keeps ownership of r, because the JsonTextReader wrapping it is not
			// disposed here.
			return serializer.Deserialize<T>(new JsonTextReader(r));
		}

		/// <summary>
		/// Returns whichever is lower of defaultPriority and the provider's
		/// ISupportChangePriority.Priority, or the default when there is no such service, so a
		/// provider can only lower the priority, never raise it.
		/// </summary>
		public static TaskPriority GetMinPriority(IServiceProvider provider, TaskPriority defaultPriority) {
			ISupportChangePriority o = provider.GetService<ISupportChangePriority>();
			if (null == o) {
				return defaultPriority;
			}
			TaskPriority pri = o.Priority;
			if (pri >= defaultPriority) {
				return defaultPriority;
			}
			return pri;
		}

		// Long date functions


		public static string FormatLongDateLocal(DateTime? d) {
			if (!d.HasValue) {
				return null;
			}
			return FormatLongDateLocal(d.Value);
		}

		public static string FormatLongDateLocal(DateTime d) {
			// Only Utc values are converted; Local and Unspecified values are formatted as they
			// stand.
			if (d.Kind == DateTimeKind.Utc) {
				d = d.ToLocalTime();
			}
			return d.ToString(LongDateFormat, CultureInfo.InvariantCulture);
		}

		public static string FormatLongDateUtc(DateTime d) {
			// ToUniversalTime treats an Unspecified value as local time before converting.
			return d.ToUniversalTime().ToString(LongDateFormat, CultureInfo.InvariantCulture);
		}

		public static bool TryParseLongDateLocal(string s, out DateTime d) {
			if (String.IsNullOrEmpty(s)) {
				d = DateTime.MinValue;
				return false;
			}
			// On failure TryParseExact leaves d as DateTime.MinValue, so text padded with spaces
			// succeeds only on the second attempt.
			if (DateTime.TryParseExact(s, LongDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)) {
				return true;
			}
			return DateTime.TryParseExact(s, LongDateFormat, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeLocal | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite,
				out d);
		}


		public static bool TryParseLongDateUtc(string s, out DateTime d) {
			if (String.IsNullOrEmpty(s)) {
				d = DateTime.MinValue;
				return false;
			}
			// AssumeUniversal with AdjustToUniversal reads the digits as UTC and returns a
			// Utc-kind value without shifting them.
			if (DateTime.TryParseExact(s, LongDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) {
				return true;
			}
			return DateTime.TryParseExact(s, LongDateFormat, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite,
				out d);
		}

		public static DateTime? ParseLongDateUtcOrNull(this string s) {
			DateTime d;
			if (TryParseLongDateUtc(s, out d)) {
				return d;
			}
			return null;
		}

		public static DateTime? ParseLongDateLocalOrNull(string s) {
			DateTime d;
			if (TryParseLongDateLocal(s, out d)) {
				return d;
			}
			return null;
		}

		// Short date functions

		public static string FormatShortDateLocal(DateTime d) {
			if (d.Kind == DateTimeKind.Utc) {
				d = d.ToLocalTime();
			}
			return d.ToString(ShortDateFormat, CultureInfo.InvariantCulture);
		}

		public static string FormatShortDateUtc(DateTime d) {
			return d.ToUniversalTime().ToString(ShortDateFormat, CultureInfo.InvariantCulture);
		}

		public static DateTime? ParseShortDateLocalOrNull(this string s) {
			DateTime d;
			if (TryParseShortDateLocal(s, out d)) {
				return d;
			}
			return null;
		}

		public static bool TryParseShortDateLocal(string s, out DateTime d) {
			if (String.IsNullOrEmpty(s)) {
				d = DateTime.MinValue;
				return false;
			}
			if (DateTime.TryParseExact(s, ShortDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)) {
				return true;
			}
			return DateTime.TryParseExact(s, ShortDateFormat, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeLocal | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite,
				out d);
		}

		public static bool TryParseShortDateUtc(string s, out DateTime d) {
			if (String.IsNullOrEmpty(s)) {
				d = DateTime.MinValue;
				return false;
			}
			if (DateTime.TryParseExact(s, ShortDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) {
				return true;
			}
			return DateTime.TryParseExact(s, ShortDateFormat, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite,
				out d);
		}

		// IDs

		public static string NewId() {
			// The D format gives 36 characters: lowercase hex in five hyphenated groups.
			return Guid.NewGuid().ToString("D");
		}

		public static bool IsValidId(string id) {
			if (String.IsNullOrEmpty(id)) {
				return false;
			}

			Guid g;
			// Only the D layout passes, so ids with braces or without hyphens are rejected.
			return Guid.TryParseExact(id, "D", out g);
		}

		public static long ToJavaTime(DateTime? date) {
			if (date.HasValue) {
				return RxTypeUtil.ToJavaTime(date.Value);
			} else {
				// A missing date becomes NullDateJava, the -1 that ModelConstants.IsValidDateTime
				// rejects.
				return ModelConstants.NullDateJava;
			}
		}

		// Common code to travel through error-chain to find one service with type T.
		// To handle re-wrapping of original error the infinite loop is avoided by limiting to 100 levels
		public static T GetService<T>(Exception error) where T: class {
			// At each level the error itself is returned if it is a T; otherwise an
			// IServiceProvider error is asked for T, and then the inner exception is tried. A
			// chain deeper than 100 levels yields null.
			for (int depth = 0; depth < 100; depth++) {
				if (null == error) {
					return null;
				}
				if (error is T) {
					return error as T;
				} else {
					IServiceProvider sp = error as IServiceProvider;
					if (null != sp) {
						T res = sp.GetService<T>();
						if (null != res) {
							return res;
						}
					}
				}
				error = error.InnerException;
			}
			return null;
		}

		/// <summary>
		/// Text longer than max is cut to max - 1 characters plus an ellipsis, so the result is
		/// exactly max long; for example "abcdef" with max 4 gives "abc…".
		/// </summary>
		public static string Shorten(string text, int max) {
			if (max <= 0) {
				throw new ArgumentException("max <= 0");
			}
			if (String.IsNullOrEmpty(text)) {
				return text;
			}
			if (text.Length <= max) {
				return text;
			}
			return text.Substring(0, max - 1) + "…";
		}

		public static void OnModelVersionInvalid(string data) {
			Log.Warn("OnModelVersionInvalid:{0}", data);
			// quietly ignore this error and set this client obsolete
			try {
				// Marks the current client obsolete if a CoreService is registered, and swallows
				// any exception so that the caller carries on.
				CoreService core = Containers.Current.ResolveOrDefault<CoreService>();
				if (null != core) {
					core.ThisClient.SetClientObsolete(true, false);
				}
			} catch {

			}
		}
	}
}
