/*
 * Connects the About screen: it creates AboutView and AboutViewModel, passes itself to both as
 * their host, and hands both to Initialize. Account and Client are read from the view model's
 * Account and ThisClient. Exit and ShowLegal requests are passed on to this controller's own host,
 * which in this program is AboutFlow.
 */
using Scene.Mvvm.Flow;
using Scene.Views.About;
using Scene.Mvvm.View;
using Scene.Model.UI;

namespace Scene.ViewModels.About
{
    public class AboutController : ViewController<AboutViewModel, AboutController.IHost>, AboutView.IHost , AboutViewModel.IHost
    {
        public AboutController(IHost host)
            : base(host) {
            var view = new AboutView(this);
            var model = new AboutViewModel(this);
            // View and model exist only after the constructor has built both, and Initialize
            // receives them together.
            Initialize(view, model);
        }

        /// <summary>
        /// Gets the Site application's account.
        /// </summary>
        public IUIAccount Account {
            get {
                // AboutViewModel.Version reads Client through this controller, so that value also
                // comes from the view model's ThisClient.
                return Model.Account;
            }
        }

        /// <summary>
        /// Gets a <see cref="IUILocalClient"/> for this client.
        /// </summary>
        public IUILocalClient Client {
            get {
                return Model.ThisClient;
            }
        }

        /// <summary>
        /// Exits this about flow.
        /// </summary>
        public void Exit() {
            // Exit from the view model ends up here and is reported upward as OnFinished.
            Host.OnFinished();
        }

        public Zalritia.Common.IRxAsyncOperation ShowLegal() {
            return Host.ShowLegal();
        }

        public interface IHost : IViewControllerHost
        {
            void OnFinished();
            Zalritia.Common.IRxAsyncOperation ShowLegal();
        }
    }
}
