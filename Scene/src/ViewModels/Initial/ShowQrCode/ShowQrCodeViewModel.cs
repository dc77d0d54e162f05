/*
 * Logic behind the QR-code page. It shows a URL taken from the device-auth token held by the host,
 * lets the user refresh that token, and on Next registers the account with the token's secret.
 * Loading and last-error flags drive the derived IsError and IsQrVisible properties, which are
 * announced again whenever the flags change. A refresh stores a new token in the host on success.
 * Next reports completion to the host only after registration succeeds, and turns known device
 * errors into user-facing messages.
 */
using System.Linq.Expressions;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Model.Values;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Resources;

namespace Scene.ViewModels.Initial.ShowQrCode
{
    // QRコードの表示ページでのメインロジック
    public class ShowQrCodeViewModel : ViewModelBase
    {
        private readonly IHost _host;

        // 処理中かどうか
        private bool _loading = false;

        // 最後の取得処理が失敗したかどうか
        private bool _lastError = false;

        public ShowQrCodeViewModel(IHost host)
        {
            _host = host;
        }

        // デザイン用コンストラクタ
        public ShowQrCodeViewModel()
        { }

        // 処理中かどうか
        public bool IsLoading
        {
            get { return _loading; }
            set
            {
                if (Set(() => IsLoading, ref _loading, value))
                {
                    // IsQrVisible depends on IsLoading, so it is announced too, but only when Set
                    // reports an actual change.
                    NotifyPropertyChanged(() => IsQrVisible);
                }
            }
        }

        // エラーかどうか
        public bool IsError
        {
            // Stays false while loading, so an old failure is hidden during a retry. For example,
            // after a failed refresh _lastError is true and IsLoading is false, which gives true.
            get { return (_lastError && !IsLoading); }
        }

        // QRコードを表示できる状態かどうか
        public bool IsQrVisible
        {
            // For example, with a token and no refresh or error in progress this is true. A null
            // token, an active refresh or a failed last refresh each hide the QR code.
            get { return (Url != null && !IsLoading && !IsError); }
        }

        // QRコードの読み取り対象となるURL
        public string Url
        {
            get
            {
                var token = _host.Token;
                return (token != null) ? token.DeviceAuthTokenUrl : null;
            }
        }

        // 戻るボタンのコマンド
        public RelayCommand Back
        {
            get { return _back ?? (_back = new RelayCommand(ExecuteBack)); }
        }
        private RelayCommand _back;

        protected virtual void ExecuteBack()
        {
            _host.OnBack();
        }

        // 再取得ボタンのコマンド
        public RelayAsyncCommand RefreshQrCode
        {
            get { return _refreshQrCode ?? (_refreshQrCode = new RelayAsyncCommand(ExecuteRefreshQrCode, () => CanRefreshQrCode)); }
        }
        private RelayAsyncCommand _refreshQrCode;

        protected virtual bool CanRefreshQrCode
        {
            get { return true; }
        }

        protected virtual IRxAsyncOperation ExecuteRefreshQrCode()
        {
            // Set first so that IsError and IsQrVisible read false for the whole request.
            IsLoading = true;
            var op = _host.Client.GetDeviceAuthToken();
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    // On success the error flag is cleared and the host's token is replaced before
                    // the new URL is announced.
                    _lastError = false;
                    _host.Token = op.Result;
                    NotifyPropertyChanged(() => Url);
                }
                else if (op.Status == AsyncOperationStatus.Failed)
                {
                    _lastError = true;
                }

                // A cancel touches neither the token nor _lastError. The loading flag is cleared
                // on every outcome, and both derived properties are announced because _lastError
                // changes without its own notification.
                IsLoading = false;
                NotifyPropertyChanged(() => IsQrVisible);
                NotifyPropertyChanged(() => IsError);
            };
            return op;
        }

        // 次へボタンのコマンド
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
            var token = _host.Token;
            // With no token there is no secret to register with, so a canceled operation is
            // returned and the account is not called.
            if (token == null)
            {
                return CompletedOperation<object>.Canceled();
            }

            var account = _host.Account;
            var retOp = new DelegatingAsyncOperation<object>();

            retOp.AttachCompletedVoid(account.RegisterByDeviceTokenSecret(token.DeviceAuthTokenSecret), op =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        Log.Debug(op.Error, "RegisterByDeviceTokenSecret succeeded.");

                        // The returned operation succeeds before the host is told to finish.
                        retOp.Succeeded(null);

                        _host.OnFinished();
                        break;

                    case AsyncOperationStatus.Failed:
                        Log.Info(op.Error, "RegisterByDeviceTokenSecret failed.");

                        var err = op.Error;
                        // Only the four listed server error types are replaced by user messages;
                        // any other error is passed on unchanged.
                        switch (Model.Server.ServerException.GetErrorType(err))
                        {
                            case Model.Server.ServerErrorType.DeviceUnauthorized:
                                err = new UserException(UITexts.ShowQrCode_DeviceUnauthorized);
                                break;

                            case Model.Server.ServerErrorType.DeviceError:
                            case Model.Server.ServerErrorType.DeviceNotOwned:
                            case Model.Server.ServerErrorType.DeviceDeleted:
                                err = new UserException(UITexts.ShowQrCode_InvalidDeviceAuthToken);
                                break;
                        }

                        retOp.Failed(err);
                        break;

                    default:
                        Log.Debug(op.Error, "RegisterByDeviceTokenSecret canceled. {0}", op.Status);

                        // Any status other than success or failure cancels the returned operation.
                        retOp.Canceled();
                        break;
                }
            });

            return retOp;
        }

        private static ILogger _log;
        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    // As with the other lazily created loggers, only the first logger stored is
                    // kept, even when first calls race.
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(ShowQrCodeViewModel)), null);
                }
                return _log;
            }
        }

        public interface IHost
        {
            IUILocalClient Client { get; }

            IUIAccount Account { get; }

            void OnFinished();

            void OnBack();

            DeviceAuthToken Token { get; set; }
        }
    }
}
