using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using Zalritia.Common;
using Zalritia.Common.Configuration;
using Zalritia.Common.Util;
using Scene.Model.Core;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Resources;
using Scene.Runtime;
using Scene.Util;
using Scene.ViewModels;
using Scene.ViewModels.Boot;
using Scene.Views.TrayIcon;
using WF = System.Windows.Forms;

namespace Scene
{
	/// <summary>
	/// The program's start: parses the command line, prepares the runtime on the UI thread, shows
	/// the main window, boots the runtime off the UI thread and then starts the root flow in the
	/// window.
	/// </summary>
	public partial class App : Application
	{
		private static SceneRuntime _runtime;

		private RootHost _host;
		private UpgradingFlow _upgrading;
		private RootFlow _rootFlow;
		private IUIModelAccessor _model;
		private TrayIcon _tray;
		private readonly HashSet<CoreModelStateChangeType> _statesOn = new HashSet<CoreModelStateChangeType>();

		public static SceneRuntime GetRuntime()
		{
			return _runtime;
		}

		/// <summary>
		/// Started by the auto-run command (/l:auto): the main window starts minimised.
		/// </summary>
		public bool IsHiddenOnStatup { get; private set; }

		/// <summary>
		/// Started with /exit: the running copy is asked to exit and this one does not start.
		/// </summary>
		public bool IsExitApplicationRequest { get; private set; }

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// The data folder defaults to the program's folder.
			string dataDir = Path.GetDirectoryName(GetType().Assembly.Location);
			foreach (var arg in e.Args)
			{
				if (arg.StartsWith(SceneConstants.StartupArgDataDirectory, StringComparison.OrdinalIgnoreCase))
					dataDir = arg.Substring(SceneConstants.StartupArgDataDirectory.Length);
				else if (string.Equals(arg, SceneConstants.StartupArgLaunchAuto, StringComparison.OrdinalIgnoreCase))
					IsHiddenOnStatup = true;
				else if (string.Equals(arg, SceneConstants.StartupArgExit, StringComparison.OrdinalIgnoreCase))
					IsExitApplicationRequest = true;
			}

			_runtime = new SceneRuntime(this, new UIService(this));
			try
			{
				// False: another copy was activated or told to exit.
				if (!_runtime.Prepare(dataDir))
				{
					Shutdown(0);
					return;
				}
			}
			catch (UserException ex)
			{
				MessageBox.Show(ex.Message, UITexts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
				Shutdown(0);
				return;
			}

			var window = new MainWindow();
			MainWindow = window;
			// Closing the window ends the program the same way as Exit, so the runtime and the IPC
			// servers stop cleanly. When the runtime is not running (still booting, or this close
			// comes from its own exit), the program just ends.
			window.Closed += (s, a) =>
			{
				if (_runtime.IsStarted)
					_runtime.ShutdownApplication();
				else
					Shutdown(0);
			};
			window.Show();
		}

		/// <summary>
		/// System colours are read through dynamic resource keys (ResKeys), which WPF refreshes on
		/// a theme change by itself; nothing else here depends on the theme.
		/// </summary>
		public void UpdateSystemParameters()
		{
		}

		/// <summary>
		/// Called once the main window has its view container. The runtime boots off the UI thread,
		/// because its boot tasks wait on UI calls; then the root flow starts in the window. A
		/// failed boot has already reported and asked to shut down.
		/// </summary>
		public void SetMainWindow(MainWindow window)
		{
			_host = new RootHost(_runtime.RootContext, window);
			ThreadPool.QueueUserWorkItem(_ =>
			{
				if (!_runtime.Start())
					return;

				UIExecutors.ExecuteOrDispatch(() =>
				{
					_upgrading.SafeDispose();
					_upgrading = null;
					_rootFlow = new RootFlow(_host);
					_rootFlow.StartMain();
					watchModel(window);
				});
			});
		}

		protected override void OnExit(ExitEventArgs e)
		{
			_tray.SafeDispose();
			base.OnExit(e);
		}

