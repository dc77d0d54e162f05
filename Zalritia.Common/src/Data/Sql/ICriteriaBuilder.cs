/*
 * Contracts for building a criteria object from property values and for filling named parameters
 * of compiled SQL.
 */
using System;

namespace Zalritia.Common.Data.Sql {
	public interface ICriteriaBuilder {
		ICriteria Build(IPropertyAccessor inputs);
	}

	public interface ICompiledSqlBuilder {
		Boolean IsDefined(String name);
		ICompiledSqlBuilder SetParameter(String name, Object value);
		void Build();
	}
}
