/*
 * A scene that exposes its UI element and a view model object.
 */
using System.Windows;

namespace Scene.Mvvm
{
     public interface IViewController : IScene
     {
          UIElement View { get; }

          object ViewModel { get; }
     }
}
