using System;
using System.Text;

namespace Zalritia.Common.Util {
	/// <summary>
	/// Sort keys that order by ordinal string comparison, so that a new key can always be made
	/// between two neighbours without renumbering the others.
	/// </summary>
	public static class RxSortKeyUtil {

		/// <summary>
		/// The digits in ascending ordinal order.
		/// </summary>
		private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

		/// <summary>
		/// Returns a key that sorts strictly after prev and before next; a null prev means no
		/// lower neighbour and a null next no upper one, so (null, null) gives the first key.
		/// </summary>
		/// <exception cref="ArgumentException">prev does not sort before next</exception>
		public static string GetSortKey(string prev, string next) {
			prev = prev ?? string.Empty;
			if (next != null && string.CompareOrdinal(prev, next) >= 0) {
				throw new ArgumentException("prev must sort before next. prev=" + prev + ", next=" + next);
			}
			var sb = new StringBuilder();
			appendMidpoint(sb, prev, next);
			return sb.ToString();
		}

		private static void appendMidpoint(StringBuilder sb, string lower, string upper) {
			// The common prefix is kept; the first differing digit decides.
			if (upper != null) {
				int n = 0;
				while (n < upper.Length && digitAt(lower, n) == digitOf(upper[n])) {
					n++;
				}
				if (n > 0) {
					sb.Append(upper, 0, n);
					appendMidpoint(sb, lower.Length > n ? lower.Substring(n) : string.Empty, upper.Substring(n));
					return;
				}
			}
			int low = digitAt(lower, 0);
			int high = upper != null ? digitOf(upper[0]) : Digits.Length;
			if (high - low > 1) {
				sb.Append(Digits[(low + high) / 2]);
			} else if (upper != null && upper.Length > 1) {
				// The first digit of upper alone sorts before upper and after lower.
				sb.Append(upper[0]);
			} else {
				sb.Append(Digits[low]);
				appendMidpoint(sb, lower.Length > 1 ? lower.Substring(1) : string.Empty, null);
			}
		}

		private static int digitAt(string s, int index) {
			return index < s.Length ? digitOf(s[index]) : 0;
		}

		private static int digitOf(char c) {
			int d = Digits.IndexOf(c);
			if (d < 0) {
				throw new ArgumentException("Not a sort key digit: " + c);
			}
			return d;
		}
	}
}
