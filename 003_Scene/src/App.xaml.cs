using System;
using System.IO;
using System.Threading;
using System.Windows;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Resources;
using Scene.Runtime;
using Scene.Util;
using Scene.ViewModels;
using Scene.ViewModels.Boot;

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
					new RootFlow(_host).StartMain();
				});
			});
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
