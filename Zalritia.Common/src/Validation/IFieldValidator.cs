/*
 * Declares Check, Validate and Convert calls on a value; the last two return an object.
 */
namespace Zalritia.Common.Validation {
	public interface IFieldValidator {
		void Check(object value);
		object Validate(object value);
		object Convert(object value);
	}
}
