/*
 * Controller for the new-account popup. It creates the popup view and view model with itself as
 * host for both. When asked, it opens the predefined new-account URL through the host's view
 * service, and it passes completion up to its own host.
 */
using System.Windows;
using Zalritia.Common;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Views.Initial.Login.AboutNewAccount;

namespace Scene.ViewModels.Initial.Login.AboutNewAccount
{
    // 新規アカウント発行コントローラ
    public class AboutNewAccountController : ViewController<AboutNewAccountViewModel, AboutNewAccountController.IHost>, AboutNewAccountPopup.IHost, AboutNewAccountViewModel.IHost
    {
        public AboutNewAccountController(IHost host)
            : base(host)
        {
            // インスタンスを作成する
            var view = new AboutNewAccountPopup(this);
            var viewModel = new AboutNewAccountViewModel(this);

            // 初期化する
            Initialize(view, viewModel);
        }

        public IRxAsyncOperation ShowNewAccount()
        {
            // The open operation is returned so the view model can close the popup once it
            // completes.
            return Host.ViewService.OpenUrl(PredefinedUrls.NewAccount);
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        public new interface IHost : IViewControllerHost
        {
            void OnFinished();
        }
    }
}
