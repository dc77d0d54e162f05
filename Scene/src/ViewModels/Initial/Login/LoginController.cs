/*
 * Controller for the login page. It builds the login view and view model with itself as the view
 * model's host, and turns their requests into host calls. A forgotten password opens a predefined
 * URL, a new account asks the host to show its popup, and a successful login is reported upward.
 * The account comes from the model.
 */
using System.Windows;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.ViewModels.Initial.Login.AboutNewAccount;
using Scene.Views.Initial.Login;

namespace Scene.ViewModels.Initial.Login
{
    // ログインコントローラ
    public class LoginController : ViewController<LoginViewModel, LoginController.IHost>, LoginViewModel.IHost
    {
        public LoginController(IHost host)
            : base(host)
        {
            // インスタンスを作成する
            var view = new LoginView(this);
            var viewModel = new LoginViewModel(this);

            // 初期化する
            Initialize(view, viewModel);
        }

        public void OnLoginSucceeded()
        {
            Host.OnLoginSucceeded();
        }

        public IRxAsyncOperation ShowForgetPassword()
        {
            return Host.ViewService.OpenUrl(PredefinedUrls.ForgetPassword);
        }

        public void ShowNewAccount()
        {
            Host.ShowAboutNewAccount();
        }

        LoginViewModel.IView LoginViewModel.IHost.View
        {
            // Explicit implementation that casts the base View to LoginView, the type passed to
            // Initialize in the constructor, so the view model can read the password held by the
            // view.
            get { return (LoginView) View; }
        }

        public IUIAccount Account
        {
            get { return Model.Account; }
        }

        public new interface IHost : IViewControllerHost
        {
            void ShowAboutNewAccount();

            void OnLoginSucceeded();
        }
    }
}
