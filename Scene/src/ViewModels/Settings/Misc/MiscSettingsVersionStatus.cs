/*
 * The states reported for the program's version check.
 */
namespace Scene.ViewModels.Settings.Misc
{
     public enum MiscSettingsVersionStatus
     {
          Unknown,
          Checking,
          LatestVersion,
          UpdateAvailable,
     }
}
