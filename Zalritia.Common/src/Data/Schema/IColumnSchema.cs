/*
 * Declares a column's name, data type, nullability, auto-increment and read-only flags, and its
 * value generator.
 */
namespace Zalritia.Common.Data.Schema {
	public interface IColumnSchema {
		string Name { get; }

		DataType DataType { get; }
		bool Nullable { get; }

		bool AutoIncrement { get; }

		bool IsReadOnly { get; }

		IAutoValueGenerator ValueGenerator { get; }
	}
}
