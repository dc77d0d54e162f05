/*
 * Declares the field names and a lookup of a field's validator by name.
 */
using System.Collections.Generic;

namespace Zalritia.Common.Validation {
	public interface IValidatorCollection {
		IEnumerable<string> Fields { get; }

		IFieldValidator this[string name] { get; }
	}
}
