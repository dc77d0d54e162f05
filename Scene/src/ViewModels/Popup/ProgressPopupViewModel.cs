/*
 * Provides a view model for a progress popup that may offer cancellation and can delay showing its
 * progress indicator. Cancel runs the supplied action, sets IsCanceling, and schedules that flag
 * to clear after 3000 ms. ShowProgress either reveals the indicator now or after a delay. Both
 * delays are scheduled through UIExecutors and cancelled on dispose.
 */
namespace Scene.ViewModels.Popup {
    using Zalritia.Common;
    using Zalritia.Common.Util;
    using Scene.Mvvm.Commands;
    using Scene.Mvvm.ViewModel;
    using Scene.Util;
    using System;

    public class ProgressPopupViewModel : ViewModelBase {
        private Action _doCancel;
        private ICancelable _cancelingDelay;
        private RelayCommand _cancel;
        private string _message;
        private bool _canceling;
        private bool _progressVisible;
        private ICancelable _progressDelay;

        /// <summary>
        /// A null cancel action disables cancellation: CanCancel is false and the command returns
        /// without doing anything.
        /// </summary>
        public ProgressPopupViewModel(Action cancel) {
            _doCancel = cancel;
        }

        public bool CanCancel {
            get { return (_doCancel != null); }
        }
        public RelayCommand Cancel {
            get { return (_cancel ?? (_cancel = new RelayCommand(ExecuteCancel))); }
        }
        protected virtual void ExecuteCancel() {
            var doCancel = _doCancel;
            if (doCancel == null) {
                return;
            }
            // The flag is set before the action runs, so the canceling state is visible while it
            // executes.
            IsCanceling = true;
            doCancel();
            // No timer is scheduled once disposed, since Dispose has already cancelled the pending
            // delays.
            if (!IsDisposed) {
                // Any earlier pending reset is cancelled first, so repeated cancels restart the
                // 3000 ms window instead of stacking timers.
                _cancelingDelay = RxTypeUtil.SafeCancel(_cancelingDelay);
                _cancelingDelay = UIExecutors.Schedule(() => {
                    // A null field means the delay was cancelled, for example by Dispose, so the
                    // callback does nothing.
                    if (_cancelingDelay == null) {
                        return;
                    }
                    _cancelingDelay = null;
                    IsCanceling = false;
                }, 3000);
            }
        }
        public string Message {
            get { return _message; }
            set {
                Set(() => Message, ref _message, value);
            }
        }
        public bool IsCanceling {
            get { return _canceling; }
            set {
                Set(() => IsCanceling, ref _canceling, value);
            }
        }
        public bool IsProgressVisible {
            get { return _progressVisible; }
            protected set {
                Set(() => IsProgressVisible, ref _progressVisible, value);
            }
        }
        protected override void Dispose(bool disposing) {
            _progressDelay = RxTypeUtil.SafeCancel(_progressDelay);
            _cancelingDelay = RxTypeUtil.SafeCancel(_cancelingDelay);
            base.Dispose(disposing);
        }
        /// <summary>
        /// A zero or negative delay shows the indicator at once, and a call while it is already
        /// visible changes nothing. A second call before the timer fires replaces it. For example,
        /// ShowProgress(500) then ShowProgress(200) shows the indicator 200 ms after the second
        /// call.
        /// </summary>
        public void ShowProgress(int delayInMillis) {
            if (IsProgressVisible) {
                return;
            }
            if (delayInMillis <= 0) {
                IsProgressVisible = true;
                return;
            }
            _progressDelay = RxTypeUtil.SafeCancel(_progressDelay);
            _progressDelay = UIExecutors.Schedule(() => {
                if (_progressDelay == null) {
                    return;
                }
                _progressDelay = null;
                IsProgressVisible = true;
            }, delayInMillis);
        }
    }
}
