/*
 * Controller for the activation-code page. It builds the view and view model and passes itself to
 * both as their host, then relays their requests outward. Page completion goes to its own host,
 * the local client comes from the model, and URL opening goes through the host's view service.
 */
using System.Windows;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Runtime;
using Scene.ViewModels.Initial.Login;
using Scene.Views.Initial.ActivationCode;


namespace Scene.ViewModels.Initial.ActivationCode
{
    // アクティベーションコードコントローラ
    public class ActivationCodeController : ViewController<ActivationCodeViewModel, ActivationCodeController.IHost>, ActivationCodeView.IHost, ActivationCodeViewModel.IHost
    {
        public ActivationCodeController(IHost host)
            : base(host)
        {
            // インスタンスを作成する
            var view = new ActivationCodeView(this);
            var viewModel = new ActivationCodeViewModel(this);

            // 初期化する
            Initialize(view, viewModel);
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        public IUILocalClient Client
        {
            get { return Model.ThisClient; }
        }

        public IRxAsyncOperation ShowActivationCode()
        {
            // Opens the predefined activation-code URL through the host's view service with the
            // given argument array, and returns that operation so the caller can follow its
            // completion.
            return Host.ViewService.OpenUrl(PredefinedUrls.ActivationCode, new string[] { "lic", null });
        }

        public new interface IHost : IViewControllerHost
        {
            void OnFinished();
        }
    }
}
