/*
 * A flow that starts and returns its first UI element.
 */
using Scene.Mvvm;
using System.Windows;

namespace Scene.ViewModels.Initial
{
     public interface IInitialFlow : IFlow
     {
          UIElement Start();
     }
}
