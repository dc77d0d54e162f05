/*
 * Controls the account settings page and hosts its view model: it supplies the account, opens the
 * modify-account URL and runs logout through the model. Disconnecting takes two steps.
 * ConfirmLogout shows an OK/Cancel box, and OK executes the view model's CommitDisconnect, which
 * calls Logout. After a successful logout, OnLogoutCompleted shows a notice, and dismissing that
 * notice restarts the application.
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

namespace Scene.ViewModels.Settings.Account
{
    public class AccountSettingsController : ViewController<AccountSettingsViewModel, IViewControllerHost>, 
        AccountSettingsViewModel.IHost
    {
        public AccountSettingsController(IViewControllerHost host)
            : base(host)
        {
            var v = new Scene.Views.Settings.Account.AccountSettingsView(this);
            var m = new AccountSettingsViewModel(this);
            Initialize(v, m);
        }

        public IUIAccount Account
        {
            get
            {
                return this.Model.Account;
            }
        }

        public IRxAsyncOperation OpenModifyAccount()
        {
            return ViewService.OpenUrl(PredefinedUrls.ModifyAccount);
        }

        public void ConfirmLogout()
        {
            // Cancel is passed as the default result, so only an explicit OK starts the logout.
            ViewService.ShowMessageBoxOkCancel(res =>
                {
                    if (res == MessageBoxResult.OK)
                    {
                        ViewModel.CommitDisconnect.Execute(null);
                    }
                }, 
                UITexts.AccountDisconnect_Confirm_Message,
                UITexts.AccountDisconnect_Confirm_Caption,
                AlertDialogIcon.Warning,
                MessageBoxResult.Cancel);
        }

        public IRxAsyncOperation Logout()
        {
            return Model.Logout();
        }

        public void OnLogoutCompleted()
        {
            ViewService.ShowMessageBoxOk(
                res =>
                {
                    // The result is ignored, so any way of closing the notice restarts the
                    // application.
                    Model.RestartApplication();
                }, 
                UITexts.AccountDisconnect_Completed_Message, 
                UITexts.AccountDisconnect_Completed_Caption,
                AlertDialogIcon.Warning);
        }

    }
}
