/*
 * Declares SetCulture, which hands a CultureInfo to a resource.
 */
using System.Globalization;

namespace Zalritia.Common.Globalization {
	public interface ILocalizableResource {
		void SetCulture(CultureInfo culture);
	}
}
