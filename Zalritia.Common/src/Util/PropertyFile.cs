using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalritia.Common.Util
{
    /// <summary>
    /// プロパティファイルの管理クラスです。
    /// </summary>
    public class PropertyFile
    {
        /// <summary>
        /// Both kinds of line are stored in a single list, and Save only needs the text of each
        /// one.
        /// </summary>
        private interface ILine
        {
            string ToString();
        }

        /// <summary>
        /// コメント行です。
        /// </summary>
        private class CommentLine : ILine
        {
            /// <summary>
            /// 行のコンテンツです。
            /// </summary>
            private string _content;

            /// <summary>
            /// <see cref="CommentLine"/>クラスの新しいインスタンスを初期化します。
            /// </summary>
            /// <param name="content">コメント行のコンテンツです。</param>
            public CommentLine(string content)
            {
                _content = content;
            }

            /// <summary>
            /// 文字列に変換します。
            /// </summary>
            /// <returns>コンテンツです。</returns>
            public override string ToString()
            {
                // A null comment is saved as an empty line.
                if (_content == null)
                    return string.Empty;
                return _content;
            }
        }

        /// <summary>
        /// 値行です。
        /// </summary>
        private class ValueLine : ILine
        {
            /// <summary>
            /// <see cref="ValueLine"/>クラスの新しいインスタンスを初期化します。
            /// </summary>
            /// <param name="key">キーです。</param>
            /// <param name="value">値です。</param>
            public ValueLine(string key, string value)
            {
                this.Key = key;
                this.Value = value;
            }

            /// <summary>
            /// キーを取得します。
            /// </summary>
            public string Key { get; private set; }

            /// <summary>
            /// 値を取得します。
            /// </summary>
            public string Value { get; set; }

            /// <summary>
            /// 文字列に変換します。
            /// </summary>
            /// <returns>キーと値を「=」で区切った文字列です。</returns>
            public override string ToString()
            {
                // The capacity is only an estimate; escapes make the text longer, and the builder
                // grows as needed.
                StringBuilder sb = new StringBuilder(Key.Length + ((Value != null) ? Value.Length : 0) + 1);
                addEscaped(sb, Key);
                sb.Append('=');
                // A null or empty value is saved as "key=" with nothing after the equals sign.
                if (string.IsNullOrEmpty(Value) == false)
                    addEscaped(sb, Value);
                return sb.ToString();
            }
        }

        /// <summary>
        /// ASCII文字と判定する正規表現です。
        /// </summary>
        private static readonly Regex ASCII = FrameworkBridge.CreateCompiledRegex(@"^[a-zA-Z0-9_\.\-]$", RegexOptions.CultureInvariant);

        /// <summary>
        /// ファイルに含まれる行の一覧です。
        /// </summary>
        private readonly IList<ILine> _lines = new List<ILine>();

        /// <summary>
        /// 値行の辞書です。
        /// </summary>
        private readonly IDictionary<string, ValueLine> _values = new Dictionary<string, ValueLine>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 文字列に含まれている特殊文字をエスケープして文字列バッファ(StringBuilder)に追加します。
        /// </summary>
        /// <param name="sb">文字列バッファです。</param>
        /// <param name="s">文字列です。</param>
        private static void addEscaped(StringBuilder sb, string s)
        {
            // Each UTF-16 code unit is tested on its own, so a character outside the basic plane
            // becomes two escapes.
            for (int i = 0; i < s.Length; ++i)
            {
                char c = s[i];
                if (ASCII.IsMatch(c.ToString()))
                    sb.Append(c);
                else
                {
                    sb.Append(@"\u");
                    sb.Append(Convert.ToString((int)c, 16).PadLeft(4, '0'));
                }
            }
        }

        /// <summary>
        /// 文字列にあるエスケープ文字をアンエスケープします。
        /// </summary>
        /// <param name="s">エスケープしている文字列です。</param>
        /// <returns>アンエスケープした文字列です。</returns>
        private static string unescape(string s)
        {
            if (s == null)
                return s;

            s = s.Trim();
            // Text that is empty or only whitespace yields null, so "key=" loads with a null
            // value.
            if (s.Length == 0)
                return null;

            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '\\')
                {
                    // A backslash as the last character has nothing to escape and is rejected.
                    if (i == s.Length)
                        throw new ArgumentException(@"The escape sequence (\) is not terminated.");

                    c = s[i++];
                    switch (c)
                    {
                        case 'U':
                        case 'u':
                            if (i + 3 < s.Length)
                            {
                                string x = s.Substring(i, 4);
                                try
                                {
                                    // Digits that are not valid hex make the conversion throw, and
                                    // this is reported as an ArgumentException that includes the
                                    // four characters.
                                    int y = Convert.ToInt32(x, 16);
                                    sb.Append((char)y);
                                }
                                catch
                                {
                                    throw new ArgumentException(@"Invalid escape sequence (\u" + x + @") is not terminated.");
                                }
                                i += 4;
                            }
                            else
                                throw new ArgumentException(@"The escape sequence (\u) is not terminated.");
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case 'f':
                            sb.Append('\f');
                            break;
                        // Any other escaped character is kept as is; for example, "\\" gives a
                        // single backslash.
                        default:
                            sb.Append(c);
                            break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            if (sb.Length <= 0)
                return null;

            return sb.ToString();
        }

        /// <summary>
        /// 改行区切りの文字列をキーと値の辞書にロードします。
        /// </summary>
        /// <param name="s">改行区切りの文字列です。</param>
        public void Load(string s)
        {
            // Previous contents are discarded first, so if Load throws, the lines read before the
            // bad line remain loaded.
            _lines.Clear();
            _values.Clear();

            if (string.IsNullOrEmpty(s))
                return;

            // Only '\n' splits lines, so a '\r' before it stays at the end of the line. Value
            // lines lose it through trimming, while comment lines keep it and write it back.
            string[] lines = s.Split(new char[] { '\n' });
            int lineCount = lines.Length;
            // Text ending in a newline, such as "a=1\n", splits into "a=1" and "". The empty last
            // part is dropped so that Save does not add an extra blank line.
            if ((0 < lineCount) && (lines[lineCount - 1].Length == 0))
                lineCount--;

            for (int i = 0; i < lineCount; ++i)
            {
                string line = lines[i];
                string tline = line.TrimStart();
                // Blank lines and lines starting with '#' after leading whitespace keep their
                // original, untrimmed text.
                if ((tline.Length == 0) || tline.StartsWith("#"))
                {
                    _lines.Add(new CommentLine(line));
                }
                else
                {
                    // The line is split at its first '='. A line with no '=' is rejected, and the
                    // message gives its 1-based line number.
                    int j = tline.IndexOf('=');
                    if (j < 0)
                        throw new ArgumentException(string.Format("Invalid line. lineNo={0}, {1}", i + 1, tline));

                    string k;
                    try
                    {
                        k = unescape(tline.Substring(0, j));
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException(string.Format("Invalid line(Key). lineNo={0}, {1}", i + 1, tline), ex);
                    }
                    // A key that is empty after trimming, as in "=x", is rejected.
                    if (k == null)
                        throw new ArgumentException(string.Format("Invalid line. lineNo={0}, {1}", i + 1, tline));

                    string v;
                    try
                    {
                        v = unescape(tline.Substring(j + 1));
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException(string.Format("Invalid line(Value). lineNo={0}, {1}", i + 1, tline), ex);
                    }

                    var vl = new ValueLine(k, v);
                    _lines.Add(vl);
                    // With duplicate keys, including keys that differ only in case, both lines
                    // stay in the list, but the dictionary points to the later one. The indexer
                    // therefore reads and updates only the last occurrence.
                    _values[vl.Key] = vl;
                }
            }
        }

        /// <summary>
        /// 辞書を改行区切りの文字列に保存します。
        /// </summary>
        /// <returns>改行区切りの文字列です。</returns>
        public string Save()
        {
            // Every line, including the last, is followed by '\n', and a file with no lines saves
            // as an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (var line in _lines)
                sb.Append(line.ToString()).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// 指定したキーに対応する値を取得または設定します。
        /// </summary>
        /// <param name="key">キーです。</param>
        /// <returns>値です。</returns>
        public string this[string key]
        {
            get
            {
                ValueLine value;
                // A missing key and a key loaded with an empty value both read as null.
                if (_values.TryGetValue(key, out value) == false)
                    return null;
                return value.Value;
            }
            set
            {
                // A null or empty key is rejected, while a null value is allowed and saves as
                // "key=".
                if (string.IsNullOrEmpty(key))
                    throw new ArgumentNullException();

                ValueLine vl;
                if (_values.TryGetValue(key, out vl))
                {
                    // The existing line is updated in place, so it keeps its position among the
                    // comments when saved.
                    vl.Value = value;
                }
                else
                {
                    // A new key goes after every loaded line, including any trailing comments.
                    vl = new ValueLine(key, value);
                    _lines.Add(vl);
                    _values[vl.Key] = vl;
                }
            }
        }

        /// <summary>
        /// キーの一覧を取得します。
        /// </summary>
        public IEnumerable<string> Keys { get { return _values.Keys; } }

        /// <summary>
        /// 辞書を文字列に変換します。
        /// </summary>
        /// <returns>文字列です。</returns>
        public override string ToString()
        {
            // Unlike Save, this lists only value lines, in dictionary enumeration order, with
            // unescaped text, one entry per key and Environment.NewLine between them.
            StringBuilder sb = new StringBuilder();
            foreach (var pair in _values)
                sb.Append(pair.Key).Append('=').Append(pair.Value).Append(Environment.NewLine);
            return sb.ToString();
        }
    }
}
