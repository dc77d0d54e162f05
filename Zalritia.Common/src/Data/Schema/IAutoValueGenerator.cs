/*
 * Declares generated values for insert, and for update with or without the original value.
 */
namespace Zalritia.Common.Data.Schema {
	public interface IAutoValueGenerator {
		object GetInsertValue();
		object GetUpdateValue(object orgValue);
		object GetUpdateValue();
	}
}
