/*
 * Drives the activation code step: it keeps the entered code, lets the host show the code screen,
 * and registers the code through the host's client. The registration result becomes one operation
 * whose errors carry screen-ready messages. The host's OnFinished runs only after a successful
 * registration.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;

using Scene.Mvvm.ViewModel;
using Scene.Mvvm.Commands;
using Scene.Model.Server;
using Scene.Model.UI;
using Scene.Model.Validations;

using Scene.Resources;


namespace Scene.ViewModels.Initial.ActivationCode
{
    public class ActivationCodeViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the client used for registration, shows the activation code, and is told when
        /// the step is done.
        /// </summary>
        public interface IHost
        {
            IUILocalClient Client { get; }

            IRxAsyncOperation ShowActivationCode();

            void OnFinished();
        }

        private readonly IHost _host;

        private string _activationCode;

        public ActivationCodeViewModel(IHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Stores no host. The command methods use _host, so running them needs the other
        /// constructor.
        /// </summary>
        public ActivationCodeViewModel()
        {
        }

        public string ActivationCode
        {
            get
            {
                return _activationCode;
            }
            set
            {
                // The value is set together with the ClientValidation.ActivationCode rule passed
                // to Set.
                Set(() => ActivationCode, ref _activationCode, value,
                    ClientValidation.ActivationCode);
            }
        }

        private RelayAsyncCommand _showActivationCode;

        public RelayAsyncCommand ShowActivationCode
        {
            get
            {
                return _showActivationCode ?? ( _showActivationCode =
                    new RelayAsyncCommand(
                        ExecuteShowActivationCode,
                        () => CanShowActivationCode
                    ));
            }
        }

        protected virtual bool CanShowActivationCode
        {
            get { return true; }
        }

        protected virtual IRxAsyncOperation ExecuteShowActivationCode()
        {
            // Delegates entirely to the host; CanShowActivationCode is always true.
            return _host.ShowActivationCode();
        }

        private RelayAsyncCommand _registerActivationCode;

        public RelayAsyncCommand RegisterActivationCode
        {
            get
            {
                return _registerActivationCode ?? ( _registerActivationCode =
                    new RelayAsyncCommand(
                        ExecuteRegisterActivationCode,
                        () => CanRegisterActivationCode
                    ));
            }
        }

        protected virtual bool CanRegisterActivationCode
        {
            // A null or empty code disables registration.
            get { return !string.IsNullOrEmpty(ActivationCode); }
        }

        protected virtual IRxAsyncOperation ExecuteRegisterActivationCode()
        {
            // This is the operation the command returns; the switch below sets its outcome from
            // the SetLicensee result.
            var retOp = new DelegatingAsyncOperation<object>();

            retOp.AttachCompletedVoid(
                _host.Client.SetLicensee(null, ActivationCode),
                op =>
                {
                    // Succeeded passes through and Failed is mapped by server error type. Every
                    // other status, such as cancellation, ends retOp as canceled.
                    switch (op.Status)
                    {
                        case AsyncOperationStatus.Succeeded:
                            retOp.Succeeded(null);
                            break;
                        case AsyncOperationStatus.Failed:
                            // An invalid code becomes a server exception with the localized
                            // invalid-code text. An unknown error gets the generic unknown-error
                            // text, formatted with a fixed code. Other errors pass through
                            // unchanged, and each mapped exception keeps the original as its inner
                            // error.
                            var errorType = ServerException.GetErrorType(op.Error);

                            switch (errorType)
                            {
                                case ServerErrorType.ActivationCodeInvalid:
                                    retOp.Failed(new ServerException(errorType, UITexts.ActivationCode_ActivationCode_Invalid, op.Error));
                                    break;
                                case ServerErrorType.UnknownError:
                                    retOp.Failed(new ServerException(errorType, RxStringUtil.SafeFormat(UITexts.Error_Server_Unknown, "I003"), op.Error));
                                    break;
                                default:
                                    retOp.Failed(op.Error);
                                    break;
                            }

                            break;
                        default:
                            retOp.Canceled();
                            break;
                    }
                });

            // OnFinished runs only for a successful result; failures and cancellations do not call
            // the host.
            retOp.Completed += () =>
            {
                if (retOp.Status == AsyncOperationStatus.Succeeded)
                {
                    _host.OnFinished();
                }
            };

            return retOp;
        }
    }
}
