/*
 * Shows the upgrading screen as a single-scene flow. Start pushes the view onto the host and asks
 * the view model to show progress after a delay. Dispose pops the view again if it was pushed.
 * StatusText reads and writes the view model's status.
 */
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Util;

namespace Scene.ViewModels.Boot
{
    public class UpgradingFlow : SingleSceneFlowBase<IFlowHost, UpgradingController>
    {
        public UpgradingFlow(IFlowHost host)
            : base(host)
        {
            Current = new UpgradingController(this);
        }

        public bool IsStarted { get; set; }

        public void Start(int delayInMillis)
        {
            // Calling Start repeatedly pushes the view only once until disposal resets the flag.
            if (IsStarted)
            {
                return;
            }

            Host.PushView(Start(), ViewTransition.None, null);
            // The progress indicator is delayed separately from the screen itself; with
            // delayInMillis of 0 or less it appears at once.
            Current.ViewModel.ShowProgress(delayInMillis);
            IsStarted = true;
        }

        protected override void Dispose(bool disposing)
        {
            // The pop is tied to IsStarted, so it only happens after a successful Start, and at
            // most once.
            if (disposing && IsStarted)
            {
                IsStarted = false;
                Host.PopView(ViewTransition.None, null);
            }
            base.Dispose(disposing);
        }

        public string StatusText
        {
            get {
                return Current.ViewModel.StatusText;
            }
            set {
                Current.ViewModel.StatusText = value;
            }
        }
    }
}
