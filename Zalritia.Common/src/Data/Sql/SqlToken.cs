/*
 * Splits SQL text into literal and placeholder tokens. Text between a pair of $ signs is a
 * placeholder name, $$ stands for a literal $, and everything else is literal text.
 * CompiledSql.Compiler and NativeSql both parse their input with Tokenize.
 */
using System;
using System.Collections.Generic;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    internal class SqlToken
    {
        public SqlToken(string text, bool parameter)
        {
            Text = text;
            IsParameter = parameter;
        }

        public string Text { get; private set; }

        public bool IsParameter { get; private set; }

        public override string ToString()
        {
            // Placeholder names are printed inside $ signs, and a literal $ token prints as a
            // single $.
            return IsParameter ? "$" + Text + "$" : Text;
        }

        /// <summary>
        /// For example, "a=$x$ and b='$$'" gives "a=", placeholder x, " and b='", "$", "'".
        /// Adjacent literal tokens are not merged.
        /// </summary>
        public static IList<SqlToken> Tokenize(string sql)
        {
            List<SqlToken> parts = new List<SqlToken>();

            int curpos = 0;
            for (; ;)
            {
                string text;
                int dpos = sql.IndexOf('$', curpos);
                // When no $ is left, the remaining text is kept only if it is non-empty.
                if (dpos < 0)
                {
                    text = sql.Substring(curpos); // rest
                    if (text.Length > 0)
                    {
                        parts.Add(new SqlToken(text, false));
                    }
                    break;
                }

                text = sql.Substring(curpos, dpos - curpos);
                if (text.Length > 0)
                {
                    parts.Add(new SqlToken(text, false));
                }

                curpos = dpos + 1;

                dpos = sql.IndexOf('$', curpos);
                // An opening $ with no closing partner throws; "price $5" is one example.
                if (dpos < 0)
                {
                    throw new ArgumentException("Invalid native SQL format:" + sql);
                }

                text = sql.Substring(curpos, dpos - curpos);
                // Two adjacent $ signs enclose an empty name, which becomes a literal $.
                if (text.Length == 0)
                {
                    parts.Add(new SqlToken("$", false));
                }
                else
                {
                    parts.Add(new SqlToken(text, true));
                }
                curpos = dpos + 1;
            }

            return parts;
        }
    }
}
