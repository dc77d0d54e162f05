/*
 * Pieces of SQL that append themselves to a builder: ISqlFragment may also bind parameters on the
 * statement, while ISqlTextFragment writes only text.
 */
using System;
using System.Text;

namespace Zalritia.Common.Data.Sql {
	public interface ISqlFragment {
		Boolean IsEmpty { get; }
		void AddSql(StringBuilder sql, ISqlStatement statement, ISqlDialect dialect);
		String ToString();
	}

	public interface ISqlTextFragment {
		Boolean IsEmpty { get; }
		void AddSql(StringBuilder sql, ISqlDialect dialect);
		String ToString();
	}
}
