/*
 * Callbacks for a popup window on content change, icon update and showing.
 */
using System.Windows.Media;

namespace Scene.Views.Popup
{
     public interface IPopupWindow
     {
          void OnContentChanged();
          void UpdateIcon(ImageSource icon);
          void OnShowing();
     }
}
