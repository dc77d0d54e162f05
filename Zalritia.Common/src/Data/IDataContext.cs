/*
 * Declares the data access contract: explicit transactions (read-only or writable), schema-driven
 * row operations that read and write object properties through an accessor, and a callback that
 * receives a statement and dialect for hand-written SQL. ISqlStatement wraps one command whose SQL
 * text can be set, reset and run as a reader, a scalar or a non-query.
 */
using System;
using System.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;

namespace Zalritia.Common.Data {
	public interface IDataContext : IDisposable {
		void BeginReadOnlyTransaction();
		void EndReadOnlyTransaction();
		void BeginTransaction();
		void CommitTransaction();
		void RollbackTransaction();

		Boolean IsInTransaction { get; }

		Boolean Load(ITableSchema schema, IPropertyAccessor obj, params Object[] keys);
		void Insert(ITableSchema schema, IPropertyAccessor newValues);
		void Update(ITableSchema schema, IPropertyAccessor newValues, IPropertyAccessor orgValues, Boolean updateCheck, Boolean setAutoValues);
		void Delete(ITableSchema schema, IPropertyAccessor orgValues, Boolean updateCheck);
		TRet Execute<TRet>(Func<ISqlStatement, ISqlDialect, TRet> action);
		Boolean IsModified(ITableSchema schema, IPropertyAccessor newValues, IPropertyAccessor orgValues, Boolean skipMissing);
	}

	public interface ISqlStatement : IDisposable {
		String Sql { get; set; }
		void Reset();
		IDataReader ExecuteReader();
		Object ExecuteScalar();
		Int32 ExecuteNonQuery();
	}
}
