/*
 * Wires the reauthentication control and view model, and acts as host to both. The view model gets
 * its typed view and the account through this controller. Forgot-password opens a predefined URL
 * through the host's view service, and OnFinished is forwarded to the owning host.
 */
using Scene.Mvvm.Flow;
using Zalritia.Common;
using Scene.Model.UI;
using System.Windows;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Mvvm.Commands;
using Zalritia.Common.Util;
using Scene.Resources;
using Scene.Views.Reauth;

namespace Scene.ViewModels.Reauth
{
    public class ReauthController : ViewController<ReauthViewModel, ReauthController.IHost>, 
        ReauthControl.IHost, ReauthViewModel.IHost
    {
        public interface IHost : IViewControllerHost
        {
            void OnFinished();
        }

        public ReauthController(IHost host) : base(host)
        {
            // ReauthViewModel's constructor already reads Account, which reads Model, so Model
            // must be usable before Initialize runs.
            var v = new ReauthControl(this);
            var m = new ReauthViewModel(this);
            Initialize(v, m);
        }

        public IRxAsyncOperation ShowForgetPassword()
        {
            return Host.ViewService.OpenUrl(PredefinedUrls.ForgetPassword);
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        ReauthViewModel.IView ReauthViewModel.IHost.View
        {
            get
            {
                // The cast holds only while the view passed to Initialize is the ReauthControl
                // built in the constructor.
                return (ReauthControl)View;
            }
        }

        public IUIAccount Account
        {
            get
            {
                return this.Model.Account;
            }
        }
    }
}
