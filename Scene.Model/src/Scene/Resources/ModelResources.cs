/*
 * Maps ValidationTexts to the name Validation and registers ModelResources, whose SetCulture moves
 * both generated text classes to one culture.
 */
using Zalritia.Common.Globalization;

// define resource mapping
[assembly: ResourceMapping(typeof(Scene.Resources.ValidationTexts), "Validation")]
[assembly: LocalizableResource(typeof(Scene.Resources.ModelResources))]

namespace Scene.Resources {
	public class ModelResources : ILocalizableResource {

		public void SetCulture(System.Globalization.CultureInfo c) {
			ModelTexts.Culture = c;
			ValidationTexts.Culture = c;
		}
	}
}
