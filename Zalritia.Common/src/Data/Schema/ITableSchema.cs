/*
 * Declares a table's name with its full, key and row-version column collections.
 */
namespace Zalritia.Common.Data.Schema {
	public interface ITableSchema {
		string Name { get; }

		IColumnCollection Columns { get; }
		IColumnCollection KeyColumns { get; }
		IColumnCollection RowVersionColumns { get; }
	}
}
