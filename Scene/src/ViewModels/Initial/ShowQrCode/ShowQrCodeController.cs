/*
 * Builds the QR code view and its view model, acts as host of both, and forwards their finish,
 * back and token calls to its own host. Client and account come from the shared Model.
 */
using Zalritia.Common;
using Zalritia.Common.Logging;
using Scene.Model.UI;
using Scene.Model.Values;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Views.Initial.ShowQrCode;
using System.Diagnostics.Contracts;
using System.Windows.Interop;

namespace Scene.ViewModels.Initial.ShowQrCode
{
    public class ShowQrCodeController : ViewController<ShowQrCodeViewModel, ShowQrCodeController.IHost>,
        ShowQrCodeView.IHost,
        ShowQrCodeViewModel.IHost
    {

        public ShowQrCodeController(IHost host)
            : base(host)
        {
            var view = new ShowQrCodeView(this);
            var vm = new ShowQrCodeViewModel(this);
            Initialize(view, vm);
        }

        public interface IHost : IViewControllerHost
        {
            void OnBack();
            void OnFinished();
            DeviceAuthToken Token { get; set; }
        }

        public override void Attach()
        {
            base.Attach();
            // When no token is held yet, attaching starts a QR code refresh on the view model
            // without waiting for it. When a token is already present, nothing is fetched.
            if (Token == null)
                ViewModel.RefreshQrCode.ExecuteAsync(null);
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        public void OnBack()
        {
            Host.OnBack();
        }

        public IUILocalClient Client
        {
            get { return Model.ThisClient; }
        }

        public IUIAccount Account
        {
            get { return Model.Account; }
        }

        /// <summary>
        /// Reads and writes the host's token, so changes made by the view model reach the owner of
        /// the token.
        /// </summary>
        public DeviceAuthToken Token
        {
            get { return Host.Token; }
            set { Host.Token = value; }
        }
    }
}
