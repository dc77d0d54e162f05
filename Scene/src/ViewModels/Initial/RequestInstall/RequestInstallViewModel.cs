/*
 * Logic behind the install-request page's Next command. Next registers the licensee through the
 * local client only when the device token is not ready and the constants say registration applies
 * to the QR-code flow. Otherwise it uses an operation that has already succeeded. Either way the
 * host is told the page is finished only when that operation succeeds. A lazily created class
 * logger is shared by the type.
 */
using System.Linq.Expressions;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Runtime;
using Scene.Resources;
using Scene.Model.Values;
using Scene.Model.Server;

namespace Scene.ViewModels.Initial.RequestInstall
{
    // インストールお願いのメインロジック
    public class RequestInstallViewModel : ViewModelBase
    {
        private readonly IHost _host;

        public RequestInstallViewModel(IHost host)
        {
            _host = host;
        }

        // デザイン用コンストラクタ
        public RequestInstallViewModel()
        { }

        public RelayAsyncCommand Next
        {
            get { return _next ?? (_next = new RelayAsyncCommand(ExecuteNext, () => CanNext)); }
        }
        private RelayAsyncCommand _next;

        protected virtual bool CanNext
        {
            get { return true; }
        }

        protected virtual IRxAsyncOperation ExecuteNext()
        {
            IRxAsyncOperation retOp;
            var client = _host.Client;

            // For example, with the token already ready the condition is false and no client call
            // is made. With the token not ready and the constant check true, the licensee is set
            // first.
            if (!_host.IsDeviceTokenReady && SceneConstants.ShouldRegisterLicenseeOnRequestInstall(InitialFlowType.QrCode))
            {
                // ライセンシーを登録する
                retOp = client.SetLicensee(null, null);
            }
            else
            {
                retOp = CompletedOperation<object>.Succeeded(null);
            }

            // A failure or cancel does not call OnFinished, so the page stays in place.
            retOp.Completed += () =>
            {
                if (retOp.Status == AsyncOperationStatus.Succeeded)
                {
                    _host.OnFinished();
                }
            };

            return retOp;
        }

        // DeviceAuthTokenを取得する
        private static void getDeviceAuthToken(DelegatingAsyncOperation<DeviceAuthToken> retOp, IUILocalClient c)
        {
            retOp.AttachCompleted(c.GetDeviceAuthToken(), op =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        if (op.Result != null)
                        {
                            retOp.Succeeded(op.Result);
                        }
                        else
                        {
                            retOp.Failed(new UserException(RxStringUtil.SafeFormat(UITexts.Error_Server_Unknown, "I002")));
                        }
                        break;

                    case AsyncOperationStatus.Failed:
                        Log.Info(op.Error, "GetDeviceAuthToken failed.");
                        retOp.Failed(op.Error);
                        break;

                    default:
                        retOp.Canceled();
                        break;
                }
            });
        }

        private static ILogger _log;
        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    // CompareExchange stores the new logger only while the field is still null, so
                    // concurrent first calls all end up returning the same instance.
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(RequestInstallViewModel)), null);
                }
                return _log;
            }
        }

        public interface IHost
        {
            IUILocalClient Client { get; }
            void OnFinished();

            bool IsDeviceTokenReady { get; }
        }
    }
}
