/*
 * Renders SQL text with $name$ placeholders directly onto one statement. Each SqlBuilder binds
 * placeholder names to a parameter value, a fragment or literal text, and Build walks the shared
 * tokens, adding statement parameters through the dialect as it writes. Nothing is precomputed
 * beyond tokenizing: fragments are rendered on every Build, and a name used several times has its
 * value rendered once per occurrence.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zalritia.Common.Data.Sql
{
    [Serializable]
    public class NativeSql
    {
        /// <summary>
        /// The text is parsed once, here; SqlToken.Tokenize throws when a $ has no closing partner.
        /// </summary>
        private readonly IList<SqlToken> _parts;

        public NativeSql(string sql)
        {
            if (sql == null)
            {
                throw new ArgumentNullException("sql");
            }
            _parts = SqlToken.Tokenize(sql);
        }

        public override string ToString()
        {
            StringBuilder buff = new StringBuilder();
            foreach (SqlToken token in _parts)
            {
                buff.Append(token);
            }
            return buff.ToString();
        }

        public ISqlBuilder CreateBuilder(ISqlStatement statement, ISqlDialect dialect)
        {
            if (statement == null)
            {
                throw new ArgumentNullException("statement");
            }
            if (dialect == null)
            {
                throw new ArgumentNullException("dialect");
            }
            statement.Reset();
            return new SqlBuilder(this, statement, dialect);
        }

        /// <summary>
        /// A bound placeholder that writes its SQL and may add parameters to the statement.
        /// </summary>
        private interface ISqlValue
        {
            void AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect);
        }

        [Serializable]
        private class TextSqlValue : ISqlValue
        {
            private string _text;

            public TextSqlValue(string text)
            {
                _text = text;
            }

            public void AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect)
            {
                sql.Append(_text);
            }

            public override string ToString()
            {
                return _text;
            }
        }

        [Serializable]
        private class ParameterSqlValue : ISqlValue
        {
            private object _value;
            private DataType _type;

            public ParameterSqlValue(object value, DataType type)
            {
                _value = value;
                _type = type;
            }

            public void AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect)
            {
                // The parameter is added where it occurs, so the statement's parameter order
                // follows the text order.
                dialect.AddParameter(sql, statement, _value, _type);
            }
            public override string ToString()
            {
                return _value == null ? null : _value.ToString();
            }
        }

        [Serializable]
        private class FragmentSqlValue : ISqlValue
        {
            private ISqlFragment _sql;

            public FragmentSqlValue(ISqlFragment sql)
            {
                _sql = sql;
            }

            public void AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect)
            {
                // Fragments are rendered at Build time with the statement, so they can add their
                // own parameters.
                _sql.AddSql(sql, statement, dialect);
            }
            public override string ToString()
            {
                return _sql.ToString();
            }
        }

        [Serializable]
        private class SqlBuilder : ISqlBuilder
        {
            private NativeSql _owner;
            private ISqlStatement _statement;
            private ISqlDialect _dialect;

            /// <summary>
            /// Each builder has its own bindings, keyed by every distinct placeholder name; a value
            /// is null until that name is bound.
            /// </summary>
            private IDictionary<string, ISqlValue> _values = new Dictionary<string, ISqlValue>();

            public SqlBuilder(NativeSql owner, ISqlStatement statement, ISqlDialect dialect)
            {
                _owner = owner;
                _statement = statement;
                _dialect = dialect;
                foreach (SqlToken token in _owner._parts)
                {
                    if (token.IsParameter)
                    {
                        _values[token.Text] = null;
                    }
                }
            }

            public ISqlBuilder SetParameter(string name, object value, DataType type)
            {
                validateParam(name);
                _values[name] = new ParameterSqlValue(value, type);
                return this;
            }

            public ISqlBuilder SetSql(string name, ISqlFragment fragment)
            {
                validateParam(name);
                if (fragment == null)
                {
                    throw new ArgumentNullException("fragment");
                }
                _values[name] = new FragmentSqlValue(fragment);
                return this;
            }

            public ISqlBuilder SetText(string name, string text)
            {
                validateParam(name);
                // A null text becomes an empty string, so the placeholder disappears from the
                // output.
                _values[name] = new TextSqlValue(text ?? string.Empty);
                return this;
            }

            /// <summary>
            /// Applies the same rules as Compiler: the name must occur in the text and may be bound
            /// only once per builder.
            /// </summary>
            private void validateParam(string name)
            {
                if (name == null)
                {
                    throw new ArgumentNullException("name");
                }
                ISqlValue value;
                if (!_values.TryGetValue(name, out value))
                {
                    throw new InvalidOperationException(name + " doesn't exist. Sql=" + _owner);
                }
                if (value != null)
                {
                    throw new InvalidOperationException(name + " has already been registered. current=" + value + ". sql=" + _owner);
                }
            }

            /// <summary>
            /// Returns true for any placeholder name in the text, bound or not; CompiledSql's
            /// IsDefined counts only typed parameters.
            /// </summary>
            public bool IsDefined(string name)
            {
                if (name == null)
                {
                    return false;
                }
                return _values.ContainsKey(name);
            }

            public void Build()
            {
                StringBuilder buff = new StringBuilder();
                foreach (SqlToken part in _owner._parts)
                {
                    if (part.IsParameter)
                    {
                        ISqlValue val = _values[part.Text];
                        // Unbound names are reported here, during rendering, instead of in a check
                        // before rendering begins.
                        if (val == null)
                        {
                            throw new InvalidOperationException("Please specify " + part.Text + ". sql=" + _owner);
                        }
                        val.AddSql(buff, _statement, _dialect);
                    }
                    else
                    {
                        buff.Append(part.Text);
                    }
                }
                // Sql is assigned only after every placeholder has been rendered.
                _statement.Sql = buff.ToString();
            }
        }
    }
}
