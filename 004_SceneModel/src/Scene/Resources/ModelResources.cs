using Zalritia.Common.Globalization;

namespace Scene.Resources {
	/// <summary>
	/// Switches both resource classes together, so model and validation messages always share one
	/// culture.
	/// </summary>
	public class ModelResources : ILocalizableResource {

		public void SetCulture(System.Globalization.CultureInfo c) {
			ModelTexts.Culture = c;
			ValidationTexts.Culture = c;
		}
	}
}
