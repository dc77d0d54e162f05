using System.Globalization;
using Zalritia.Common.Globalization;

// No [assembly: LocalizableResource(typeof(ModelNet40Resources))] here: Boot/AddResourcesTask
// registers an instance itself, and it also registers this assembly (the runtime's resource
// assembly), so the attribute would make SetCulture run twice.

namespace Scene.Resources {
	/// <summary>
	/// Switches the culture of ModelNet40Texts.
	/// </summary>
	public class ModelNet40Resources : ILocalizableResource {

		public void SetCulture(CultureInfo c) {
			ModelNet40Texts.Culture = c;
		}
	}
}
