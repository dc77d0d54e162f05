/*
 * A single-scene flow whose only scene is a ReauthController, created with the flow as its host.
 * The controller's OnFinished is relayed to the flow's own host, so completion passes from the
 * view model through the controller and this flow.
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

namespace Scene.ViewModels.Reauth
{
    public class ReauthFlow : SingleSceneFlowBase<ReauthFlow.IHost, ReauthController>, ReauthController.IHost
    {
        public interface IHost : IFlowHost
        {
            void OnFinished();
        }

        public ReauthFlow(IHost host)
            : base(host)
        {
            this.Current = new ReauthController(this);
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }
    }
}
