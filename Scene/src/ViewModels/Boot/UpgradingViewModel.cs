/*
 * Holds the text and progress state of the upgrading screen. The message comes from a resource,
 * and StatusText is set by the owning flow. The progress indicator becomes visible either
 * immediately or after a delay scheduled on the UI thread, and any pending delay is cancelled on
 * dispose.
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Mvvm.ViewModel;
using Scene.Resources;
using Scene.Util;

namespace Scene.ViewModels.Boot
{
    public class UpgradingViewModel : ViewModelBase
    {
        public UpgradingViewModel()
        {
            _message = UITexts.Boot_Upgrading_Message;

            // At design time the progress indicator and a default status are shown, so the screen
            // has content in the designer.
            if (IsInDesignMode)
            {
                IsProgressVisible = true;
                StatusText = UITexts.Progress_Default;
            }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set { Set(() => Message, ref _message, value); }
        }

        private string _statusText;
        public string StatusText
        {
            get { return _statusText; }
            set { Set(() => StatusText, ref _statusText, value); }
        }

        private bool _progressVisible;
        public bool IsProgressVisible
        {
            get { return _progressVisible; }
            // The protected setter means progress is turned on only through ShowProgress or the
            // design-time branch.
            protected set { Set(() => IsProgressVisible, ref _progressVisible, value); }
        }

        private ICancelable _timer;
        protected override void Dispose(bool disposing)
        {
            // Cancels any pending delayed show, so progress is not turned on after the view model
            // is disposed.
            _timer = RxTypeUtil.SafeCancel(_timer);
            base.Dispose(disposing);
        }

        public void ShowProgress(int delayInMillis)
        {
            if (IsProgressVisible)
            {
                return;
            }

            // Example: ShowProgress(0) or ShowProgress(-5) shows progress at once, while
            // ShowProgress(500) shows it on the UI thread about 500 ms later.
            if (delayInMillis <= 0)
            {
                IsProgressVisible = true;
                return;
            }

            // Any earlier schedule is cancelled first, so at most one delayed show is pending.
            _timer = RxTypeUtil.SafeCancel(_timer);
            _timer = UIExecutors.Schedule(() => {
                // The callback does nothing if _timer has been cleared in the meantime; otherwise
                // it clears _timer itself before showing progress.
                if (_timer == null)
                {
                    return;
                }
                _timer = null;
                IsProgressVisible = true;
            }, delayInMillis);
        }
    }
}
