using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Util {
	/// <summary>
	/// Utilities for strings.
	/// </summary>
	public static class RxStringUtil {

		/// <summary>
		/// UTF-8 that writes no byte order mark.
		/// </summary>
		public static readonly Encoding UTF8NoBOM = new UTF8Encoding(false);

		/// <summary>
		/// Formats like string.Format but never throws: on a bad format or bad arguments the
		/// format text is returned with the arguments appended.
		/// </summary>
		public static string SafeFormat(this string format, params object[] args) {
			return SafeFormat(null, format, args);
		}

		/// <summary>
		/// As SafeFormat; a failure is logged against the owner type when one is given.
		/// </summary>
		public static string SafeFormat(Type owner, string format, object[] args) {
			if (format == null) {
				return null;
			}
			if (args == null || args.Length == 0) {
				return format;
			}
			try {
				return string.Format(CultureInfo.CurrentCulture, format, args);
			} catch (FormatException ex) {
				if (owner != null) {
					LoggerFactory.GetLogger(owner).Warn(ex, "Bad format. format={0}", format);
				}
				return format + " [" + Join(args, ", ") + "]";
			}
		}

		/// <summary>
		/// Trims the string; an empty result becomes null.
		/// </summary>
		public static string TrimToNull(this string s) {
			if (s == null) {
				return null;
			}
			s = s.Trim();
			return s.Length == 0 ? null : s;
		}

		/// <summary>
		/// Cuts the string to at most maxLength characters.
		/// </summary>
		public static string Truncate(string s, int maxLength) {
			if (s == null || s.Length <= maxLength) {
				return s;
			}
			return s.Substring(0, maxLength);
		}

		/// <summary>
		/// Cuts the string so that its encoded form takes at most maxBytes bytes, never splitting
		/// a character.
		/// </summary>
		public static string Truncate(string s, int maxBytes, Encoding encoding) {
			if (s == null || encoding.GetByteCount(s) <= maxBytes) {
				return s;
			}
			int len = s.Length;
			while (len > 0 && encoding.GetByteCount(s.Substring(0, len)) > maxBytes) {
				len--;
				if (len > 0 && char.IsLowSurrogate(s[len])) {
					len--;
				}
			}
			return s.Substring(0, len);
		}

		/// <summary>
		/// Joins the items' string forms with the separator; a null item is written as "null".
		/// </summary>
		public static string Join<T>(this IEnumerable<T> items, string separator) {
			if (items == null) {
				return null;
			}
			return new StringBuilder().Join(items, separator).ToString();
		}

		/// <summary>
		/// Appends the items' string forms with the separator between them.
		/// </summary>
		public static StringBuilder Join<T>(this StringBuilder sb, IEnumerable<T> items, string separator) {
			bool first = true;
			foreach (var item in items) {
				if (first) {
					first = false;
				} else {
					sb.Append(separator);
				}
				sb.Append(item == null ? "null" : item.ToString());
			}
			return sb;
		}

		/// <summary>
		/// Appends the string percent-encoded in the given encoding; unreserved characters stay as
		/// they are, and a space becomes '+' when spaceToPlus is set.
		/// </summary>
		public static void AppendUrlEncode(StringBuilder sb, string s, Encoding encoding, bool spaceToPlus) {
			if (s == null) {
				return;
			}
			foreach (byte b in encoding.GetBytes(s)) {
				char c = (char)b;
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
				    || c == '-' || c == '_' || c == '.' || c == '~') {
					sb.Append(c);
				} else if (c == ' ' && spaceToPlus) {
					sb.Append('+');
				} else {
					sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
				}
			}
		}

		/// <summary>
		/// Writes "k=v&amp;k=v" with keys and values url-encoded; a pair whose value is null is
		/// left out. An empty collection gives "".
		/// </summary>
		public static string ToQueryString(ICollection<KeyValuePair<string, string>> parameters, Encoding encoding) {
			var sb = new StringBuilder();
			if (parameters == null) {
				return string.Empty;
			}
			foreach (var p in parameters) {
				if (p.Value == null) {
					continue;
				}
				if (sb.Length > 0) {
					sb.Append('&');
				}
				AppendUrlEncode(sb, p.Key, encoding, true);
				sb.Append('=');
				AppendUrlEncode(sb, p.Value, encoding, true);
			}
			return sb.ToString();
		}

		/// <summary>
		/// A key that sorts numeric strings of the same length in descending order: each digit d
		/// becomes 9 - d, other characters stay. Null gives null.
		/// </summary>
		public static string DescNumeric(string s) {
			if (s == null) {
				return null;
			}
			var chars = s.ToCharArray();
			for (int i = 0; i < chars.Length; i++) {
				if (chars[i] >= '0' && chars[i] <= '9') {
					chars[i] = (char)('9' - chars[i] + '0');
				}
			}
			return new string(chars);
		}

		/// <summary>
		/// Hexadecimal form of the bytes, in upper or lower case.
		/// </summary>
		public static string ToHexString(byte[] bytes, bool upperCase) {
			if (bytes == null) {
				return null;
			}
			string hex = Convert.ToHexString(bytes);
			return upperCase ? hex : hex.ToLowerInvariant();
		}
	}
}
