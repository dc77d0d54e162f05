/*
 * Reads and writes flat records of fields separated by a delimiter character, '|' by default,
 * where an escape character, backslash by default, marks the next character as literal.
 * SimpleSerializer appends values and the caller calls Delimiter() between them;
 * SimpleDeserializer walks the same string forward from a start index, using Next* for fields that
 * end in a delimiter and Last* for the final field, which has none. Integers use the invariant
 * culture, booleans are 1 or 0, and an empty field reads back as null, which the nullValue
 * overloads turn into that default.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Scene.Model.Core.Util {
	public class SimpleDeserializer {
		private readonly char _delimiter;
		private readonly char _escape;

		private string _input;
		/// <summary>
		/// Read position; each successful Next* call moves it past the consumed delimiter.
		/// </summary>
		private int _start;
		private int _len;

		private System.Globalization.CultureInfo _culture;
		/// <summary>
		/// Scratch buffer reused by escaped reads; it is cleared on each use, and its text is
		/// copied out by ToString before being returned.
		/// </summary>
		private StringBuilder _buf;

		public SimpleDeserializer(string input, int start) : this(input, start, '|', '\\') { }

		public SimpleDeserializer(string input, int start, char delimiter, char escape) {
			_input = input;
			_len = input.Length;
			_start = start;
			_delimiter = delimiter;
			_escape = escape;
			_culture = System.Globalization.CultureInfo.InvariantCulture;
		}

		public string NextString(bool escaped) {
			if (!escaped) {
				// Unescaped read: the field runs to the next delimiter with no unescaping, and an
				// empty field returns null.
				int next = _input.IndexOf(_delimiter, _start);
				if (next < 0) throw new ArgumentException("No delimiter: start=" + _start + ", input=" + _input);
				if (_start == _len) return null;
				string v = null;
				if (next > _start)
					v = _input.Substring(_start, next - _start);
				_start = next + 1;
				return v;
			}
			else {
				// The escaped read scans until a delimiter or the first escape; with no escape the
				// field is returned as a plain substring and no buffer is touched.
				StringBuilder buf = null;
				int p = _start;
				while (p < _len) {
					char c = _input[p];
					if (c == _delimiter) {
						string v = null;
						if (p > _start)
							v = _input.Substring(_start, p - _start);
						_start = p + 1;
						return v;
					}
					if (c == _escape) {
						if (_buf == null)
							_buf = new StringBuilder(256);
						else
							_buf.Length = 0;
						buf = _buf;
						// On the first escape, the text before it is copied and the escaped
						// character is appended literally, then the second loop finishes the
						// field. For a\|b|c read from 0, the escape at 1 copies a and appends |,
						// then b is added and the delimiter at 4 returns a|b and sets the position
						// to 5.
						buf.Append(_input, _start, p - _start);
						p++;
						if (p >= _len)
							throw new ArgumentException("Invalid escape: start=" + _start + ", input=" + _input);
						buf.Append(_input[p++]);
						break;
					}
					p++;
				}
				// The end was reached with neither a delimiter nor an escape; every Next field
				// needs a trailing delimiter.
				if (buf == null)
					throw new ArgumentException("No delimiter: start=" + _start + ", input=" + _input);

				while (p < _len) {
					char c = _input[p];
					if (c == _delimiter) {
						_start = p + 1;
						return buf.ToString();
					}
					if (c == _escape) {
						p++;
						if (p >= _len)
							throw new ArgumentException("Invalid escape: start=" + _start + ", input=" + _input);
						buf.Append(_input[p]);
					}
					else {
						buf.Append(c);
					}
					p++;
				}
				throw new ArgumentException("No delimiter: start=" + _start + ", input=" + _input);
			}
		}

		public string LastString(bool escaped) {
			if (!escaped) {
				// The last field must contain no further delimiter; otherwise the record holds
				// more fields than the caller read.
				if (_input.IndexOf(_delimiter, _start) >= 0)
					throw new ArgumentException("Not end: start=" + _start + ", input=" + _input);
				string v = null;
				if (_start != _len) {
					v = _input.Substring(_start);
				}
				// Moving one past the end marks the whole input as consumed.
				_start = _len + 1;
				return v;
			}
			else {
				StringBuilder buf = null;
				int p = _start;
				while (p < _len) {
					char c = _input[p];
					if (c == _delimiter)
						throw new ArgumentException("Not end: start=" + _start + ", input=" + _input);
					if (c == _escape) {
						if (_buf == null)
							_buf = new StringBuilder(256);
						else
							_buf.Length = 0;
						buf = _buf;
						buf.Append(_input, _start, p - _start);
						p++;
						if (p >= _len)
							throw new ArgumentException("Invalid escape: start=" + _start + ", input=" + _input);
						buf.Append(_input[p++]);
						break;
					}
					p++;
				}
				// No escape was found, so the rest is returned as is, or null when nothing is
				// left.
				if (buf == null) {
					string v = null;
					if (_start != _len) {
						v = _input.Substring(_start);
					}
					_start = _len + 1;
					return v;
				}

				while (p < _len) {
					char c = _input[p];
					if (c == _delimiter)
						throw new ArgumentException("Not end: start=" + _start + ", input=" + _input);
					if (c == _escape) {
						p++;
						if (p >= _len)
							throw new ArgumentException("Invalid escape: start=" + _start + ", input=" + _input);
						buf.Append(_input[p]);
					}
					else {
						buf.Append(c);
					}
					p++;
				}
				_start = _len + 1;
				return buf.ToString();
			}
		}

		public int NextInt32() {
			string s = NextString(false);
			int v;
			// NumberStyles.None accepts digits only, so a sign, spaces or a null field make this
			// throw.
			if (!int.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int32(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public int NextInt32(int nullValue) {
			string s = NextString(false);
			// An empty field maps to nullValue before any parsing.
			if (s == null) return nullValue;
			int v;
			if (!int.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int32(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public long NextInt64() {
			string s = NextString(false);
			long v;
			if (!long.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int64(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public long NextInt64(long nullValue) {
			string s = NextString(false);
			if (s == null) return nullValue;
			long v;
			if (!long.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int64(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public bool NextBoolean() {
			string s = NextString(false);
			// Only the single characters 1 and 0 are accepted; anything else, including an empty
			// field, throws.
			if (s != null && s.Length == 1) {
				char c = s[0];
				if (c == '1') return true;
				if (c == '0') return false;
			}
			throw new ArgumentException("Invalid Boolean(" + s + "): start=" + _start + ", input=" + _input);
		}

		public bool NextBoolean(bool nullValue) {
			string s = NextString(false);
			if (s == null) return nullValue;
			if (s.Length == 1) {
				char c = s[0];
				if (c == '1') return true;
				if (c == '0') return false;
			}
			throw new ArgumentException("Invalid Boolean(" + s + "): start=" + _start + ", input=" + _input);
		}

		public int LastInt32() {
			string s = LastString(false);
			int v;
			// Same rules as NextInt32, applied to the final field.
			if (!int.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int32(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public int LastInt32(int nullValue) {
			string s = LastString(false);
			if (s == null) return nullValue;
			int v;
			if (!int.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int32(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public long LastInt64() {
			string s = LastString(false);
			long v;
			if (!long.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int64(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public long LastInt64(long nullValue) {
			string s = LastString(false);
			if (s == null) return nullValue;
			long v;
			if (!long.TryParse(s, System.Globalization.NumberStyles.None, _culture, out v)) {
				throw new ArgumentException("Invalid Int64(" + s + "): start=" + _start + ", input=" + _input);
			}
			return v;
		}

		public bool LastBoolean() {
			string s = LastString(false);
			if (s != null && s.Length == 1) {
				char c = s[0];
				if (c == '1') return true;
				if (c == '0') return false;
			}
			throw new ArgumentException("Invalid Boolean(" + s + "): start=" + _start + ", input=" + _input);
		}

		public bool LastBoolean(bool nullValue) {
			string s = LastString(false);
			if (s == null) return nullValue;
			if (s.Length == 1) {
				char c = s[0];
				if (c == '1') return true;
				if (c == '0') return false;
			}
			throw new ArgumentException("Invalid Boolean(" + s + "): start=" + _start + ", input=" + _input);
		}

		/// <summary>
		/// Returns the whole input, not the unread rest.
		/// </summary>
		public override string ToString() {
			return _input;
		}
	}

	// SimpleSerialize can't store/restore null value or empty string.
	public class SimpleSerializer {
		private readonly char _delimiter;
		private readonly char _escape;
		private StringBuilder _buf;
		private System.Globalization.CultureInfo _culture;

		/// <summary>
		/// Both shorter constructors use '|' as the delimiter and backslash as the escape, matching
		/// the deserializer defaults.
		/// </summary>
		public SimpleSerializer(int size) : this(new StringBuilder(size), '|', '\\') { }

		public SimpleSerializer(StringBuilder sb) : this(sb, '|', '\\') { }

		public SimpleSerializer(StringBuilder buf, char delimiter, char escape) {
			_buf = buf;
			_delimiter = delimiter;
			_escape = escape;
			_culture = System.Globalization.CultureInfo.InvariantCulture;
		}

		/// <summary>
		/// Fields are not separated automatically; call this after each field that the reader takes
		/// with a Next* method.
		/// </summary>
		public SimpleSerializer Delimiter() {
			_buf.Append(_delimiter);
			return this;
		}

		/// <summary>
		/// Inclusive minimum value. If value is smaller than this do not append any.
		/// </summary>
		public SimpleSerializer AppendIf(int value, int minInclusiveValue) {
			// Skipping a value leaves an empty field once Delimiter() follows. For example,
			// AppendIf(-1, 0) followed by Delimiter() writes just |, which NextInt32(nullValue)
			// reads back as nullValue.
			if (value < minInclusiveValue) return this;
			return Append(value);
		}

		public SimpleSerializer Append(int value) {
			_buf.Append(value.ToString(_culture));
			return this;
		}

		public SimpleSerializer AppendIf(long value, int minInclusiveValue) {
			if (value < minInclusiveValue) return this;
			return Append(value);
		}

		public SimpleSerializer Append(long value) {
			_buf.Append(value.ToString(_culture));
			return this;
		}

		public SimpleSerializer Append(bool value) {
			// Written as 1 or 0, the only forms NextBoolean accepts.
			_buf.Append(value ? '1' : '0');
			return this;
		}

		/// <summary>
		/// If the string is null, return without appending.
		/// </summary>
		public SimpleSerializer Append(string s, bool escape) {
			// A null string writes nothing, which the reader sees as an empty field and returns as
			// null.
			if (s == null) return this;
			if (!escape) {
				_buf.Append(s);
			}
			else {
				int len, i;
				char c;
				len = s.Length;
				for (i = 0; i < len; i++) {
					c = s[i];
					// Each delimiter or escape character gets an escape prefix, so a|b becomes
					// a\|b and reads back with NextString(true).
					if (c == _delimiter || c == _escape)
						_buf.Append(_escape);
					_buf.Append(c);
				}
			}
			return this;
		}

		public override string ToString() {
			return _buf.ToString();
		}
	}
}
