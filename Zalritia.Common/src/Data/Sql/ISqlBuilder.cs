/*
 * Builds SQL whose named slots take typed parameters, SQL fragments or raw text; the setters
 * return the builder for chaining.
 */
using System;

namespace Zalritia.Common.Data.Sql {
	public interface ISqlBuilder {
		Boolean IsDefined(String name);
		ISqlBuilder SetParameter(String name, Object value, DataType type);
		ISqlBuilder SetSql(String name, ISqlFragment fragment);
		ISqlBuilder SetText(String name, String text);
		void Build();
	}
}