		/// <summary>
		/// After the start: the tray icon, the model-state alerts, and the window's visibility as
		/// the model's AppState.
		/// </summary>
		private void watchModel(MainWindow window)
		{
			var core = _runtime.CoreService;
			_model = _runtime.RootContext.Resolve<IUIModelAccessor>();

			var action = new WF.ToolStripMenuItem();
			action.Click += (s, a) => runTrayAction();
			var uploadStatus = new WF.ToolStripMenuItem { Enabled = false };
			var menu = new WF.ContextMenuStrip();
			menu.Items.Add(action);
			menu.Items.Add(uploadStatus);
			menu.Items.Add(new WF.ToolStripSeparator());
			menu.Items.Add(UITexts.Tray_Menu_Settings, null, (s, a) => { _runtime.ActivateApplication(); _rootFlow.ShowSettings(); });
			menu.Items.Add(UITexts.Tray_Menu_About, null, (s, a) => { _runtime.ActivateApplication(); _rootFlow.ShowAbout(); });
			menu.Items.Add(UITexts.Tray_Menu_Help, null, (s, a) => _host.ViewService.OpenUrl(PredefinedUrls.Help));
			menu.Items.Add(new WF.ToolStripSeparator());
			menu.Items.Add(UITexts.Tray_Menu_Exit, null, (s, a) => _runtime.ShutdownApplication());
			menu.Opening += (s, a) =>
			{
				action.Text = actionText(_tray.Status);
				var account = _model.Account;
				uploadStatus.Text = account.IsQuotaLimited
					? RxStringUtil.SafeFormat(UITexts.Tray_Menu_UploadStatus, account.TotalUploadedPhotoCount, account.SyncPhotoLimit)
					: RxStringUtil.SafeFormat(UITexts.Tray_Menu_UploadStatusForPremiumUser, account.TotalUploadedPhotoCount);
			};
			_tray = new TrayIcon(menu, _runtime.ActivateApplication);
			_tray.Show();

			core.ModelState.StateChanged += type => UIExecutors.ExecuteOrDispatch(() => onStateChanged(type));
			_runtime.NetworkAvailablityChanged += () => UIExecutors.ExecuteOrDispatch(updateTray);
			_model.ThisClient.PropertyChanged += (s, a) => updateTray();
			_model.Account.PropertyChanged += (s, a) => updateTray();

			Action visibility = () => core.AppState.IsVisible = window.IsVisible && window.WindowState != WindowState.Minimized;
			window.IsVisibleChanged += (s, a) => visibility();
			window.StateChanged += (s, a) => visibility();
			visibility();

			// States that were already on when the start finished come on now.
			foreach (CoreModelStateChangeType type in Enum.GetValues(typeof(CoreModelStateChangeType)))
				onStateChanged(type);
		}

