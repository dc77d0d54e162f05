/*
 * A flow that exposes its root UI element.
 */
using Scene.Mvvm;
using System.Windows;

namespace Scene.ViewModels.Settings
{
     public interface ISettingsFlow : IFlow
     {
          UIElement RootView { get; }
     }
}
