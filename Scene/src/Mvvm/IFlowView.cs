/*
 * A view that attaches to a view model and later detaches.
 */
namespace Scene.Mvvm
{
     public interface IFlowView
     {
          void Attach(IViewModel viewModel);
          void Detach();
     }
}
