/*
 * Looks up a table schema and a column mapper by CLR type, and a property accessor for an object
 * instance.
 */
using System;
using Zalritia.Common.Data.Schema;

namespace Zalritia.Common.Data.Impl {
	public interface ITableSchemaRegistry {
		ITableSchema GetTable(Type type);
		ITablePropertyMapper GetPropertyMapper(Type type);
		IPropertyAccessor GetAccessor(Object instance);
	}
}
