/*
 * Runtime UI calls: show a message either asynchronously or blocking, and start a boot upgrade and
 * report its status.
 */
using Scene.Mvvm.View;

namespace Scene.Runtime
{
     public interface ISceneRuntimeUIService
     {
          void ShowMessageAsync(string caption, string message, AlertDialogIcon icon);
          void ShowMessageAndWait(string caption, string message, AlertDialogIcon icon);
          void BeginBootUpgrade();
          void UpdateBootUpgradeStatus(string statusMessage);
     }
}
