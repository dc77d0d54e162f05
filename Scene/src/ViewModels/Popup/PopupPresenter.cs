/*
 * Shows one popup at a time. Show builds the view with CreateView, wraps it with CreatePopup, adds
 * it to the container and opens it. When the container raises Closed, OnClosed calls release.
 * Dispose calls Close and then release directly, so cleanup still runs if Closed is never raised.
 */
using Zalritia.Common.Util;
using Scene.Mvvm.View;
using System;
using System.Windows;

namespace Scene.ViewModels.Popup
{
    public abstract class PopupPresenter<TView> : IDisposable where TView : FrameworkElement
    {
        TView _view = null;
        IPopupViewContainer _popup = null;

        protected abstract IPopupViewContainer CreatePopup(TView view);

        protected abstract TView CreateView();

        public bool Show()
        {
            // Show returns false while a popup is open. Only release clears _popup, so another
            // Show can succeed only after Closed or Dispose.
            if (_popup != null)
                return false;

            // The view must exist before the container, because CreatePopup receives it.
            _view = CreateView();
            _popup = CreatePopup(_view);

            _popup.Add(_view, ViewTransition.None, null);
            _popup.Closed += OnClosed;
            _popup.Show();

            return true;
        }

        protected virtual void OnClosed()
        {
            release();
        }

        public void Dispose()
        {
            Close();
            release();
        }

        public void Close()
        {
            if (_popup != null)
            {
                _popup.Close();
            }
        }

        protected TView View
        {
            get
            {
                return _view;
            }
        }

        private void release()
        {
            // _popup is copied and nulled before Close, so a Closed event raised from inside Close
            // re-enters release, finds null and returns. A second Dispose also does nothing.
            var popup = _popup;
            if (popup == null)
                return;

            _popup = null;

            popup.Close();
            (_view.DataContext as IDisposable).SafeDispose();
            _view.DataContext = null;
            _view = default(TView);
        }
    }
}