		/// <summary>
		/// Each state that comes on goes to the RootFlow member for it, with a balloon where the
		/// tray has a message for it.
		/// </summary>
		private void onStateChanged(CoreModelStateChangeType type)
		{
			var state = _runtime.CoreService.ModelState;
			bool on;
			switch (type)
			{
				case CoreModelStateChangeType.NetworkError: on = state.IsNetworkError; break;
				case CoreModelStateChangeType.Unauthorized: on = state.IsUnauthorized; break;
				case CoreModelStateChangeType.AccountDeleted: on = state.IsAccountDeleted; break;
				case CoreModelStateChangeType.QuotaExceeded: on = state.IsQuotaExceeded; break;
				case CoreModelStateChangeType.ClientObsolete: on = state.IsClientObsolete; break;
				case CoreModelStateChangeType.ClientDeleted: on = state.IsClientDeleted; break;
				case CoreModelStateChangeType.ClientUpdateAvailable: on = state.IsClientUpdateAvailable; break;
				default: on = false; break;
			}
			if (!on)
				_statesOn.Remove(type);
			if (on && _statesOn.Add(type))
			{
				switch (type)
				{
					case CoreModelStateChangeType.NetworkError:
						balloon(UITexts.Tray_Balloon_NetworkError, AlertDialogIcon.Warning);
						break;
					case CoreModelStateChangeType.Unauthorized:
						_rootFlow.StartReauth();
						balloon(UITexts.Tray_Balloon_AuthError, AlertDialogIcon.Warning);
						break;
					case CoreModelStateChangeType.QuotaExceeded:
						_rootFlow.AlertQuotaExceeded();
						balloon(UITexts.Tray_Balloon_QuotaExceeded, AlertDialogIcon.Warning);
						break;
					case CoreModelStateChangeType.ClientObsolete:
						_rootFlow.ShowClientObsolete();
						balloon(UITexts.Tray_Balloon_ClientObsolete, AlertDialogIcon.Error);
						break;
					case CoreModelStateChangeType.ClientUpdateAvailable:
						_rootFlow.ShowConfirmUpdate();
						balloon(UITexts.Tray_Balloon_UpdateAvailable, AlertDialogIcon.Info);
						break;
					case CoreModelStateChangeType.ClientDeleted:
						_rootFlow.StartDeleteClient();
						break;
					case CoreModelStateChangeType.AccountDeleted:
						_rootFlow.StartDeleteAccount();
						break;
				}
			}
			updateTray();
		}

		private void balloon(string text, AlertDialogIcon icon)
		{
			_tray.ShowBalloon(text, icon, UITexts.AppName, _runtime.ActivateApplication);
		}

		/// <summary>
		/// The tray status, from the model state and the synchronisation: an error state first,
		/// then syncing, then paused (photos left but no sync running), an update, or idle.
		/// </summary>
		private void updateTray()
		{
			var state = _runtime.CoreService.ModelState;
			var client = _model.ThisClient;
			var account = _model.Account;
			TrayStatus status;
			string text;
			if (state.IsClientObsolete) { status = TrayStatus.ClientObsolete; text = UITexts.Tray_Status_ClientObsolete; }
			else if (state.IsUnauthorized) { status = TrayStatus.AuthError; text = UITexts.Tray_Status_AuthError; }
			else if (state.IsQuotaExceeded) { status = TrayStatus.QuotaExceeded; text = UITexts.Tray_Status_QuotaExceeded; }
			else if (state.IsNetworkError || !_runtime.IsNetworkAvailable) { status = TrayStatus.NetworkError; text = UITexts.Tray_Status_NetworkError; }
			else if (client.IsSynchronizing)
			{
				status = TrayStatus.Sync;
				text = account.IsQuotaLimited
					? RxStringUtil.SafeFormat(UITexts.Tray_Status_Sync, account.TotalUploadedPhotoCount, account.SyncPhotoLimit)
					: RxStringUtil.SafeFormat(UITexts.Tray_Status_SyncForPremiumUser, account.TotalUploadedPhotoCount);
			}
			else if (client.UploadedPhotoCount < client.TotalPhotoCount) { status = TrayStatus.Suspended; text = UITexts.Tray_Status_Suspended; }
			else if (state.IsClientUpdateAvailable) { status = TrayStatus.UpdateAvailable; text = UITexts.Tray_Status_UpdateAvailable; }
			else { status = TrayStatus.Idle; text = UITexts.Tray_Status_Idle; }
			if (_tray.Status != status)
				_tray.Status = status;
			_tray.Text = text;
		}

		private static string actionText(TrayStatus status)
		{
			switch (status)
			{
				case TrayStatus.Sync: return UITexts.Tray_Menu_Action_Sync;
				case TrayStatus.Suspended: return UITexts.Tray_Menu_Action_Suspended;
				case TrayStatus.AuthError: return UITexts.Tray_Menu_Action_AuthError;
				case TrayStatus.ClientObsolete: return UITexts.Tray_Menu_Action_ClientObsolete;
				case TrayStatus.QuotaExceeded: return UITexts.Tray_Menu_Action_QuotaExceeded;
				case TrayStatus.NetworkError: return UITexts.Tray_Menu_Action_NetworkError;
				default: return UITexts.Tray_Menu_Action_Default;
			}
		}

