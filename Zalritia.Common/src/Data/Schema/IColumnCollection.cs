/*
 * Declares an enumerable set of column schemas with a count and lookup by index or name.
 */
using System.Collections.Generic;

namespace Zalritia.Common.Data.Schema {
	public interface IColumnCollection : IEnumerable<IColumnSchema> {
		int Count { get; }
		IColumnSchema this[int index] { get; }
		IColumnSchema this[string name] { get; }
	}
}
