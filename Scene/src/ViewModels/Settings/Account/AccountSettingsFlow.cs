/*
 * A settings flow holding one AccountSettingsController, created at construction. RootView exposes
 * the controller's view so the parent settings flow can place it. Its IHost adds nothing to
 * IFlowHost.
 */
using System.Windows;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Mvvm.Commands;

namespace Scene.ViewModels.Settings.Account
{
    public class AccountSettingsFlow : SingleSceneFlowBase<AccountSettingsFlow.IHost, AccountSettingsController>, ISettingsFlow
    {
        public interface IHost : IFlowHost
        {

        }

        public AccountSettingsFlow(IHost host) : base(host)
        {
            Current = new AccountSettingsController(this);
        }

        public UIElement RootView
        {
            get
            {
                return Current.View;
            }
        }

    }
}
