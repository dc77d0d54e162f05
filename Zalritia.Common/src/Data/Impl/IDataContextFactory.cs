/*
 * Contracts behind a data context: a factory that creates contexts, a database that pairs an SQL
 * dialect with opening connections, wrapping commands and translating exceptions, and a
 * property-to-column name mapper.
 */
using System;
using System.Data;
using Zalritia.Common.Data.Sql;

namespace Zalritia.Common.Data.Impl {
	public interface IDataContextFactory {
		IDataContext Create();
	}

	public interface IDatabase : ISqlDialect {
		IDbConnection OpenConnection();
		ISqlStatement CreateStatement(IDbCommand command, Boolean readOnly);
		Exception TranslateException(Exception exception);
	}

	public interface ITablePropertyMapper {
		String ColumnNameByProperty(String property);
	}
}
