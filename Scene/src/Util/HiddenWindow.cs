/*
 * Creates a tiny borderless WPF window and shows it once so it gets a native handle, then hides it
 * and keeps the HwndSource for that handle. Callers add or remove message hooks on that source.
 * Every hook added is recorded, so that disposal can unregister them all on the window's
 * dispatcher thread before closing the window. AddMessageHook does the registration through
 * UIExecutors and reports the handle through an asynchronous operation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Scene.Model.Site.Plugins.Win32;

namespace Scene.Util {
    /// <summary>
    /// A hidden window used to receive window messages.
    /// </summary>
    internal class HiddenWindow : IDisposable, IWin32WindowRef
    {
        /// <summary>
        /// Null once disposed; Dispose and disposeImpl both test it to tell whether disposal has
        /// already happened.
        /// </summary>
        private System.Windows.Window _window;
        private HwndSource _source;
        /// <summary>
        /// Holds the hooks registered on _source, so RemoveHook ignores unknown hooks and
        /// disposeImpl can unregister every hook that is still attached.
        /// </summary>
        private readonly IList<HwndSourceHook> _hooks = new List<HwndSourceHook>();

        public HiddenWindow(System.Windows.Window owner) {
            _window = new System.Windows.Window {
                Width = 0,
                Height = 0,
                WindowStyle = System.Windows.WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            _window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            // Setting Left and Top to the primary screen's width and height places the window at
            // the primary screen's bottom-right corner, just outside it.
            _window.Left = System.Windows.SystemParameters.PrimaryScreenWidth;
            _window.Top = System.Windows.SystemParameters.PrimaryScreenHeight;
            _window.Width = 1;
            _window.Height = 1;
            // Show gives the window its native handle; WindowInteropHelper.Handle returns
            // IntPtr.Zero before that. Hiding it afterwards keeps the handle.
            _window.Show();
            _window.Visibility = System.Windows.Visibility.Hidden;

            _source = HwndSource.FromHwnd(new WindowInteropHelper(_window).Handle);
        }

        public void AddHook(HwndSourceHook hook) {
            _source.AddHook(hook);
            _hooks.Add(hook);
        }

        public void RemoveHook(HwndSourceHook hook) {
            // Only a hook that this instance added, and has not yet removed, is passed on to the
            // source.
            if (_hooks.Remove(hook)) {
                _source.RemoveHook(hook);
            }
        }

        /// <summary>
        /// Executes an action in the window UI thread.
        /// </summary>
        /// <param name="action"></param>
        public void BeginInvoke(Action action) {
            _window.Dispatcher.BeginInvoke(action);
        }

        #region IWin32WindowRef メンバー

        public IntPtr Hwnd {
            get { return _source.Handle; }
        }

        #endregion

        public void Dispose() {
            if (_window == null) {
                return;
            }
            // The window may only be touched on its own dispatcher thread. From any other thread,
            // disposal is queued there and Dispose returns before the window is closed.
            if (_window.Dispatcher.CheckAccess()) {
                disposeImpl();
            }
            else {
                _window.Dispatcher.BeginInvoke(new Action(disposeImpl));
            }
        }

        private void disposeImpl() {
            // Checked again because a queued disposeImpl can run after an earlier call has already
            // cleared the window.
            if (_window == null) {
                return;
            }

            foreach (var hook in _hooks) {
                _source.RemoveHook(hook);
            }
            _hooks.Clear();
            _source = null;

            _window.Close();
            _window = null;
        }

        /// <summary>
        /// The hook is added inside the action handed to UIExecutors.DispatchAsCancelable, which
        /// queues it on the dispatcher given to UIExecutors.Initialize. The operation then succeeds
        /// with Hwnd, or fails with whatever exception the registration threw.
        /// </summary>
        public IRxAsyncOperation<IntPtr> AddMessageHook(HwndSourceHook hook) {
            var op = new DelegatingAsyncOperation<IntPtr>();
            // The ICancelable returned by DispatchAsCancelable becomes op's cancel operation; it
            // aborts the queued dispatch.
            op.SetCancelOp(UIExecutors.DispatchAsCancelable(
                () => {
                    try {
                        AddHook(hook);
                        op.Succeeded(Hwnd);
                    }
                    catch (Exception e) {
                        op.Failed(e);
                    }
                }));
            return op;
        }
    }
}
