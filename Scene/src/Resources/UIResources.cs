/*
 * Points the generated UI text resources at the chosen culture.
 */
using Zalritia.Common.Globalization;
using System.Globalization;

namespace Scene.Resources
{
	internal class UIResources : ILocalizableResource
	{
		public void SetCulture(CultureInfo c)
		{
			UITexts.Culture = c;
		}
	}
}
