/*
 * Turns SQL text containing $name$ placeholders into a reusable, dialect-specific form. Compiler
 * tokenizes the text, binds each placeholder name once to a typed parameter, a text fragment or
 * literal text, and then Build renders the final SQL while recording which positional parameter
 * slots each named parameter fills. The resulting CompiledSql holds that SQL, a name-to-setter map
 * and the slot count. CreateBuilder then gives each statement its own SqlBuilder: SetParameter
 * fills slots through the setters, and Build copies the SQL and every slot onto the statement. A
 * name used several times in the text gets one slot per occurrence, and all of them share one
 * parameter object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zalritia.Common.Util;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class CompiledSql
    {
        /// <summary>
        /// SQL already rendered for one dialect, with the dialect's own placeholders in place of
        /// the typed parameters.
        /// </summary>
        private readonly string _sql;

        /// <summary>
        /// Holds an entry only for names bound with SetParameter; names bound as text or fragments
        /// produce no setter.
        /// </summary>
        private readonly IDictionary<string, ISetter> _setters;

        /// <summary>
        /// Counts parameter occurrences, not distinct names: "a=$x$ or b=$x$" with x bound as a
        /// parameter gives 2.
        /// </summary>
        private readonly int _parameterCount;

        private CompiledSql(string sql, IDictionary<string, ISetter> setters, int parameterCount)
        {
            _sql = sql;
            _setters = setters;
            _parameterCount = parameterCount;
        }

        public override string ToString()
        {
            return _sql;
        }

        public ICompiledSqlBuilder CreateBuilder(ISqlStatement statement, ISqlDialect dialect)
        {
            if (statement == null)
            {
                throw new ArgumentNullException("statement");
            }
            if (dialect == null)
            {
                throw new ArgumentNullException("dialect");
            }
            // The statement is reset here, when the builder is created, and SqlBuilder.Build later
            // only sets Sql and adds parameters on top.
            statement.Reset();
            return new SqlBuilder(this, statement, dialect);
        }

        /// <summary>
        /// Each distinct placeholder name has one token. AddSql writes that token's SQL and returns
        /// the next free slot index, Reset clears per-build state, and Build yields a setter or
        /// null.
        /// </summary>
        private interface IToken
        {
            int AddSql(StringBuilder sql, ISqlDialect dialect, int nextParameterIndex);

            void Reset();

            ISetter Build();
        }

        private class TextFragmentToken : IToken
        {
            private ISqlTextFragment _text;

            public TextFragmentToken(ISqlTextFragment text)
            {
                _text = text;
            }

            public int AddSql(StringBuilder sql, ISqlDialect dialect, int nextParameterIndex)
            {
                // The fragment is rendered once, at compile time, so its output is frozen into the
                // compiled SQL.
                _text.AddSql(sql, dialect);
                // Literal tokens use no parameter slot, so the index passes through unchanged.
                return nextParameterIndex;
            }

            public void Reset()
            {
            }

            public ISetter Build()
            {
                return null;
            }

            public override string ToString()
            {
                return _text.ToString();
            }
        }

        private class TextToken : IToken
        {
            private string _text;

            public TextToken(string text)
            {
                _text = text;
            }

            public int AddSql(StringBuilder sql, ISqlDialect dialect, int nextParameterIndex)
            {
                sql.Append(_text);
                return nextParameterIndex;
            }

            public void Reset()
            {
            }

            public ISetter Build()
            {
                return null;
            }

            public override string ToString()
            {
                return _text;
            }
        }

        /// <summary>
        /// Copies one value into every slot that a named parameter occupies.
        /// </summary>
        private interface ISetter
        {
            void SetValue(ISqlParameter[] parameters, object value, ISqlDialect dialect);
        }

        private class ParameterSetter : ISetter
        {
            private DataType _type;
            private int[] _indexes;

            public ParameterSetter(DataType type, int[] indexes)
            {
                _type = type;
                _indexes = indexes;
            }

            public void SetValue(ISqlParameter[] parameters, object value, ISqlDialect dialect)
            {
                // One parameter object is created per call and shared by all occurrences; for
                // indexes [0,2], both slots receive the same p.
                ISqlParameter p = dialect.CreateParameter(value, _type);
                // Calling SetParameter again for the same name overwrites these slots with the new
                // value.
                foreach (int i in _indexes)
                {
                    parameters[i] = p;
                }
            }

            public override string ToString()
            {
                return _type + "=[" + RxStringUtil.Join(_indexes, ",") + "]";
            }
        }

        private class ParameterToken : IToken
        {
            private DataType _type;
            /// <summary>
            /// Slot positions are collected during a single Build pass, and Reset must clear them
            /// before the next pass so they do not accumulate.
            /// </summary>
            private List<int> _indexes = new List<int>();

            public ParameterToken(DataType type)
            {
                _type = type;
            }

            public int AddSql(StringBuilder sql, ISqlDialect dialect, int nextParameterIndex)
            {
                // The index is recorded before the placeholder is written, so slot numbers follow
                // text order: in "$a$ $b$ $a$", a gets [0,2] and b gets [1].
                _indexes.Add(nextParameterIndex);
                dialect.AddParameterPlaceHolder(sql, nextParameterIndex, _type);
                return nextParameterIndex + 1;
            }

            public void Reset()
            {
                _indexes.Clear();
            }

            public ISetter Build()
            {
                // A null result is dropped by Compiler.Build, so the name gets no setter.
                return _indexes.Count == 0 ? null : new ParameterSetter(_type, _indexes.ToArray());
            }

            public override string ToString()
            {
                return _type + "=[" + _indexes + "]";
            }
        }

        public class Compiler
        {
            private readonly IList<SqlToken> _parts;

            /// <summary>
            /// Keys are the distinct placeholder names found in the text, since repeated names
            /// collapse to one key. A null value means the name is not yet bound.
            /// </summary>
            private readonly IDictionary<string, IToken> _tokens = new Dictionary<string, IToken>();

            public Compiler(string sql)
            {
                if (sql == null)
                {
                    throw new ArgumentNullException("sql");
                }
                _parts = SqlToken.Tokenize(sql);
                foreach (SqlToken part in _parts)
                {
                    if (part.IsParameter)
                    {
                        _tokens[part.Text] = null;
                    }
                }
            }

            /// <summary>
            /// Each name can be bound exactly once, by one of SetParameter, SetSql or SetText;
            /// validateParam enforces this rule.
            /// </summary>
            public Compiler SetParameter(string name, DataType type)
            {
                validateParam(name);
                _tokens[name] = new ParameterToken(type);
                return this;
            }

            public Compiler SetSql(string name, ISqlTextFragment fragment)
            {
                validateParam(name);
                if (fragment == null)
                {
                    throw new ArgumentNullException("fragment");
                }
                _tokens[name] = new TextFragmentToken(fragment);
                return this;
            }

            public Compiler SetText(string name, string text)
            {
                validateParam(name);
                // A null text becomes an empty string, so the placeholder disappears from the
                // output.
                _tokens[name] = new TextToken(text ?? string.Empty);
                return this;
            }

            /// <summary>
            /// Throws for a name that does not occur in the text and for a name that is already
            /// bound.
            /// </summary>
            private void validateParam(string name)
            {
                if (name == null)
                {
                    throw new ArgumentNullException("name");
                }
                IToken token;
                if (!_tokens.TryGetValue(name, out token))
                {
                    throw new InvalidOperationException(name + " doesn't exist. Sql=" + this);
                }
                if (token != null)
                {
                    throw new InvalidOperationException(name + " has already been registered. current=" + token + ". sql=" + this);
                }
            }

            public CompiledSql Build(ISqlDialect dialect)
            {
                var buff = new StringBuilder();

                // Any unbound name is rejected before SQL is written. Resetting every token first
                // lets Build run more than once on the same Compiler without collecting stale
                // indexes.
                foreach (var kv in _tokens)
                {
                    if (kv.Value == null)
                    {
                        throw new InvalidOperationException("Please specify " + kv.Key + ". sql=" + this);
                    }
                    kv.Value.Reset();
                }

                // The slot index is threaded through the tokens in text order, so after the loop
                // it equals the total number of parameter occurrences.
                int paramIndex = 0;
                foreach (SqlToken part in _parts)
                {
                    if (part.IsParameter)
                    {
                        paramIndex = _tokens[part.Text].AddSql(buff, dialect, paramIndex);
                    }
                    else
                    {
                        buff.Append(part.Text);
                    }
                }

                Dictionary<string, ISetter> setters = new Dictionary<string, ISetter>();
                foreach (var kv in _tokens)
                {
                    // Text and fragment tokens return null here, so only typed parameters reach
                    // the setter map.
                    ISetter s = kv.Value.Build();
                    if (s != null)
                    {
                        setters[kv.Key] = s;
                    }
                }

                return new CompiledSql(buff.ToString(), setters, paramIndex);
            }

            /// <summary>
            /// Rebuilds the source text with $ markers for error messages; an escaped $$ comes back
            /// as a single $.
            /// </summary>
            public override string ToString()
            {
                StringBuilder buff = new StringBuilder();
                foreach (SqlToken token in _parts)
                {
                    buff.Append(token);
                }
                return buff.ToString();
            }
        }

        /// <summary>
        /// Holds per-statement state, so several builders can share one CompiledSql, each with its
        /// own slot array.
        /// </summary>
        [Serializable]
        private class SqlBuilder : ICompiledSqlBuilder
        {
            private CompiledSql _owner;
            private ISqlStatement _statement;
            private ISqlDialect _dialect;
            private ISqlParameter[] _parameters;

            public SqlBuilder(CompiledSql owner, ISqlStatement statement, ISqlDialect dialect)
            {
                _owner = owner;
                _statement = statement;
                _dialect = dialect;
                // Every slot starts null, and Build refuses to run until each slot has been
                // filled.
                _parameters = new ISqlParameter[owner._parameterCount];
            }

            public ICompiledSqlBuilder SetParameter(string name, object value)
            {
                ISetter s;
                // Names that are bound as text or fragments, or that are absent from the SQL, have
                // no setter and throw here.
                if (!_owner._setters.TryGetValue(name, out s))
                {
                    throw new InvalidOperationException("The named parameter " + name + " doesn't in " + _owner);
                }
                s.SetValue(_parameters, value, _dialect);
                return this;
            }

            /// <summary>
            /// Returns true only for names bound as typed parameters; a null name gives false
            /// instead of failing the dictionary lookup.
            /// </summary>
            public bool IsDefined(string name)
            {
                if (name == null)
                {
                    return false;
                }
                return _owner._setters.ContainsKey(name);
            }

            public void Build()
            {
                // The SQL is assigned first, and parameters are then added in slot order 0..n-1,
                // matching the dialect's placeholder numbering.
                _statement.Sql = _owner._sql;
                for (int i = 0; i < _parameters.Length; ++ i)
                {
                    ISqlParameter p = _parameters[i];
                    // A slot is still empty only when its name was never passed to SetParameter;
                    // the error reports the slot index.
                    if (p == null)
                    {
                        throw new InvalidOperationException("The " + i + "th parameter is missing. SQL=" + _owner);
                    }
                    _dialect.AddParameter(_statement, p);
                }
            }
        }
    }
}
