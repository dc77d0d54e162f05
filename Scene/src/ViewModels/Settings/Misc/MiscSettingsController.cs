/*
 * Controls the misc settings page and hosts its view model. It supplies the local client from the
 * model, shows restart guidance after a language change, opens the update URL, and forwards
 * new-version notices to its own host. Each Attach also starts an update check through the view
 * model.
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
using Scene.Model.Values;

namespace Scene.ViewModels.Settings.Misc
{
    public class MiscSettingsController : ViewController<MiscSettingsViewModel, MiscSettingsController.IHost>,
        MiscSettingsViewModel.IHost
    {
        public interface IHost : IViewControllerHost
        {
            void NotifyNewVersion();
        }

        public MiscSettingsController(IHost host)
            : base(host)
        {
            var v = new Scene.Views.Settings.Misc.MiscSettingsView(this);
            var m = new MiscSettingsViewModel(this);
            Initialize(v, m);
        }

        public override void Attach()
        {
            // The base attach runs first. OnAttached then executes CheckUpdate, and
            // ExecuteCheckUpdate reuses an unfinished check rather than starting a second one.
            base.Attach();

            ViewModel.OnAttached();
        }

        public void ShowRestartToSetLanguageGuidance()
        {
            ViewService.ShowMessageBoxOk(
                res => { }, 
                UITexts.Misc_RestartToSetLanguageGuidance_Message,
                null,
                AlertDialogIcon.Info);
        }

        public void NotifyNewVersion()
        {
            Host.NotifyNewVersion();
        }

        public IRxAsyncOperation Update()
        {
            return this.ViewService.OpenUrl(PredefinedUrls.AppUpdate);
        }

        public IUILocalClient Client
        {
            get
            {
                return this.Model.ThisClient;
            }
        }

    }
}
