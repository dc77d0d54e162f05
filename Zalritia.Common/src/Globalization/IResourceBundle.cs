/*
 * Declares GetString, which maps a key to a string.
 */
namespace Zalritia.Common.Globalization {
	public interface IResourceBundle {
		string GetString(string key);
	}
}
