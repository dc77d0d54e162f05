/*
 * The states in which an import source's status can be displayed.
 */
using Scene.Mvvm;
using Scene.Model;
using Scene.Mvvm.View;

namespace Scene.ViewModels.Main
{
     public enum ImportSourceStatusDisplayMode
     {
          Text,
          Error,
          Synchronizing,
          Busy,
          Completed
     }
}
