/*
 * Backs the reauthentication form. The email is prefilled from the account, while the password is
 * read from the view on demand and never stored here. Reauth calls the account's Reauthorize.
 * Success finishes through the host, and any other outcome makes the view validate the password as
 * it changes. Later finishes without signing in, and ForgetPassword is delegated to the host.
 */
using Zalritia.Common.Util;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Model.Values;
using Scene.Resources;
using Scene.Model.Validations;
using System;
using Scene.Model.UI;
using Zalritia.Common;
using Scene.Model;

namespace Scene.ViewModels.Reauth
{
    public class ReauthViewModel : ViewModelBase
    {
        public interface IHost
        {
            IRxAsyncOperation ShowForgetPassword();
            void OnFinished();
            IUIAccount Account { get; }
            IView View { get; }
        }

        public interface IView
        {
            string Password { get; set; }
            void ValidatePasswordOnChanged(bool value);
        }

        private readonly IHost _host = null;

        public ReauthViewModel(IHost host)
        {
            _host = host;
            // Writes the backing field directly, so the prefilled email is neither validated nor
            // announced as a change.
            _email = _host.Account.Email;
        }

        public const string EmailPropertyName = "Email";
        private string _email = null;
        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                // Each assignment goes through Set with the UserValidation.Email rule.
                Set(() => Email, ref _email, value, UserValidation.Email);
            }
        }

        /// <summary>
        /// Turns the password rule into a message: null means the password passes, otherwise the
        /// text of the UserException is returned. Other exception types are not caught.
        /// </summary>
        public string ValidatePassword(string password)
        {
            try
            {
                UserValidation.Password.Check(password);

                return null;
            }
            catch (UserException ex)
            {
                return ex.Message;
            }
        }

        private RelayCommand _later = null;
        public RelayCommand Later
        {
            get
            {
                // Each command is created on first read and reused afterward.
                return _later ?? (_later = new RelayCommand(ExecuteLater));
            }
        }

        protected virtual void ExecuteLater()
        {
            _host.OnFinished();
        }

        private RelayAsyncCommand _reauth = null;
        public RelayAsyncCommand Reauth
        {
            get
            {
                return _reauth ?? 
                    (_reauth = new RelayAsyncCommand(ExecuteReauth, () => { return CanReauth; }));
            }
        }

        protected virtual bool CanReauth
        {
            get
            {
                // Both email and password must be non-empty; for example, email "a@b" with
                // password "" disables Reauth. The password is read from the view on every check.
                if (String.IsNullOrEmpty(_email) || String.IsNullOrEmpty(_host.View.Password))
                    return false;

                return true;
            }
        }

        protected virtual IRxAsyncOperation ExecuteReauth()
        {
            var op = _host.Account.Reauthorize(Email, _host.View.Password);
            // Only RanToCompletion counts as success and finishes the flow. Any other final status
            // leaves the form open and switches the view to validating the password on change.
            op.Completed += () =>
                {
                    if (op.Status == AsyncOperationStatus.RanToCompletion)
                    {
                        _host.OnFinished();
                        return;
                    }

                    _host.View.ValidatePasswordOnChanged(true);
                };
            return op;
        }

        private RelayAsyncCommand _forgetPassword = null;
        public RelayAsyncCommand ForgetPassword
        {
            get
            {
                return _forgetPassword ?? (_forgetPassword = new RelayAsyncCommand(ExecuteForgetPassword, () => { return CanForgetPassword; }));
            }
        }

        protected virtual bool CanForgetPassword
        {
            get
            {
                return true;
            }
        }

        protected virtual IRxAsyncOperation ExecuteForgetPassword()
        {
            return _host.ShowForgetPassword();
        }

    }
}
