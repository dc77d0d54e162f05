/*
 * Hosts the main window. The constructor sizes it so the content area starts at 670 by 464, and
 * onLoaded corrects any measured difference before moving the XAML content into a
 * GridViewContainer and registering the window with App. Once the native handle exists, a message
 * hook refreshes App's system parameters on theme or composition changes. Preview key handling
 * runs a Ctrl+S then Ctrl+C sequence, tracked in _keyPhase and _keyStart, that opens one support
 * popup through createPopup, which needs the container onLoaded creates.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media.Animation;
using Scene.Properties;
using Zalritia.Common.Logging ;
using System.Runtime.InteropServices;
using Scene.Views;
using Zalritia.Common;
using System.Diagnostics.SymbolStore;
using Scene.Views.Popup;
using System.ComponentModel;
using Scene.Resources;
using Scene.ViewModels;
using System.Windows.Controls.Primitives;
using Scene.Mvvm;
using Scene.Mvvm.View;
using System.Collections.Concurrent;
using System.Threading;

namespace Scene {
  /// <summary>
  /// MainWindow.xaml の相互作用ロジック
  /// </summary>
  public partial class MainWindow : Window {

    /// <summary>
    /// Progress through the Ctrl key sequence: None waits for S, First waits for C.
    /// </summary>
    enum KeyPhase {
      None,
      First,
    }

    private const int DefaultContentWidth = 670;
    private const int DefaultContentHeight = 464;

    private DateTime _keyStart = DateTime.Now;
    private KeyPhase _keyPhase = KeyPhase.None;
    private PopupWindow _debugUI;
    private PopupWindow _support;
    private IRootViewContainer _viewContainer;

    private const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
    private const int WM_THEMECHANGED = 0x031A;
    private static ILogger _log;

    public MainWindow() {
      InitializeComponent();

      double borderHeight = SystemParameters.ResizeFrameHorizontalBorderHeight;
      double borderWidth = SystemParameters.ResizeFrameVerticalBorderWidth;
      double windowHeaderHeight = SystemParameters.CaptionHeight;
      // Adds frame borders on both sides and the caption so the client area matches the default
      // content size; with 4-pixel borders the width becomes 678.
      this.Width = DefaultContentWidth + (borderWidth * 2);
      this.Height = DefaultContentHeight + windowHeaderHeight + (borderHeight * 2);

      this.MinWidth = this.Width;
      // Allows the content height to shrink by 64 pixels, to 400, while the width cannot shrink at
      // all.
      this.MinHeight = DefaultContentHeight - 64 + windowHeaderHeight + (borderHeight * 2);

      this.Loaded += onLoaded;
      Closing += onClosing;
      PreviewKeyDown += onPreviewKeyDown;
      var app = Application.Current as App;

      if(app != null) {
        if(app.IsHiddenOnStatup) {
          WindowState = System.Windows.WindowState.Minimized;
        }
      }


      // The hook is installed here because the window handle only exists once the source is
      // initialized.
      SourceInitialized += onSourceInitialized;

    }

    private void onSourceInitialized(object sender, EventArgs e) {
      try {
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if(hwnd != IntPtr.Zero) {
          System.Windows.Interop.HwndSource.FromHwnd(hwnd).AddHook(WndProc);
        }
      } catch {
      }
    }

    private IntPtr WndProc(
      IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {

      // Leaves handled untouched, so these messages still reach normal processing after App
      // refreshes its parameters.
      if(msg == WM_THEMECHANGED ||
         msg == WM_DWMCOMPOSITIONCHANGED) {
        try {
          (Application.Current as App).UpdateSystemParameters();
        } catch {
        }
        return IntPtr.Zero;
      }
      return IntPtr.Zero;
    }

    private void onPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
      KeyPhase nextEditorMode = KeyPhase.None;
      if(Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl)) {
        nextEditorMode = processCommandKey(e);
      }
      // Any key pressed without Ctrl held resets the sequence to None.
      _keyPhase = nextEditorMode;

    }

    private KeyPhase processCommandKey(System.Windows.Input.KeyEventArgs e) {

      DateTime k = DateTime.Now;

      if(_keyPhase != KeyPhase.None) {
        // A sequence left waiting more than 10 seconds after Ctrl+S is dropped, and the current
        // key is then treated as a new first key.
        if((k - _keyStart).TotalSeconds > 10.0) {
          Log.Debug("processCommandKey : timtoue");
          _keyPhase = KeyPhase.None;
        }
      }

      if(_keyPhase == KeyPhase.None) {
        if(e.Key == Key.S) {
          Log.Debug("processCommandKey : started");
          _keyStart = k;
          return KeyPhase.First;
        } else {
          return KeyPhase.None;
        }
      } else if(_keyPhase == KeyPhase.First) {
        if(e.Key == Key.C) {
          Log.Debug("processCommandKey : support");

          // Keeps a single support popup: a second Ctrl+S, Ctrl+C brings the open one forward, and
          // the Closed handler clears the field so the next sequence builds a new one.
          if(_support != null) {
            _support.Activate();
          } else {
            _support = createPopup(new Scene.Views.Dev.DevSupportView() { }, new Scene.ViewModels.Dev.DevSupportViewModel());
            _support.Closed += (_, __) => {
              _support = null;
            };
            _support.Title = UITexts.DevSupport_Title;
            _support.Show();
          }

          return KeyPhase.None;
        } else {
          Log.Debug("processCommandKey : invalid second {0}", e.Key);
          return KeyPhase.None;
        }
      } else {
        Log.Debug("processCommandKey : invalid first {0}", e.Key);
        return KeyPhase.None;
      }



    }

    private PopupWindow createPopup(
      UIElement view,
      IViewModel model) {

      var popup = new PopupWindow(PopupType.Dialog);
      popup.ResizeMode = ResizeMode.NoResize;
      popup.ContentArea.Children.Add(view);
      popup.Owner = this;
      popup.DataContext = model;
      var initItem = view as IPopupWindowView;
      if(initItem != null) {
        // Relies on onLoaded having set _viewContainer; for views implementing IPopupWindowView
        // this line would throw a NullReferenceException before the window has loaded.
        initItem.Init(_viewContainer.ViewService);
      }

      return popup;
    }

    public IRootViewContainer ViewContainer {
      get { return _viewContainer; }
    }

    private void onLoaded(object sender, RoutedEventArgs e) {
      if(WindowState == System.Windows.WindowState.Normal) {
        double width = ContentArea.ActualWidth;
        double height = ContentArea.ActualHeight;
        if(width > 0.0 && height > 0.0) {
          // If the layout gave the content area a different size, the window grows or shrinks by
          // the difference; content measured 660 wide makes the window 10 pixels wider.
          if(width != DefaultContentWidth || height != DefaultContentHeight) {
            var w = Width + DefaultContentWidth - width;
            var h = Height + DefaultContentHeight - height;
            Width = w;
            Height = h;
          }
        }
      }

      // Takes the XAML-declared first child out of ContentArea so the container can re-add it as
      // its initial view.
      var contentArea = ContentArea.Children[0];
      ContentArea.Children.RemoveAt(0);

      _viewContainer = new GridViewContainer(ContentArea);
      _viewContainer.Add(contentArea, ViewTransition.None, null);

      (System.Windows.Application.Current as App).SetMainWindow(this);
    }

    private void onClosing(object sender, CancelEventArgs e) {
      // Leaves the close allowed rather than cancelling it.
      e.Cancel = false;
    }

    internal static ILogger Log {
      get {
        if(_log == null) {
          // If two threads race here, CompareExchange stores only the first logger created and
          // every caller returns that same instance.
          Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(MainWindow)), null);
        }
        return _log;
      }
    }
  }
}
