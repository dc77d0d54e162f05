/*
 * Holds the login page's state and commands. The email lives here and is checked against the email
 * rule on set, while the password is read from the view through the host. Login is enabled only
 * when both are non-empty. It calls the account's login, and on success reports upward; otherwise
 * it asks the view to validate the password on change. Forgotten-password and new-account requests
 * are passed to the host.
 */
using System.Linq.Expressions;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Model.Validations;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Resources;

namespace Scene.ViewModels.Initial.Login
{
    // ログインページのメインロジック
    public class LoginViewModel : ViewModelBase
    {
        private readonly IHost _host;

        private string _email = string.Empty;
        public LoginViewModel()
        {
        }

        public LoginViewModel(IHost host)
        {
            _host = host;
        }

        public string Email
        {
            get { return _email; }
            // Set receives the email validation rule along with the new value.
            set { Set(() => Email, ref _email, value, UserValidation.Email); }
        }

        /// <summary>
        /// Returns null when the password passes the rule, and the exception's message when the
        /// check throws a UserException, so callers can show the text directly. Other exception
        /// types are not caught here.
        /// </summary>
        public string ValidatePassword(string password)
        {
            try
            {
                UserValidation.Password.Check(password);
                return null;
            }
            catch (UserException e)
            {
                return e.Message;
            }
        }

        public RelayAsyncCommand Login
        {
            get { return _login ?? (_login = new RelayAsyncCommand(ExecuteLogin, () => CanLogin)); }
        }
        private RelayAsyncCommand _login;

        protected virtual bool CanLogin
        {
            get
            {
                // A null or empty value in either field disables the command. For example, an
                // email of a@b with an empty password gives false.
                if (string.IsNullOrEmpty(_email) || string.IsNullOrEmpty(_host.View.Password))
                {
                    return false;
                }

                return true;
            }
        }

        protected virtual IRxAsyncOperation ExecuteLogin()
        {
            var op = _host.Account.Login(Email, _host.View.Password);
            op.Completed += () =>
            {
                // Any outcome other than success, whether failure or cancel, turns on password
                // validation on change in the view.
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    _host.OnLoginSucceeded();
                }
                else
                {
                    _host.View.ValidatePasswordOnChanged(true);
                }
            };

            return op;
        }

        public RelayAsyncCommand ForgetPassword
        {
            get { return _forgetPassword ?? (_forgetPassword = new RelayAsyncCommand(ExecuteForgetPassword, () => CanForgetPassword)); }
        }
        private RelayAsyncCommand _forgetPassword;

        protected virtual bool CanForgetPassword
        {
            get { return true; }
        }

        protected virtual IRxAsyncOperation ExecuteForgetPassword()
        {
            return _host.ShowForgetPassword();
        }

        public RelayCommand NewAccount
        {
            get { return _newAccount ?? (_newAccount = new RelayCommand(ExecuteNewAccount, () => CanNewAccount)); }
        }
        private RelayCommand _newAccount;

        protected virtual bool CanNewAccount
        {
            get { return true; }
        }


        protected virtual void ExecuteNewAccount()
        {
            _host.ShowNewAccount();
        }

        public interface IHost
        {
            IRxAsyncOperation ShowForgetPassword();
            void ShowNewAccount();
            void OnLoginSucceeded();

            IUIAccount Account { get; }
            IView View { get; }
        }

        public interface IView
        {
            string Password { get; set; }
            void ValidatePasswordOnChanged(bool value);
        }
    }
}
