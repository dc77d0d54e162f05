/*
 * Shows popups, opens portal links and opens folders on behalf of a host. A progress popup is tied
 * to an async operation, and alert dialogs report the button the user chose. Both popup
 * controllers share a base that asks the host's view container for a popup, adds their view, and
 * on close or dispose closes the popup and disposes the view's data context. Portal links carry
 * language and app-type query parameters, and some first wait for a redirect token from the host.
 * Errors from unknown links and from launching a URL come back as failed operations, and folder
 * launch errors are only logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Mvvm.View;
using Scene.Resources;
using Scene.Util;
using Scene.ViewModels;
using Scene.ViewModels.Popup;
using Scene.Views.Popup;
using System.IO;

namespace Scene.Views
{
  public class DefaultViewService : IViewService
  {
    /// <summary>
    /// Reads the host's container on every access, so popups use whatever container the host
    /// returns at that moment.
    /// </summary>
    protected IViewContainer ViewContaier { get { return _host.ViewContaier; } }

    private readonly IHost _host;

    internal DefaultViewService(IHost host)
    {
      _host = host;
    }

    public void ShowProgress(IRxAsyncOperation operation, string message, ProgressType type)
    {
      // A null message falls back to the default text, and that text is restored whenever the
      // operation's status message later becomes empty.
      if (message == null) message = UITexts.Progress_Default;

      var progress = new ProgressPopupController(this, message, () => operation.Cancel());
      // The popup appears only after 250 ms, so an operation that completes sooner disposes the
      // controller first and no popup is ever shown.
      progress.Show(250);

      var sm = operation.GetService<ISupportStatusMessage>();

      // Disposing cancels a pending delayed show and closes the popup if it is already open.
      operation.Completed += () => progress.Dispose();
      if (sm != null)
      {
        sm.StatusMessageChanged += () =>
        {
          // Status changes are routed through UIExecutors before the popup's model is touched.
          UIExecutors.ExecuteOrDispatch(() =>
          {
            var msg = sm.StatusMessage;
            if (string.IsNullOrEmpty(msg)) msg = message;
            progress.SetMessage(msg);
          });
        };
      }
    }

    /// <summary>
    /// The handler receives the chosen button, or Canceled if the dialog is closed without a
    /// choice, and it is called at most once.
    /// </summary>
    public virtual void ShowAlertDialog(Action<AlertDialogResult> handler, string message, string caption,
      string buttonLabel1, string buttonLabel2, string buttonLabel3, AlertDialogIcon icon, AlertDialogResult focused)
    {
      var dialog = new AlertDialogController(this, handler, message, caption, buttonLabel1, buttonLabel2, buttonLabel3, icon, focused);
      dialog.Show();
    }

    /// <summary>
    /// Each predefined target maps to a path segment and to a flag saying whether a redirect token
    /// is needed; args are flat key/value pairs. An unknown value returns an already-failed
    /// operation instead of throwing.
    /// </summary>
    public IRxAsyncOperation OpenUrl(PredefinedUrls url, params string[] args)
    {
      switch (url)
      {
        case PredefinedUrls.ForgetPassword:
          return OpenTargetUrl("forget_password", false);
        case PredefinedUrls.NewAccount:
          return OpenTargetUrl("how_to_get_account", false);
        case PredefinedUrls.AboutPremiumPlan:
          return OpenTargetUrl("upgrade", true, args);
        case PredefinedUrls.Help:
          return OpenTargetUrl("help", true, args);
        case PredefinedUrls.ModifyAccount:
          return OpenTargetUrl("modify_account", true);
        case PredefinedUrls.AppUpdate:
          // Caller args are not used here, so the query becomes
          // ?l=<language>&f=scene-windows&apptype=scene-connect&platform=windows, with l omitted
          // when the language is null.
          var appUpdateArgs = new List<string>(6);
          appUpdateArgs.Add("apptype"); appUpdateArgs.Add("scene-connect");
          appUpdateArgs.Add("platform"); appUpdateArgs.Add("windows");
          return OpenTargetUrl("app_update", false, appUpdateArgs);
        case PredefinedUrls.ActivationCode:
          return OpenTargetUrl("activation_code", false, args);
      }
      var ret = UIUtil.CreateAsyncOperation<object>();
      ret.Failed(new ArgumentException("Unknown url=" + url));
      return ret;
    }

    protected IRxAsyncOperation OpenTargetUrl(string target, bool addAuth, params string[] args)
    {
      // The cast is required: passing string[] as-is would bind back to this params overload and
      // recurse forever.
      return OpenTargetUrl(target, addAuth, (IList<string>) args);
    }

    // 各種アプリケーションの区分
    private const String app_prefix = "scene-windows";

    /// <summary>
    /// Query pairs are appended in the order l, f, then token and args for auth targets; first
    /// records whether the next pair needs '?' or '&amp;'. Without auth the URL opens at once. With
    /// auth, the returned operation finishes only after the token request and the launch.
    /// </summary>
    protected IRxAsyncOperation OpenTargetUrl(string target, bool addAuth, IList<string> args)
    {
      var sb = new StringBuilder(256);
      sb.Append("https://go.links-portal.example/1/").Append(target);
      var first = true;

      addQueryString(sb, "l", _host.PreferredLanguage, ref first);
      addQueryString(sb, "f", app_prefix, ref first);

      if (!addAuth)
      {
        addQueryStrings(sb, args, ref first);
        return OpenUrl(sb.ToString());
      }

      var retOp = new DelegatingAsyncOperation<object>();
      retOp.AttachCompleted(_host.GetRedirectToken(), (op) =>
      {
        switch (op.Status)
        {
          case AsyncOperationStatus.RanToCompletion:
            var token = op.Result;
            // When the token comes back null, neither the token nor the args are added, and the
            // link opens with only l and f.
            if (token != null)
            {
              addQueryString(sb, "token", token, ref first);
              addQueryStrings(sb, args, ref first);
            }
            break;
          case AsyncOperationStatus.Faulted:
            // A failed token request is only logged, and the link still opens without a token.
            LogUtil.Info(Log, op.Error, "GetRedirectToken failed.");
            break;
          default:
            // Cancellation of the token request cancels the returned operation, and no browser is
            // launched.
            retOp.Canceled();
            return;
        }
        // The launch result passes through to the caller, so a launch failure surfaces as a
        // failure of retOp.
        retOp.AttachVoid(OpenUrl(sb.ToString()));
      });
      return retOp;
    }

    private static void addQueryStrings(StringBuilder sb, IList<string> keyValues, ref bool first)
    {
      // Items are read as key,value pairs, and an odd trailing key is dropped: ["a","1","b"]
      // yields only a=1.
      if (keyValues == null || keyValues.Count == 0) return;
      for (var i = 0; i + 1 < keyValues.Count; i += 2)
      {
        addQueryString(sb, keyValues[i], keyValues[i + 1], ref first);
      }
    }

    private static void addQueryString(StringBuilder sb, string key, string value, ref bool first)
    {
      // A null value omits the whole pair and leaves first unchanged, so the next pair still gets
      // '?'. Keys and values are appended as given, without URL encoding.
      if (value == null) return;
      sb.Append(first ? '?' : '&').Append(key).Append('=').Append(value);
      first = false;
    }

    public IRxAsyncOperation OpenUrl(string url)
    {
      var ret = UIUtil.CreateAsyncOperation<object>();
      try
      {
        // This hands the URL to the shell, which opens the
        // default browser; launch errors come back as a failed operation.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true, });
        // The operation is completed before it is returned, so callers attaching to it see the
        // result immediately.
        ret.Succeeded(null);
      }
      catch (Exception ex)
      {
        ret.Failed(ex);
      }
      return ret;
    }

    public void OpenFolder(string path)
    {
      // A missing directory shows an error box; for an existing directory, launch errors are only
      // logged and no dialog is shown.
      if (!Directory.Exists(path))
      {
        this.ShowMessageBoxOk(null, UITexts.Error_NoFolder, UITexts.Caption_Error, AlertDialogIcon.Error);
        return;
      }
      try
      {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, });
      }
      catch (Exception ex)
      {
        LogUtil.Warn(Log, ex, "Failed to open folder. path={0}", path);
      }
      return;
    }

    private static ILogger _log;
    internal static ILogger Log
    {
      get
      {
        // CompareExchange stores the logger only if the field is still null, so threads racing
        // here may each create one, but every caller then returns the first one stored.
        if (_log == null) Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DefaultViewService)), null);
        return _log;
      }
    }

    // 複雑なコードを減らすため、進捗表示・ダイアログ表示はポップアップ部が閉じるまで排他的にする
    private abstract class PopupControllerBase<TView> where TView : FrameworkElement
    {
      protected readonly DefaultViewService _owner;
      protected readonly TView _view;
      /// <summary>
      /// Non-null exactly while a popup is open; Show returns false instead of opening a second
      /// popup, and release sets it back to null so the controller could be shown again.
      /// </summary>
      private IPopupViewContainer _popup;

      protected PopupControllerBase(DefaultViewService owner, TView view)
      {
        _owner = owner;
        _view = view;
      }

      public bool Show()
      {
        if (_popup != null)
        {
          return false;
        }
        _popup = CreatePopup();
        _popup.Add(_view, ViewTransition.None, null);
        // Closed covers the user closing the popup window; it leads to the same release path as
        // Dispose.
        _popup.Closed += OnClosed;
        _popup.Show();
        return true;
      }

      protected abstract IPopupViewContainer CreatePopup();

      protected IPopupViewContainer CreatePopup(PopupType type)
      {
        return _owner.ViewContaier.BeginPopupFlow(type);
      }

      protected virtual void OnClosed()
      {
        release();
      }

      public virtual void Dispose()
      {
        release();
      }

      /// <summary>
      /// Closes the popup and disposes the view's data context, so the view model is disposed once
      /// the popup goes away; after _popup is cleared, later calls do nothing.
      /// </summary>
      private void release()
      {
        var popup = _popup;
        if (popup != null)
        {
          popup.Close();
          RxTypeUtil.SafeDispose(_view.DataContext as IDisposable);
          _view.DataContext = null;
          _popup = null;
        }
      }
    }

    private class ProgressPopupController : PopupControllerBase<ProgressControl>, IProgressPopupWithMessage, IDisposable
    {
      private readonly ProgressPopupViewModel _model;
      /// <summary>
      /// Handle of the scheduled delayed show, or null when no show is pending.
      /// </summary>
      private ICancelable _progressDelay;

      public ProgressPopupController(DefaultViewService owner, string message, Action canceled)
        : base(owner, new ProgressControl())
      {
        _model = new ProgressPopupViewModel(canceled);
        _model.Message = message;
        _view.DataContext = _model;
      }

      public void SetMessage(string message)
      {
        _model.Message = message;
      }

      public void Show(int delayInMillis)
      {
        if (delayInMillis <= 0)
        {
          showImpl();
          return;
        }

        // Calling Show again cancels an earlier pending show, so only the latest timer can open
        // the popup.
        _progressDelay = RxTypeUtil.SafeCancel(_progressDelay);

        _progressDelay = UIExecutors.Schedule(() =>
        {
          // The callback acts only while the field still holds a handle, and it clears the field
          // before showing.
          if (_progressDelay != null)
          {
            _progressDelay = null;
            showImpl();
          }
        }, delayInMillis);
      }

      private void showImpl()
      {
        _progressDelay = RxTypeUtil.SafeCancel(_progressDelay);
        if (Show())
        {
          // Progress is reset only when this call actually opened the popup, not when it was
          // already showing.
          _model.ShowProgress(0);
        }
      }

      public override void Dispose()
      {
        // The timer is cancelled first so that a disposed controller cannot open its popup later.
        _progressDelay = RxTypeUtil.SafeCancel(_progressDelay);
        base.Dispose();
      }

      protected override IPopupViewContainer CreatePopup()
      {
        var ret = base.CreatePopup(PopupType.Progress);
        ret.IsResizable = false;
        return ret;
      }
    }

    private class AlertDialogController : PopupControllerBase<AlertDialogControl>, AlertDialogViewModel.IHost
    {
      private readonly AlertDialogViewModel _model;
      /// <summary>
      /// Set to null on the first result, which makes the callback fire at most once whether a
      /// button is pressed or the window is closed.
      /// </summary>
      private Action<AlertDialogResult> _handler;
      private string _caption;
      private AlertDialogIcon _icon;

      public AlertDialogController(DefaultViewService owner, Action<AlertDialogResult> handler, string message, string caption,
        string buttonLabel1, string buttonLabel2, string buttonLabel3, AlertDialogIcon icon, AlertDialogResult focused)
        : base(owner, new AlertDialogControl(focused))
      {
        _handler = handler;
        _caption = caption;
        _icon = icon;

        _model = new AlertDialogViewModel(this, message, caption, buttonLabel1, buttonLabel2, buttonLabel3, icon);
        _view.Attach(_model);
      }

      protected override IPopupViewContainer CreatePopup()
      {
        var popup = base.CreatePopup(PopupType.Dialog);
        popup.Title = _caption;
        popup.Icon = UIUtil.ToBitmapSource(_icon);
        popup.IsResizable = false;
        return popup;
      }

      public void SetMessage(string message)
      {
        _model.Message = message;
      }

      protected override void OnClosed()
      {
        // Release happens first; if no button result was reported, Canceled is reported next, and
        // the Dispose inside OnDialogResult then does nothing because _popup is already null.
        base.OnClosed();
        if (_handler != null)
        {
          OnDialogResult(AlertDialogResult.Canceled);
        }
      }

      /// <summary>
      /// The handler is cleared before it is invoked, so the Closed event raised by the following
      /// Dispose finds it null and does not also report Canceled.
      /// </summary>
      public void OnDialogResult(AlertDialogResult result)
      {
        var handler = _handler;
        if (handler != null)
        {
          _handler = null;
          handler(result);
        }
        Dispose();
      }
    }

    /// <summary>
    /// Provides the container that popups are taken from, the language for the l parameter, and the
    /// async redirect token for auth links.
    /// </summary>
    public interface IHost
    {
      IViewContainer ViewContaier { get; }
      string PreferredLanguage { get; }
      IRxAsyncOperation<string> GetRedirectToken();
    }
  }
}
