/*
 * Gives access to the view service of whatever implements it.
 */
namespace Scene.Mvvm.View
{
     public interface IViewHost
     {
          IViewService ViewService { get; }
     }
}
