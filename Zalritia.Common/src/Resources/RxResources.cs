/*
 * Registers RxTexts in ResourceRegistry under "zalritia.common", matched without regard to case,
 * and marks RxResources localizable, so ResourceRegistry.SetCulture reaches RxTexts.Culture.
 */
using Zalritia.Common.Globalization;
using System.Globalization;

// define resource mapping
#region Specified by hand
[assembly: ResourceMapping(typeof(Zalritia.Common.Resources.RxTexts), "zalritia.common")]
[assembly: LocalizableResource(typeof(Zalritia.Common.Resources.RxResources))]
#endregion

namespace Zalritia.Common.Resources {

  /// <summary>
  /// localizable resources.
  /// </summary>
  public class RxResources : ILocalizableResource {
    public void SetCulture(CultureInfo c) {
      RxTexts.Culture = c;
    }
  }
}
