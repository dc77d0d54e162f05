/*
 * Builds an UpgradingView and an UpgradingViewModel and hands both to Initialize; this controller
 * adds no host callbacks of its own.
 */
using Scene.Mvvm.Flow;
using Scene.Views.Boot;

namespace Scene.ViewModels.Boot
{
    public class UpgradingController : ViewController<UpgradingViewModel, IViewControllerHost>
    {
        public UpgradingController(IViewControllerHost host)
            : base(host)
        {
            var view = new UpgradingView();
            var model = new UpgradingViewModel();
            Initialize(view, model);
        }
    }
}
