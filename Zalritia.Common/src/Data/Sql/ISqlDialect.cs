/*
 * Dialect contract that separates SQL text from binding: implementations append identifiers and
 * placeholders to a StringBuilder while attaching the matching values to the statement's command,
 * and convert values read from the database back according to a DataType.
 */
using System;
using System.Text;
using Zalritia.Common.Data.Schema;

namespace Zalritia.Common.Data.Sql {
	public interface ISqlDialect {
		void AddParameter(StringBuilder sql, ISqlStatement statement, Object value, DataType type);
		ISqlParameter CreateParameter(Object value, DataType type);
		void AddParameterPlaceHolder(StringBuilder sql, Int32 index, DataType type);
		void AddParameter(ISqlStatement statement, ISqlParameter parameter);
		String FormatColumn(String column);
		String FormatColumn(String column, String tableAlias);
		String FormatTable(String table);
		void AddSql(StringBuilder sql, ISqlStatement statement, Criteria criteria);
		Object FromDbValue(Object value, DataType type);
		Object GetInsertedValue(ISqlStatement statement, IColumnSchema column);
	}
}
