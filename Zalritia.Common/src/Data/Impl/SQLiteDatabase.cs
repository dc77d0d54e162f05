/*
 * Implements a SQLite backend that opens connections from a connection string, wraps commands in
 * statements that translate lock and corruption errors, and writes SQL with bracketed identifiers
 * and positional "?" parameters. Values are converted by ToDbValue on the way in and by
 * FromDbValue on the way out, and the two agree on storage: text for strings, money and the
 * Date/DateTime/Time formats, Int64 for integers and booleans, and a Java-time number for the
 * DateTime2 types. AddSql writes one criteria comparison and binds its value through the same
 * conversion.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Util;

namespace Zalritia.Common.Data.Impl {
	public class SQLiteDatabase : IDatabase {
		private String _connectionString;

		public SQLiteDatabase(String connectionString) {
			if (connectionString == null) throw new ArgumentNullException("connectionString");
			_connectionString = connectionString;
		}

		/// <summary>
		/// Each call opens a new SQLiteConnection that the caller owns and must dispose.
		/// </summary>
		public IDbConnection OpenConnection() {
			SQLiteConnection conn = new SQLiteConnection(_connectionString);
			conn.Open();
			return conn;
		}

		/// <summary>
		/// Appends "?" and adds a parameter to the command in the same call, so parameters must be
		/// added in the order their placeholders appear in the SQL, because unnamed placeholders
		/// are bound by position. The value goes through ToDbValue and ToDatabaseType so it is
		/// stored in the form FromDbValue reads back.
		/// </summary>
		public void AddParameter(StringBuilder sql, ISqlStatement statement, Object value, DataType type) {
			IDbCommand cmd = getCommand(statement);
			sql.Append('?');
			IDbDataParameter prm = cmd.CreateParameter();
			value = ToDbValue(value, type);
			prm.DbType = ToDatabaseType(type);
			prm.Value = value;
			cmd.Parameters.Add(prm);
		}

		/// <summary>
		/// The index and type are not used because the SQLite placeholder is positional and
		/// untyped.
		/// </summary>
		public void AddParameterPlaceHolder(StringBuilder sql, Int32 index, DataType type) {
			sql.Append('?');
		}

		/// <summary>
		/// The value is converted now, so the returned Parameter holds the stored form and can be
		/// bound later with AddParameter(statement, parameter).
		/// </summary>
		public ISqlParameter CreateParameter(Object value, DataType type) {
			return new Parameter(
				ToDatabaseType(type),
				ToDbValue(value, type)
				);
		}

		/// <summary>
		/// The cast requires a parameter made by this class's CreateParameter; any other
		/// ISqlParameter throws InvalidCastException.
		/// </summary>
		public void AddParameter(ISqlStatement statement, ISqlParameter parameter) {
			IDbCommand cmd = getCommand(statement);
			IDbDataParameter dbParam = cmd.CreateParameter();
			((Parameter)parameter).Init(dbParam);
			cmd.Parameters.Add(dbParam);
		}

		/// <summary>
		/// A name with a dot after its first character is returned as is, e.g. "t.Name" stays
		/// unchanged while "Name" becomes "[Name]"; a name starting with a dot is still bracketed.
		/// </summary>
		public String FormatColumn(String column) {
			// To handle update in joins.
			if (column.IndexOf('.') > 0) return column;
			return "[" + column + "]";
		}

		/// <summary>
		/// With alias "t" and column "Name" this yields "[t].[Name]"; a null or empty alias yields
		/// "[Name]". Dots in the column are not checked here.
		/// </summary>
		public String FormatColumn(String column, String tableAlias) {
			if (String.IsNullOrEmpty(tableAlias))
				return "[" + column + "]";
			return "[" + tableAlias + "].[" + column + "]";
		}

		/// <summary>
		/// Table names follow the single-argument column rule, so a dotted name passes through
		/// without brackets.
		/// </summary>
		public String FormatTable(String table) {
			return FormatColumn(table);
		}

		public void AddSql(StringBuilder sql, ISqlStatement statement, Criteria criteria) {
			sql.Append(FormatColumn(criteria.Column));
			Object val = criteria.Value;
			DataType type = criteria.DataType;
			// For Equal and NotEqual a null or DBNull value becomes IS NULL or IS NOT NULL with no
			// parameter, since "= NULL" matches no row in SQL; other operators continue and bind
			// DBNull.
			Boolean isNull = RxTypeUtil.IsNullOrDbNull(val);
			if (isNull) {
				switch (criteria.Operator) {
					case Criteria.Op.Equal:
						sql.Append(" IS NULL");
						return;
					case Criteria.Op.NotEqual:
						sql.Append(" IS NOT NULL");
						return;
					default:
						val = DBNull.Value;
						break;
				}
			} else if (type == DataType.Date || type == DataType.DateTime || type == DataType.Time || type == DataType.DateTime2WithTZ || type == DataType.DateTime2) {
				DateTime dt = RxTypeUtil.Convert<DateTime>(val);
				// The value is truncated to the criteria's date precision before binding.
				val = RxTypeUtil.Truncate(dt, criteria.DatePrecision);
			}
			// An unknown operator throws after the column name was already appended, leaving a
			// partial clause in the builder.
			switch (criteria.Operator) {
				case Criteria.Op.Equal:
					sql.Append(" = ");
					break;
				case Criteria.Op.NotEqual:
					sql.Append(" <> ");
					break;
				case Criteria.Op.GreaterThan:
					sql.Append(" > ");
					break;
				case Criteria.Op.GreaterEqual:
					sql.Append(" >= ");
					break;
				case Criteria.Op.LessThan:
					sql.Append(" < ");
					break;
				case Criteria.Op.LessEqual:
					sql.Append(" <= ");
					break;
				case Criteria.Op.Like:
					sql.Append(" LIKE ");
					break;
				default:
					throw new ArgumentException("Unknown operator=" + criteria.Operator);
			}
			// Binding through AddParameter stores the value in the column's stored form, e.g. a
			// Date criterion becomes "yyyyMMdd" text; such fixed-width text sorts in date order,
			// so the range operators compare correctly.
			AddParameter(sql, statement, val, type);
		}

		protected virtual DbType ToDatabaseType(DataType type) {
			if (type == DataType.String || type == DataType.NString || type == DataType.KeyString || type == DataType.NChar)
				return DbType.String;
			if (type == DataType.Bytes)
				return DbType.Binary;
			if (type == DataType.Boolean)
				return DbType.Int64; // SQLite team recommends storing booleans as integers.
			if ((type == DataType.Byte) || (type == DataType.Int16) || (type == DataType.Int32) || (type == DataType.Int64)
			    || (type == DataType.SByte))
				return DbType.Int64;
			if ((type == DataType.Double) || (type == DataType.Float))
				return DbType.Double;
			// Money is bound as text written by toFixedString, keeping exact decimal digits a
			// Double would lose; FromDbValue parses it back with Decimal.Parse.
			if (type == DataType.Money)
				return DbType.String;
			if ((type == DataType.Date) || (type == DataType.DateTime) || (type == DataType.Time))
				return DbType.String; // SQLite team recommends storing date/time as integer or string (but not SQLite date/time type)
			// These types are stored as a number (Java time), while the other date types are stored
			// as sortable text.
			if (type == DataType.DateTime2WithTZ || type == DataType.DateTime2)
				return DbType.Int64;
			// Types not listed above fall back to the DataType's own ToDbType mapping.
			return type.ToDbType();
		}

		/// <summary>
		/// First dispatches on the runtime type SQLite returned (String, Int64, byte[], Double) for
		/// direct casts; any pair not handled there, DBNull included, falls through to the generic
		/// conversion below.
		/// </summary>
		public Object FromDbValue(Object value, DataType type) {
			if (value == null)
				return null;
			if (value is String) {
				String str = (String)value;
				if (type == DataType.String || type == DataType.NString || type == DataType.KeyString || type == DataType.NChar)
					return str;
				if (type == DataType.Money)
					return Decimal.Parse(str, CultureInfo.InvariantCulture);
				if (type == DataType.Date)
					return getDate(str);
				if (type == DataType.DateTime)
					return getDateTime(str);
				if (type == DataType.Time)
					return getTime(str);
			} else if (value is Int64) {
				Int64 i = (Int64)value;
				if (type == DataType.Boolean) return i > 0;
				// Checked casts throw OverflowException instead of wrapping when the stored number
				// does not fit, e.g. 300 read as Byte.
				if (type == DataType.Byte) return checked((Byte)i);
				if (type == DataType.Int16) return checked((Int16)i);
				if (type == DataType.Int32) return checked((Int32)i);
				if (type == DataType.Int64) return i;
				if (type == DataType.SByte) return checked((SByte)i);
				if (type == DataType.Double) return (Double)i;
				if (type == DataType.Float) return (Single)i;
				if (type == DataType.DateTime2WithTZ || type == DataType.DateTime2) return getDateTime2(i);
			} else if (value is Byte[]) {
				if (type == DataType.Bytes)
					return (Byte[])value;
			} else if (value is Double) {
				Double d = (Double)value;
				if (type == DataType.Boolean) return d > 0;
				// Converting a Double to an integer type drops the fraction toward zero, e.g. 2.7
				// read as Int32 gives 2; out-of-range values throw OverflowException.
				if (type == DataType.Byte) return checked((Byte)d);
				if (type == DataType.Int16) return checked((Int16)d);
				if (type == DataType.Int32) return checked((Int32)d);
				if (type == DataType.Int64) return checked((Int64)d);
				if (type == DataType.SByte) return checked((SByte)d);
				if (type == DataType.Double) return d;
				if (type == DataType.Float) return (Single)d;
			}
			// DBNull matches none of the typed branches above and is returned here as null.
			if (Convert.IsDBNull(value)) return null;
			// A type that matches no branch below is returned unchanged.
			Object newVal = value;
			if (type == DataType.String || type == DataType.NString || type == DataType.KeyString || type == DataType.NChar)
				newVal = RxTypeUtil.Convert<String>(value);
			else if (type == DataType.Bytes)
				newVal = RxTypeUtil.Convert<Byte[]>(value);
			else if (type == DataType.Boolean)
				newVal = RxTypeUtil.Convert<Int32>(value) != 0;
			else if (type == DataType.Byte)
				newVal = RxTypeUtil.Convert<Byte>(value);
			else if (type == DataType.Int16)
				newVal = RxTypeUtil.Convert<Int16>(value);
			else if (type == DataType.Int32)
				newVal = RxTypeUtil.Convert<Int32>(value);
			else if (type == DataType.Int64)
				newVal = RxTypeUtil.Convert<Int64>(value);
			else if (type == DataType.SByte)
				newVal = RxTypeUtil.Convert<SByte>(value);
			else if (type == DataType.Double)
				newVal = RxTypeUtil.Convert<Double>(value);
			else if (type == DataType.Float)
				newVal = RxTypeUtil.Convert<Single>(value);
			else if (type == DataType.Money)
				newVal = Decimal.Parse(RxTypeUtil.Convert<String>(value), CultureInfo.InvariantCulture);
			else if (type == DataType.Date)
				newVal = getDate(RxTypeUtil.Convert<String>(value));
			else if (type == DataType.DateTime)
				newVal = getDateTime(RxTypeUtil.Convert<String>(value));
			else if (type == DataType.Time)
				newVal = getTime(RxTypeUtil.Convert<String>(value));
			else if (type == DataType.DateTime2WithTZ || type == DataType.DateTime2)
				newVal = getDateTime2(RxTypeUtil.Convert<Int64>(value));
			return newVal;
		}

		/// <summary>
		/// Only a time of day is parsed, so the date part of the result is the current local date.
		/// ParseExact throws FormatException when the text is not exactly in the format ToDbValue
		/// writes, e.g. an 8-digit Date value read as DateTime.
		/// </summary>
		private static Object getTime(String s) {
			return DateTime.ParseExact(s, "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
		}

		private static Object getDateTime(String s) {
			return DateTime.ParseExact(s, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
		}

		private static Object getDate(String s) {
			return DateTime.ParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
		}

		/// <summary>
		/// The stored Java-time number is turned into a DateTime with local kind, whatever kind was
		/// written.
		/// </summary>
		private static Object getDateTime2(Int64 l) {
			return RxTypeUtil.FromJavaTime(l).ToLocalTime();
		}

		private static Object getDateTimeOffset(Int64 l) {
			return new DateTimeOffset(RxTypeUtil.FromJavaTime(l).ToLocalTime());
		}

		/// <summary>
		/// Finds the fewest decimals, from 0 to 9, for which d times ten to that power is whole,
		/// and formats with "F" and that count; e.g. 12.50 is not whole, 125 is, so the format is
		/// "F1" and the text is "12.5". If no count up to 9 fits, the format stays null and the
		/// general format is used.
		/// </summary>
		private String toFixedString(Decimal d) {
			String str = null;
			Decimal dt = d;
			for (int i = 0; i < 10; i++) {
				if (dt == Decimal.Truncate(dt)) {
					str = "F" + i;
					break;
				}
				dt *= 10;
			}
			return d.ToString(str, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Null and DBNull become DBNull.Value. Booleans become 1 or 0, all integer types widen to
		/// Int64, Float widens to Double, and dates become fixed-width digit text. Types not listed
		/// pass through unchanged.
		/// </summary>
		public Object ToDbValue(Object value, DataType type) {
			if (RxTypeUtil.IsNullOrDbNull(value)) return DBNull.Value;
			Object newVal = value;
			if (type == DataType.String || type == DataType.NString || type == DataType.KeyString || type == DataType.NChar)
				newVal = RxTypeUtil.Convert<String>(value);
			else if (type == DataType.Bytes)
				newVal = RxTypeUtil.Convert<Byte[]>(value);
			else if (type == DataType.Boolean)
				newVal = RxTypeUtil.Convert<Boolean>(value) ? 1 : 0;
			else if ((type == DataType.Byte) || (type == DataType.Int16) || (type == DataType.Int32) || (type == DataType.Int64)
			         || (type == DataType.SByte))
				newVal = RxTypeUtil.Convert<Int64>(value);
			else if ((type == DataType.Double) || (type == DataType.Float))
				newVal = RxTypeUtil.Convert<Double>(value);
			else if (type == DataType.Money)
				newVal = toFixedString(RxTypeUtil.Convert<Decimal>(value));
			else if (type == DataType.Date)
				newVal = RxTypeUtil.Convert<DateTime>(value).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
			else if (type == DataType.DateTime)
				newVal = RxTypeUtil.Convert<DateTime>(value).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
			else if (type == DataType.Time)
				newVal = RxTypeUtil.Convert<DateTime>(value).ToString("HHmmss", CultureInfo.InvariantCulture);
			else if (type == DataType.DateTime2WithTZ || type == DataType.DateTime2)
				newVal = RxTypeUtil.ToJavaTime(RxTypeUtil.Convert<DateTime>(value));
			return newVal;
		}

		/// <summary>
		/// Overwrites the statement's command text, without using the column, and returns the rowid
		/// of the last successful insert on the command's connection, so it must run on the same
		/// connection right after the insert.
		/// </summary>
		public Object GetInsertedValue(ISqlStatement statement, IColumnSchema column) {
			IDbCommand cmd = getCommand(statement);
			cmd.CommandText = "SELECT last_insert_rowid()";
			return cmd.ExecuteScalar();
		}

		/// <summary>
		/// Only statements made by CreateStatement work here; any other ISqlStatement throws
		/// InvalidCastException.
		/// </summary>
		private IDbCommand getCommand(ISqlStatement statement) {
			if (statement == null) throw new ArgumentNullException("statement");
			return ((SqlStatement)statement).Command;
		}

		public ISqlStatement CreateStatement(IDbCommand command, Boolean readOnly) {
			if (command == null) throw new ArgumentNullException("command");
			return new SqlStatement(this, command, readOnly);
		}

		/// <summary>
		/// Returns null for exceptions that are not from SQLite and for unmapped result codes, so
		/// callers rethrow the original. Mapped cases keep the SQLite exception as the inner
		/// exception.
		/// </summary>
		public Exception TranslateException(Exception exception) {
			SQLiteException e = exception as SQLiteException;
			if (e == null) return null;
			switch (e.ResultCode) {
				case SQLiteErrorCode.Busy: // The database file is locked
				case SQLiteErrorCode.Locked: // A table in the database is locked
					return new LockTimeoutException(exception.Message, e);
				case SQLiteErrorCode.Corrupt: // The database disk image is malformed
				case SQLiteErrorCode.NotADb: // File opened that is not a database file
					return new DbCorruptedException(exception.Message, e);
			}
			return null;
		}

		/// <summary>
		/// Wraps one command for a single connection; every execute method routes failures through
		/// the owner's TranslateException.
		/// </summary>
		protected class SqlStatement : ISqlStatement {
			private SQLiteDatabase _owner;

			public IDbCommand Command { get; private set; }

			protected Boolean ReadOnly { get; private set; }

			public SqlStatement(SQLiteDatabase owner, IDbCommand command, Boolean readOnly) {
				_owner = owner;
				Command = command;
				ReadOnly = readOnly;
			}

			public String Sql {
				get { return Command.CommandText; }
				set { Command.CommandText = value; }
			}

			public IDataReader ExecuteReader() {
				try {
					return Command.ExecuteReader();
				} catch (Exception e) {
					Exception newEx = _owner.TranslateException(e);
					if (newEx != null) throw newEx;
					// A bare throw keeps the original stack trace when no translation applies.
					throw;
				}
			}

			public Object ExecuteScalar() {
				try {
					return Command.ExecuteScalar();
				} catch (Exception e) {
					Exception newEx = _owner.TranslateException(e);
					if (newEx != null) throw newEx;
					throw;
				}
			}

			public Int32 ExecuteNonQuery() {
				// Only ExecuteNonQuery checks the read-only flag, and it does so before reaching
				// SQLite.
				if (ReadOnly) throw new InvalidOperationException("read only");
				try {
					return Command.ExecuteNonQuery();
				} catch (Exception e) {
					Exception newEx = _owner.TranslateException(e);
					if (newEx != null) throw newEx;
					throw;
				}
			}

			/// <summary>
			/// Disposes only the command; the connection is left to its owner.
			/// </summary>
			public void Dispose() {
				Command.Dispose();
			}

			/// <summary>
			/// Clears both text and parameters so the statement can be reused; leftover parameters
			/// would shift the positional binding of the next query.
			/// </summary>
			public void Reset() {
				Command.CommandText = "";
				Command.Parameters.Clear();
			}
		}

		/// <summary>
		/// Holds a DbType and an already converted value, which Init copies onto a provider
		/// parameter; ToString shows both for diagnostics.
		/// </summary>
		private class Parameter : ISqlParameter {
			private DbType _type;
			private Object _value;

			public Parameter(DbType type, Object value) {
				_type = type;
				_value = value;
			}

			public void Init(IDbDataParameter p) {
				p.DbType = _type;
				p.Value = _value;
			}

			public override String ToString() {
				return "Parameter[type=" + _type + ", value=" + _value + "]";
			}
		}
	}
}
