/*
 * Initializes a popup window's view with a view service.
 */
using Scene.Mvvm.View;

namespace Scene.Views.Popup
{
     public interface IPopupWindowView
     {
          void Init(IViewService viewService);
     }
}