		/// <summary>
		/// The menu's action for the current status: pause or resume the synchronisation,
		/// re-authorise, the obsolete-client update, the quota, or bring the window up.
		/// </summary>
		private void runTrayAction()
		{
			switch (_tray.Status)
			{
				case TrayStatus.Sync: _model.ThisClient.CancelSynchronize(); break;
				case TrayStatus.Suspended: _model.ThisClient.Synchronize(); break;
				case TrayStatus.AuthError: _runtime.ActivateApplication(); _rootFlow.StartReauth(); break;
				case TrayStatus.ClientObsolete: _runtime.ActivateApplication(); _rootFlow.ShowClientObsolete(); break;
				case TrayStatus.QuotaExceeded: _runtime.ActivateApplication(); _rootFlow.AlertQuotaExceeded(); break;
				default: _runtime.ActivateApplication(); break;
			}
		}

		/// <summary>
		/// The root flow's host over the main window's view container.
		/// </summary>
		private class RootHost : StandAloneFlowHost<IRootViewContainer>, RootFlow.IHost
		{
			private readonly Window _window;

			public RootHost(IFlowContext context, MainWindow window)
				: base(context, window.ViewContainer)
			{
				_window = window;
			}

			public bool IsResizable
			{
				get { return _window.ResizeMode == ResizeMode.CanResize; }
				set { _window.ResizeMode = value ? ResizeMode.CanResize : ResizeMode.CanMinimize; }
			}
		}

		/// <summary>
		/// Shows the runtime's messages as the program's alert dialog once the main window has its
		/// view container, and as a message box before that.
		/// </summary>
		private class UIService : ISceneRuntimeUIService
		{
			private readonly App _app;

			public UIService(App app)
			{
				_app = app;
			}

			public void ShowMessageAsync(string caption, string message, AlertDialogIcon icon)
			{
				UIExecutors.ExecuteOrDispatch(() => show(caption, message, icon, null));
			}

			public void ShowMessageAndWait(string caption, string message, AlertDialogIcon icon)
			{
				if (UIExecutors.IsInUIThread)
				{
					MessageBox.Show(message, caption, MessageBoxButton.OK, toImage(icon));
					return;
				}
				using (var closed = new ManualResetEvent(false))
				{
					UIExecutors.Dispatch(() => show(caption, message, icon, () => closed.Set()));
					closed.WaitOne();
				}
			}

			private void show(string caption, string message, AlertDialogIcon icon, Action closed)
			{
				var host = _app._host;
				if (host == null)
				{
					MessageBox.Show(message, caption, MessageBoxButton.OK, toImage(icon));
					if (closed != null) closed();
					return;
				}
				host.ViewService.ShowMessageBoxOk(r => { if (closed != null) closed(); }, message, caption, icon);
			}

			private static MessageBoxImage toImage(AlertDialogIcon icon)
			{
				switch (icon)
				{
					case AlertDialogIcon.Info: return MessageBoxImage.Information;
					case AlertDialogIcon.Warning: return MessageBoxImage.Warning;
					case AlertDialogIcon.Error: return MessageBoxImage.Error;
					default: return MessageBoxImage.None;
				}
			}

			/// <summary>
			/// The upgrading screen is pushed on the main window and popped when the boot ends.
			/// </summary>
			public void BeginBootUpgrade()
			{
				UIExecutors.ExecuteOrDispatch(() =>
				{
					if (_app._upgrading != null || _app._host == null)
						return;
					_app._upgrading = new UpgradingFlow(_app._host);
					_app._upgrading.Start(0);
				});
			}

			public void UpdateBootUpgradeStatus(string statusMessage)
			{
				UIExecutors.ExecuteOrDispatch(() =>
				{
					if (_app._upgrading != null)
						_app._upgrading.StatusText = statusMessage;
				});
			}
		}
	}
}
