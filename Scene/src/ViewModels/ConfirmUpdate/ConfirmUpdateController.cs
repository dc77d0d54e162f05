/*
 * Wires up the update-confirmation screen. The controller builds its control and view model,
 * passes itself to both as their host, and then pairs them through Initialize. It serves their
 * requests by sending URL opening to the view service and by exposing the model's local client.
 * When the view model reports that the flow is finished, that call goes up to the owning host.
 */
using Zalritia.Common;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Views.ConfirmUpdate;

namespace Scene.ViewModels.ConfirmUpdate {
    public class ConfirmUpdateController : ViewController<ConfirmUpdateViewModel, ConfirmUpdateController.IHost>, ConfirmUpdateControl.IHost, IViewHost, ConfirmUpdateViewModel.IHost {

        // view

        public interface IHost : IViewControllerHost {
            void OnFinished();
        }

        // constructor

        public ConfirmUpdateController(IHost host)
            : base(host) {
            var view = new ConfirmUpdateControl(this);
            var viewVM = new ConfirmUpdateViewModel(this);
            // Both objects must already exist before Initialize pairs them, because each one needs
            // this controller as its host.
            Initialize(view, viewVM);
        }

        public void OnFinished() {
            // call when flow finished.
            Host.OnFinished();
        }

        public IUILocalClient Client {
            get {
                return Model.ThisClient;
            }
        }

        public IRxAsyncOperation OpenUpdateUrl() {
            return ViewService.OpenUrl(PredefinedUrls.AppUpdate);
        }

        public IRxAsyncOperation OpenUrl(string url) {
            return ViewService.OpenUrl(url);
        }
    }
}
