/*
 * Runs the About screen as a single-scene flow whose only controller is an AboutController. The
 * controller's finish signal goes on to the flow's host. A legal request opens LegalView in a
 * resizable dialog popup that the flow itself begins.
 */
using Zalritia.Common.Async;
using Scene.Mvvm.Flow;
using Scene.Mvvm.ViewModel;
using Scene.Mvvm.View;
using Scene.ViewModels.Popup;

namespace Scene.ViewModels.About
{
    public class AboutFlow : SingleSceneFlowBase<AboutFlow.IHost, AboutController>, AboutController.IHost
    {
        public AboutFlow(IHost host) 
            : base(host)
        {
            // The controller receives this flow as its host, which is how its OnFinished and
            // ShowLegal calls arrive below.
            Current = new AboutController(this);
        }

        public void OnFinished() {
            Host.OnFinished();
        }

        public Zalritia.Common.IRxAsyncOperation ShowLegal() {
            // show the legal view in a popup.
            var presenter = new LegalPresenter(this);
            presenter.Show();

            // The operation has already succeeded when it is returned, so the caller's command
            // finishes at once and does not wait for the popup to close.
            return CompletedOperation<object>.Succeeded(null);
        }

        public class LegalPresenter : PopupPresenter<Views.About.LegalView>
        {
            private readonly AboutFlow _owner;
            public LegalPresenter(AboutFlow owner) {
                _owner = owner;
            }

            protected override Views.About.LegalView CreateView() {
                return new Views.About.LegalView();
            }

            protected override IPopupViewContainer CreatePopup(Views.About.LegalView view) {
                // The popup comes from the owning flow as a Dialog, so it is opened within that
                // flow.
                var popup = _owner.BeginPopup(PopupType.Dialog);
                popup.Title = Resources.UITexts.Legal_Title;
                popup.IsResizable = true;
                return popup;
            }
        }

        public interface IHost : IFlowHost
        {
            void OnFinished();
        }
    }
}
