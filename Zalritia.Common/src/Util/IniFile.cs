/*
 * Parses INI text into an ordered list of line objects, so Save writes comments, blank lines,
 * headers and key/value lines back in order. A dictionary keyed by SectionKey, which ignores case,
 * maps each section and key to its ValueLine for lookup and update. Setting a key that does not
 * exist adds a ValueLine: at the top for the no-section case, right after the first matching
 * header, or under a newly appended header. Keys and values pass through addEscaped and unescape,
 * which write text unchanged and trim it on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalritia.Common.Util
{
    /// <summary>
    /// NOT SUPPORT MULTI LINE
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Every kept line produces its saved text through ToString.
        /// </summary>
        interface ILine
        {
            string ToString();
        }

        /// <summary>
        /// Holds blank lines and lines starting with ';', already trimmed by Load.
        /// </summary>
        class CommentLine : ILine
        {
            string _content;

            public CommentLine(string content)
            {
                _content = content;
            }

            public override string ToString()
            {
                if (_content == null) { return String.Empty; }
                return _content;
            }
        }

        class SectionLine : ILine
        {
            string _content;
            string _section;

            public SectionLine(string content, string section)
            {
                _content = content;
                _section = section;
            }

            /// <summary>
            /// Builds the header text "[name]" for a section created by the indexer.
            /// </summary>
            public SectionLine(string section)
                : this("[" + section + "]", section)
            {
            }

            public string Section { get { return _section; } }

            public override string ToString()
            {
                if (_content == null) { return String.Empty; }
                return _content;
            }
        }


        /// <summary>
        /// Only Value is settable, so the indexer can update an existing line in place without
        /// moving it.
        /// </summary>
        class ValueLine : ILine
        {

            public ValueLine(string section, string key, string value)
            {
                Section = section;
                Key = key;
                Value = value;
            }

            public string Section { get; private set; }
            public string Key { get; private set; }
            public string Value { get; set; }

            public override string ToString()
            {
                // A null or empty value is written as "key=". The capacity is key plus value plus
                // one for the '='.
                var sb = new StringBuilder(Key.Length + ((Value != null) ? Value.Length : 0) + 1);
                addEscaped(sb, Key);
                sb.Append('=');
                if (!String.IsNullOrEmpty(Value))
                {
                    addEscaped(sb, Value);
                }
                return sb.ToString();
            }
        }

        static void addEscaped(StringBuilder sb, string s)
        {
            // Appends the text unchanged; no character is escaped.
            sb.Append(s);
        }

        static string unescape(string s)
        {
            // Delegates to RxStringUtil.TrimToNull; Load rejects a line whose key comes back null.
            return RxStringUtil.TrimToNull(s);
        }

        /// <summary>
        /// Null section or key becomes an empty string. Equality ignores case, so ("Main","Port")
        /// equals ("MAIN","port"), and the hash uses lower-cased text so such keys hash alike.
        /// </summary>
        public class SectionKey
        {
            private const int Prime = 31;
            string _section;
            string _key;
            int _hash;
            public SectionKey(string section, string key)
            {
                _section = (section != null) ? section : String.Empty;
                _key = (key != null) ? key : String.Empty;

                _hash = 1;
                // Combines the two hashes as 31 * h + part, starting from 1.
                _hash = IniFile.SectionKey.Prime * _hash + _section.ToLowerInvariant().GetHashCode();
                _hash = IniFile.SectionKey.Prime * _hash + _key.ToLowerInvariant().GetHashCode(); ;
            }

            public string Section { get { return _section; } }
            public string Key { get { return _key; } }

            public override bool Equals(object obj)
            {
                var key = obj as SectionKey;
                if (key == null) { return false; }
                // Reference check before the string comparisons.
                if (this == key) { return true; }
                return String.Equals(_section, key._section, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(_key, key._key, StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return _hash;
            }

            public override string ToString()
            {
                return _section + ":" + _key;
            }
        }

        readonly IList<ILine> _lines = new List<ILine>();
        readonly IDictionary<SectionKey, ValueLine> _values = new Dictionary<SectionKey, ValueLine>();

        public void Load(string s)
        {
            // Load replaces all content; null or empty text leaves the file empty.
            _lines.Clear();
            _values.Clear();
            if (String.IsNullOrEmpty(s)) { return; }
            // Splits on '\n' only; a trailing '\r' on each line is removed by the Trim below.
            var ls = s.Split('\n');
            string section = null;
            for (int i = 0; i < ls.Length; i++)
            {
                string l = ls[i];
                // Text ending in '\n' leaves an empty last piece, which is dropped: "a=1\n" gives
                // one line, not two, so Save then Load does not add a blank line.
                if ((l.Length == 0) && (i == (ls.Length - 1))) { break; }
                l = l.Trim();
                if ((l.Length == 0) || l.StartsWith(";"))
                {
                    _lines.Add(new CommentLine(l));
                    continue;
                }
                if (l.StartsWith("["))
                {
                    // A '[' line without a closing ']' is parsed as key=value and throws when it
                    // has no '='.
                    var sc = l.Substring(1);
                    if (sc.EndsWith("]"))
                    {
                        // The section applies to every following value line until the next header;
                        // lines before the first header get a null section.
                        section = sc.Substring(0, sc.Length - 1);
                        _lines.Add(new SectionLine(l, section));
                        continue;
                    }
                }
                // The split is at the first '=', so "url=a=b" yields key "url" and value "a=b".
                var idx = l.IndexOf('=');
                if (idx < 0) { throw new ArgumentException(String.Format("Invalid line. lineNo={0}, {1}", i + 1, l)); }

                string key;
                try
                {
                    key = unescape(l.Substring(0, idx));
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid line(Key). lineNo={0}, {1}", i + 1, l), ex);
                }
                if (key == null) { throw new ArgumentException(String.Format("Invalid line. lineNo={0}, {1}", i + 1, l)); }

                string value;
                try
                {
                    value = unescape(l.Substring(idx + 1));
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid line(Value). lineNo={0}, {1}", i + 1, l), ex);
                }

                var vl = new ValueLine(section, key, value);
                _lines.Add(vl);

                // A repeated key keeps both lines in _lines, but lookups and updates reach only
                // the later one.
                _values[new SectionKey(section, key)] = vl;
            }
        }

        public string Save(string newLine)
        {
            var sb = new StringBuilder();
            foreach (var l in _lines)
            {
                // Each line, including the last, is followed by newLine.
                sb.Append(l.ToString()).Append(newLine);
            }
            return sb.ToString();
        }

        public T TryGetValue<T>(string section, string key, T defaultValue)
        {
            string v = this[section, key];
            // A missing or empty value returns the default; a value that fails to convert is
            // logged and also returns the default.
            if (String.IsNullOrEmpty(v)) { return defaultValue; }
            try
            {
                return RxTypeUtil.Convert<T>(v);
            }
            catch
            {
                Logging.LoggerFactory.GetLogger(typeof(IniFile)).Warn("Invalid ini file value. section={0}, key={1}, value={2}", section, key, v);
                return defaultValue;
            }
        }

        public string this[string section, string key]
        {
            get { return this[new SectionKey(section, key)]; }
            set { this[new SectionKey(section, key)] = value; }
        }

        public string this[SectionKey key]
        {
            get
            {
                ValueLine line;
                if (!_values.TryGetValue(key, out line)) { return null; }
                return line.Value;
            }
            set
            {
                if (key.Key == null) { throw new ArgumentNullException("key.Key"); }
                ValueLine line;
                // An existing key is updated in place, keeping its position in the saved text.
                if (_values.TryGetValue(key, out line))
                {
                    line.Value = value;
                    return;
                }

                line = new ValueLine(key.Section, key.Key, value);
                if (String.IsNullOrEmpty(key.Section))
                {
                    // A key with no section goes to the very top, ahead of any header, so it
                    // reloads with no section.
                    _lines.Insert(0, line);
                }
                else
                {
                    bool found = false;
                    for (int i = 0; i < _lines.Count; i++)
                    {
                        var s = _lines[i] as SectionLine;
                        // The header match is case-sensitive, unlike SectionKey lookup; when
                        // nothing matches exactly, a new header and the value are appended at the
                        // end.
                        if ((s != null) && String.Equals(s.Section, key.Section))
                        {
                            // New keys go right after the header, so the newest key in a section
                            // is saved first.
                            _lines.Insert(i + 1, line);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        _lines.Add(new SectionLine(key.Section));
                        _lines.Add(line);
                    }
                }
                _values[key] = line;
            }
        }

        public IEnumerable<SectionKey> Keys { get { return _values.Keys; } }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var kv in _values)
            {
                var vl = kv.Value;
                // Lists section:key=value in dictionary order, not file order.
                sb.Append(vl.Section).Append(':').Append(vl.Key).Append('=').Append(vl.Value).Append(Environment.NewLine);
            }
            return sb.ToString();
        }

        public object Clone()
        {
            var c = new IniFile();
            // Copies by writing the content out with Save and parsing it again with Load.
            c.Load(this.Save("\n"));
            return c;
        }
    }

}
