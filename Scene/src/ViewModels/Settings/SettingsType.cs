/*
 * The kinds of settings page, with Unknown as a fallback.
 */
namespace Scene.ViewModels.Settings
{
     public enum SettingsType
     {
          Account,
          Misc,
          Unknown
     }
}
