/*
 * Backs a developer screen that reads seven model error states from the core service and lets each
 * be forced on or off. Each getter reads ICoreModelState and each setter forwards to IModelDebug.
 * The setters raise no change notice, so the Refresh command re-announces all seven properties to
 * pull their current values into the view. The nested popup helper opens one view in a popup at a
 * time and frees it on close.
 */
using System;
using System.Windows;

using Zalritia.Common.Util;

using Scene.Mvvm;
using Scene.Mvvm.ViewModel;
using Scene.Mvvm.Commands;
using Scene.Mvvm.View;
using Scene.Runtime;
using Scene.Model.Core;

namespace Scene.ViewModels.Dev
{
    public class DebugUIViewModel : ViewModelBase
    {
        private SceneRuntime _runtime;
        private ICoreModelState _modelState;
        private IModelDebug _debug;

        public DebugUIViewModel()
        {
            _runtime = App.GetRuntime();
            _modelState = _runtime.CoreService.ModelState;

            _debug = _runtime.CoreService.Debug;
        }

        private RelayCommand _refresh;
        public RelayCommand Refresh
        {
            get
            {
                // Created once, on first read, and reused afterwards.
                return _refresh ?? (_refresh = 
                    new RelayCommand(ExecuteRefresh));
            }
        }

        protected virtual void ExecuteRefresh()
        {
            NotifyPropertyChanged(() => IsNetworkError);
            NotifyPropertyChanged(() => IsClientDeleted);
            NotifyPropertyChanged(() => IsClientObsolete);
            NotifyPropertyChanged(() => IsClientUpdateAvailable);
            NotifyPropertyChanged(() => IsUnauthorized);
            NotifyPropertyChanged(() => IsAccountDeleted);
            NotifyPropertyChanged(() => IsQuotaExceeded);
        }

        public bool IsNetworkError
        {
            get { return _modelState.IsNetworkError; }
            // The setter goes through the debug interface; the view shows the resulting state only
            // after Refresh or another change notice.
            set { _debug.SetNetworkError(value); }
        }

        public bool IsClientDeleted
        {
            get { return _modelState.IsClientDeleted; }
            set { _debug.SetClientDeleted(value); }
        }

        public bool IsAccountDeleted
        {
            get { return _modelState.IsAccountDeleted; }
            set { _debug.SetAccountDeleted(value); }
        }

        public bool IsClientObsolete
        {
            get { return _modelState.IsClientObsolete; }
            set { _debug.SetClientObsolete(value); }
        }

        public bool IsClientUpdateAvailable
        {
            get { return _modelState.IsClientUpdateAvailable; }
            set { _debug.SetClientUpdateAvailable(value); }
        }

        public bool IsUnauthorized
        {
            get { return _modelState.IsUnauthorized; }
            set { _debug.SetUnauthorized(value); }
        }

        public bool IsQuotaExceeded
        {
            get { return _modelState.IsQuotaExceeded; }
            set { _debug.SetQuotaExceeded(value); }
        }

        private RelayCommand _test;
        public RelayCommand Test
        {
            // Runs ExecuteTest, which does nothing here; a subclass can override it.
            get { return _test ?? (_test = new RelayCommand(ExecuteTest)); }
        }

        protected virtual void ExecuteTest()
        {
        }

        /// <summary>
        /// Shows a given view in a popup that a subclass creates through CreatePopup(PopupType). A
        /// controller has at most one popup open at a time. Closing the popup or calling Dispose
        /// releases it, so Show can open a new one.
        /// </summary>
        private abstract class PopupControllerBase<TView>
            where TView : FrameworkElement
        {
            protected readonly IRootViewContainer _owner;
            protected readonly TView _view;
            private IPopupViewContainer _popup;

            protected abstract IPopupViewContainer CreatePopup();

            protected PopupControllerBase(IRootViewContainer owner, TView view)
            {
                _owner = owner;
                _view = view;
            }

            public bool Show()
            {
                // Already showing: returns false and opens no second popup.
                if (_popup != null)
                    return false;

                _popup = CreatePopup();
                _popup.Add(_view, ViewTransition.None, null);
                // However the popup gets closed, OnClosed runs and releases the controller's hold
                // on it.
                _popup.Closed += OnClosed;
                _popup.Show();

                return true;
            }

            protected IPopupViewContainer CreatePopup(PopupType type)
            {
                return _owner.BeginPopupFlow(type);
            }

            protected virtual void OnClosed()
            {
                release();
            }

            public virtual void Dispose()
            {
                release();
            }

            private void release()
            {
                // Both OnClosed and Dispose call this, and the null check makes a second call do
                // nothing. The view's DataContext is disposed when it is IDisposable and then
                // detached, so the view can take a fresh one on the next Show.
                if (_popup != null)
                {
                    _popup.Close();
                    RxTypeUtil.SafeDispose(_view.DataContext as IDisposable);
                    _view.DataContext = null;
                    _popup = null;
                }
            }
        }
    }
}
