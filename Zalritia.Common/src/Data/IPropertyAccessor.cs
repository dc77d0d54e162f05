/*
 * Declares name-based property access: try-get, try-set and the list of property names.
 */
using System.Collections.Generic;

namespace Zalritia.Common.Data {
	public interface IPropertyAccessor {
		bool TryGetValue(string name, out object value);
		bool TrySetValue(string name, object value);
		IEnumerable<string> PropertyNames { get; }
	}
}
