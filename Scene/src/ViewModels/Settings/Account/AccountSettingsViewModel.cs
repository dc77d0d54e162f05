/*
 * Holds the account settings page state: a display name, a command to open account editing, and a
 * two-step disconnect. Disconnect only asks the host to confirm. CommitDisconnect performs the
 * logout and reports success back to the host. All work is done through the host.
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Resources;

namespace Scene.ViewModels.Settings.Account
{
    public class AccountSettingsViewModel : ViewModelBase
    {
        public interface IHost
        {
            IUIAccount Account { get; }

            IRxAsyncOperation OpenModifyAccount();
            IRxAsyncOperation Logout();
            void OnLogoutCompleted();
            void ConfirmLogout();

        }

        private readonly IHost _host = null;

        /// <summary>
        /// This constructor leaves _host null, so Name and every command's execute would throw;
        /// only the host constructor gives a working instance.
        /// </summary>
        public AccountSettingsViewModel()
        {
        }

        public AccountSettingsViewModel(IHost host)
        {
            _host = host;
        }

        public string Name
        {
            get
            {
                // Email is preferred and Name is the fallback only when Email is null; for
                // example, Email null and Name "x" yields "x". An empty email is shown as it is.
                return _host.Account.Email ?? _host.Account.Name;
            }
        }

        private RelayAsyncCommand _openModifyAccount = null;
        public RelayAsyncCommand OpenModifyAccount
        {
            get
            {
                return _openModifyAccount ?? 
                    (_openModifyAccount = new RelayAsyncCommand(ExecuteOpenModifyAccount,
                    () => { return CanOpenModifyAccount; }));
            }
        }

        protected virtual bool CanOpenModifyAccount
        {
            get
            {
                return true;
            }
        }

        protected virtual IRxAsyncOperation ExecuteOpenModifyAccount()
        {
            return _host.OpenModifyAccount();
        }

        private RelayCommand _disconnect = null;
        public RelayCommand Disconnect
        {
            get
            {
                // Disconnect has no can-execute check, so it is always enabled.
                return _disconnect ?? (_disconnect = new RelayCommand(ExecuteDisconnect));
            }
        }

        protected virtual void ExecuteDisconnect()
        {
            _host.ConfirmLogout();
        }

        private RelayAsyncCommand _commitDisconnect = null;
        public RelayAsyncCommand CommitDisconnect
        {
            get
            {
                return _commitDisconnect ?? (_commitDisconnect = new RelayAsyncCommand(ExecuteCommitDisconnect, () => { return CanCommitDisconnect; }));
            }
        }

        protected virtual bool CanCommitDisconnect
        {
            get
            {
                return true;
            }
        }

        protected virtual IRxAsyncOperation ExecuteCommitDisconnect()
        {
            var op = _host.Logout(); ;
            // Only RanToCompletion calls OnLogoutCompleted. A failed or canceled logout shows
            // nothing and leaves the page unchanged.
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.RanToCompletion)
                {
                    _host.OnLogoutCompleted();
                }
            };
            return op;
        }
    }
}
