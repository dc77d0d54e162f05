/*
 * A settings flow holding one MiscSettingsController and exposing its view as RootView. The
 * controller's NotifyNewVersion becomes ConfirmUpdate on this flow's host, so update confirmation
 * is handled above the settings pages.
 */
using System.Windows;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Mvvm.Commands;

namespace Scene.ViewModels.Settings.Misc
{
    public class MiscSettingsFlow : SingleSceneFlowBase<MiscSettingsFlow.IHost, MiscSettingsController>, 
        MiscSettingsController.IHost, ISettingsFlow
    {
        public interface IHost : IFlowHost
        {
            void ConfirmUpdate();
        }

        public MiscSettingsFlow(IHost host) : base(host)
        {
            Current = new MiscSettingsController(this);
        }

        public UIElement RootView
        {
            get
            {
                return Current.View;
            }
        }


        public void NotifyNewVersion()
        {
            Host.ConfirmUpdate();
        }

    }
}
