/*
 * Connects the application to the core runtime. The constructor only sets up lazy configuration
 * and culture. Prepare must then run on the UI thread: it binds the UI executors, initializes the
 * DI container, runs base preparation, loads user settings, and applies the UI culture and font.
 * Configuration comes from scene.conf in the application directory, or NullSceneConfig if that
 * file is absent or fails to load, and both the server URL and the culture are derived from it.
 * The overrides supply boot tasks, the auto-run command, the core service and the resource
 * assemblies. UI actions such as activation, shutdown and relaunch are routed to the UI thread
 * through UIExecutors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using Scene.Boot;
using Scene.Model.Core;
using Scene.Model.UI;
using Scene.Model.UI.Impl;
using Scene.Model.Util;
using Scene.Mvvm;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Resources;
using Scene.Util;
using Zalritia.Common;
using Zalritia.Common.Configuration;
using Zalritia.Common.Globalization;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Runtime.Impl;
using System.Runtime.CompilerServices;


namespace Scene.Runtime
{
	/// <summary>
	/// SCENE Connect のアプリケーション部分の実装
	/// </summary>
	public class SceneRuntime : CoreRuntime
	{
		/// <summary>
		/// SceneRuntime インスタンスを作成します。
		/// </summary>
		/// <param name="application">Application オブジェクト</param>
		/// <param name="uiService">UI サービス</param>
		public SceneRuntime(Application application, ISceneRuntimeUIService uiService)
		{
			_application = application;
			_uiService = uiService;

			// Passing this lets AppConstants resolve the server URL later through
			// DetermineModelServerUrl, so the constructor does not read the configuration.
			_constants = new AppConstants(this, application.GetType().Assembly);

			// LoadConfig runs on the first Config access and builds its path from
			// ApplicationDirectory, so that access must come after the directory is known.
			_config = new SyncLazyRef<ISceneConfig>(LoadConfig);
			// Tries the configured language code first, then the preferred OS language. The value
			// stays null if neither code yields a culture.
			_uiCulture = new SyncLazyRef<CultureInfo>(
				() => getCulture(Config.UILanguage.ToCode())
						?? getCulture(RuntimeUtil.GetPreferredLanguageCode())
					);
		}

		
		private readonly StaticContext _rootContext = new StaticContext();
		private readonly ISceneRuntimeUIService _uiService;
		private readonly Application _application;
		private readonly AppConstants _constants;
		private readonly SyncLazyRef<ISceneConfig> _config;
		private readonly SyncLazyRef<CultureInfo> _uiCulture;
		private IUserSettings _userSettings;


		/// <summary>
		/// Returns null for a null code or one that CreateSpecificCulture rejects; a rejected code
		/// is logged as a warning.
		/// </summary>
		private CultureInfo getCulture(string code)
		{
			if (code == null)
				return null;

			try
			{
				return CultureInfo.CreateSpecificCulture(code);
			}
			catch
			{
				Log.Warn("Unknown language code. code={0}", code);
				return null;
			}
		}


		public bool Prepare(string applicationDirectory)
		{
			// Dispatcher.CurrentDispatcher belongs to the calling thread, so Prepare must be
			// called on the UI thread.
			UIExecutors.Initialize(Dispatcher.CurrentDispatcher);

			FrameworkBridge.Initialize(new Net40Bridge());
			Containers.Initialize(_rootContext);

			// A false result means a restart was requested, and the remaining setup is skipped.
			if (Prepare(applicationDirectory, _application.GetType().Assembly, _rootContext)
				== false)
			{
				// アプリケーションの再起動が要求された
				return false;
			}

			
			// Created after base preparation because the path is built from ApplicationDirectory.
			_userSettings = new UserSettingsImpl(getUserSettingsPath());
			_rootContext.Register<IUserSettings>(_userSettings);

			// この時点で Culture 情報が設定されていなければ簡易的に当て推量する
			try
			{
				// This may be the first Config access, which loads scene.conf.
				var c = UICulture;
				if (c != null)
				{
					Thread.CurrentThread.CurrentUICulture = c;

					// ファイル名から判断できない OS バンドルのフォントを個別にセット
					string fontName = null;
					// Ordinal prefix check on the culture name: for example, "ja-JP" gets "Meiryo
					// UI", with "MS UI Gothic" as the fallback in the comma-separated list. Other
					// languages keep the fonts their styles already define.
					if (c.Name.StartsWith("ja", StringComparison.Ordinal)) fontName = "Meiryo UI,MS UI Gothic";
					else if (c.Name.StartsWith("ko", StringComparison.Ordinal)) fontName = "Malgun Gothic,Gulim";
					if (fontName != null)
					{
						try
						{
							var font = new System.Windows.Media.FontFamily(fontName);
							ResourceDictionary res = _application.Resources;
							updateFontInStyle(res, font, 0);
						}
						catch { }
					}
				}
			}
			catch
			{ }

			return true;
		}


		#region RUNTIME

		public override string ApplicationName
		{
			get { return UITexts.AppName; }
		}

		public override string ProductFamilyName
		{
			get { return UITexts.AppShortName; }
		}

		public CultureInfo UICulture
		{
			get
			{
				// In Auto mode this returns the thread's current UI culture, so the assignment in
				// Prepare leaves it unchanged.
				if (Config.UILanguage != UILanguage.Auto)
					return _uiCulture.Value;
				else
					return CultureInfo.CurrentUICulture;
			}
		}


		/// <summary>
		/// Walks the dictionary and its merged dictionaries down to depth 10 and replaces
		/// DefaultFontKey only where it is already defined.
		/// </summary>
		private void updateFontInStyle(ResourceDictionary res, System.Windows.Media.FontFamily font, int depth)
		{
			if (depth > 10) return;

			// このフォントキーで定義されている値を上書き。
			try
			{
				int count = res.Count;
				// Remove returns nothing, so a drop in Count is how the code detects that the key
				// existed. Because of this, the font is never added to dictionaries that lacked
				// the key.
				res.Remove(DefaultFontKey);

				// Remove が成功したときだけ add
				if (res.Count < count)
					res.Add(DefaultFontKey, font);
			}
			catch { }

			foreach (ResourceDictionary dict in res.MergedDictionaries)
			{
				updateFontInStyle(dict, font, depth + 1);
			}
		}


		protected override void OnBaseServiceReady()
		{
			try
			{
				// If this fails, the error is logged and base startup continues with the default
				// culture.
				ResourceRegistry.SetCulture(UICulture);
			}
			catch (Exception e)
			{
				Log.Warn(e, "Failed to set user specified culture.");
			}

			base.OnBaseServiceReady();
		}


		protected internal override void OnLoggedIn()
		{
			base.OnLoggedIn();

			// ログイン時にはランタイムの自動起動が有効化されます
			// (ログアウト時に無効化しているものを再度有効化)
			SetAutoRun(true, TaskPriority.Low);
		}


		protected override void OnLoggedOut()
		{
			base.OnLoggedOut();

			try
			{
				// Errors are ignored so that logout always completes.
				SetAutoRunCore(false);
			}
			catch { }
		}


		protected internal override bool IsExitApplicationRequest
		{
			get
			{
				var app = Application.Current as App;
				// Returns false when the current Application is not an App.
				return (app == null) ? false : app.IsExitApplicationRequest;
			}
		}

		#endregion


		#region BOOT

		protected override IEnumerable<IBootTask> GetInitialTasks(BootTaskContext ctx)
		{
			var tasks = new List<IBootTask>();

			tasks.AddRange(base.GetInitialTasks(ctx));

			// Runs after every base task.
			tasks.Add(new PreloadTask(this, ctx));

			return tasks;
		}
		
		
		protected override string GetAutoRunCommand()
		{
			// ex: "%SCENE%\Scene.exe" /l:auto

			return "\"" + this.ApplicationModulePath + "\" " + SceneConstants.StartupArgLaunchAuto;
		}


		protected override CoreServiceHost CreateCoreServiceHost(Assembly appAssembly)
		{
			return new CoreServiceHost(this, _constants);
		}


		protected override Model.UI.IUIModelAccessor CreateUIModelAccessor(Model.Core.CoreService service)
		{
			return new UIModelAccessor(new UIModelHost(this), this);
		}


		/// <summary>
		/// プロダクトに応じて、<see cref="CoreService"/> のサブクラスのインスタンスを生成します。
		/// </summary>
		protected override CoreService CreateCoreService(CoreServiceHost host)
		{
			return new MyCoreService(host);
		}


		private class MyCoreService : CoreService
		{
			public MyCoreService(IHost host)
				: base(host)
			{ }
			
			public override IModelDebug Debug
			{
				// In this variant, any access to Debug throws.
				get { throw new InvalidOperationException("Not debug mode"); }
			}
		}

		#endregion


		#region RESOURCES

		protected override System.Reflection.Assembly[] GetResourceAssemblies()
		{
			// アプリケーションごとのリソースを提供する Assembly をサブクラスで指定する必要がある
			return new Assembly[] { typeof(UIResources).Assembly };
		}

		#endregion


		#region ROOT-CONTEXT

		/// <summary>ルート DI コンテナを取得します。</summary>
		public StaticContext RootContext { get { return _rootContext; } }

		#endregion
		

		#region CONFIGURATION

		protected virtual string DetermineModelServerUrl()
		{
			// A null URL, from a blank or absent "server" entry or from NullSceneConfig, falls
			// back to DefaultApiUrl. AppConstants caches the result after the first call.
			return Config.ModelServerUrl ?? SceneConstants.DefaultApiUrl;
		}

		/// <summary>構成データを取得します。</summary>
		protected ISceneConfig Config { get { return _config.Value; } }


		public string UILanguageCode
		{
			get
			{
				// In Auto mode the account's language is used when the core service exists;
				// otherwise the preferred OS language is used.
				var uiLang = _config.Value.UILanguage;
				if (uiLang != UILanguage.Auto)
					return uiLang.ToCode();

				var modelUserLanguageCode = base.CoreService?.Account.LanguageCode;
				return modelUserLanguageCode ?? RuntimeUtil.GetPreferredLanguageCode();
			}
		}

		protected internal override UILanguage UILanguage
		{
			get { return Config.UILanguage; }
		}

		protected override void SetUILanguageCore(UILanguage lang)
		{
			try
			{
				// With NullSceneConfig active, this creates an empty scene.conf, writes the
				// language into it, then resets the cache so the next Config access reloads from
				// the new file. An existing FileSceneConfig is updated in place.
				var replaceConfigInstance = false;
				var config = Config as FileSceneConfig;
				if (config == null)
				{
					replaceConfigInstance = true;
					var path = getConfigFilePath();
					if (!File.Exists(path))
						File.CreateText(path).Close();

					config = new FileSceneConfig(path);
				}

				config.SetUILanguage(lang);

				if (replaceConfigInstance)
				{
					_config.Reset();
				}
			}
			catch (Exception e)
			{
				Log.Warn(e, "Failed to set UILanguage. value={0}", lang);
				// Any failure reaches the caller as a UserException with a localized message.
				throw new Zalritia.Common.UserException(UITexts.Runtime_UILanguage_ConfigInvalid, e);
			}
		}

		protected virtual ISceneConfig LoadConfig()
		{
			var path = getConfigFilePath();
			// A load failure is logged at info level and treated the same as a missing file.
			try
			{
				if (File.Exists(path))
					return new FileSceneConfig(path);
			}
			catch (Exception e)
			{
				LogUtil.Info(LoggerFactory.GetLogger(typeof(SceneRuntime)), e, "Failed to load SceneConfig");
			}

			return NullSceneConfig.Instance;
		}


		private string getConfigFilePath()
		{
			return Path.Combine(this.ApplicationDirectory, "scene.conf");
		}

		private string getUserSettingsPath()
		{
			return Path.Combine(this.ApplicationDirectory, "scene.user.conf");
		}

		/// <summary>
		/// Resource key for the default font entry that updateFontInStyle replaces.
		/// </summary>
		private static readonly object DefaultFontKey = "DefaultFont";

		#endregion


		#region RUNTIME IMPLEMENTATION
		
		public override void ActivateApplication()
		{
			UIExecutors.ExecuteOrDispatch(() =>
			{
				var window = _application.MainWindow;
				if (window != null)
				{
					//※Activate だけだと非アクティブのときでもウィンドウが最大/最小化されてしまう
					if (window.WindowState == WindowState.Minimized)
						window.WindowState = WindowState.Normal;

					// Activate is used only when bringing the window to the foreground fails.
					if (!Win32Util.SetForegroundWindow(new WindowInteropHelper(window).Handle))
					{
						window.Activate();
					}
				}
			});
		}

		protected override void ShowError(string caption, string message, bool async)
		{
			if (async)
				_uiService.ShowMessageAsync(caption, message, AlertDialogIcon.Error);
			else
				_uiService.ShowMessageAndWait(caption, message, AlertDialogIcon.Error);
		}

		protected override void BeginBootUpgrade()
		{
			_uiService.BeginBootUpgrade();
		}

		protected override void UpdateBootUpgradeStatus(string statusMessage)
		{
			_uiService.UpdateBootUpgradeStatus(statusMessage);
		}

		protected override void OnBootFailed(string message)
		{
			// Shown synchronously so the message appears before shutdown begins.
			ShowError(ModelTexts.Caption_FatalError, message, async: false);
			ShutdownApplication();
		}
		
		protected override void ExitApplicationCore()
		{
			UIExecutors.ExecuteOrDispatch(() => _application.Shutdown(0));
		}

		protected override void LaunchApplicationCore()
		{
			UIExecutors.ExecuteOrDispatch(() => this.LaunchSelf());
		}
		
		
		internal void LaunchSelf()
		{
			var modulePath = this.ApplicationModulePath;
			var workdir = Path.GetDirectoryName(modulePath);

			var arg = new StringBuilder();
			// Adds "/data:" only when the data directory differs from the executable's folder,
			// compared case-insensitively. For example, with D:\Data the whole argument is quoted
			// as "/data:D:\Data".
			if (!string.Equals(workdir, this.ApplicationDirectory, StringComparison.OrdinalIgnoreCase))
			{
				if (arg.Length > 0) arg.Append(" ");
				arg.Append('"').Append(SceneConstants.StartupArgDataDirectory)
					.Append(this.ApplicationDirectory).Append('"');
			}

			// Passes null arguments when nothing was appended.
			System.Diagnostics.Process.Start(modulePath, arg.Length > 0 ? arg.ToString() : null);
		}

		#endregion

		#region Model Variant Debug Control

		protected override void DeleteClientCore()
		{
			base.DeleteClientCore();

			// UI 設定情報を掃除
			try
			{
				// Runs after the base deletion; a failure here is only logged.
				RxIOUtil.ForceDeleteFile(getUserSettingsPath());
			}
			catch (Exception e)
			{
				LogUtil.Warn(Log, e, "Failed reset UI settings.");
			}
		}
		#endregion

		#region LOG

		static ILogger _log;

		internal static ILogger Log
		{
			get
			{
				// Concurrent first calls may each create a logger, but only the first one is
				// stored and returned.
				if (_log == null)
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(SceneRuntime)), null);
				return _log;
			}
		}

		#endregion

		#region ANCILLARY TYPES

		protected class AppConstants : RuntimeConstants
		{
			private readonly SyncLazyRef<string> _modelServerUrl;
			private readonly SceneRuntime _owner;

			public AppConstants(SceneRuntime owner, Assembly appAssembly)
				: base(appAssembly)
			{
				_owner = owner;
				// Resolved on first use, which reads Config at that point rather than during
				// construction.
				_modelServerUrl = new SyncLazyRef<string>(() => _owner.DetermineModelServerUrl());
			}

			protected override string GetInstallId()
			{
				return RuntimeUtil.GetInstallId(SceneConstants.InstallIdRegValueName);
			}

			public override string ModelServerUrl { get { return _modelServerUrl.Value; } }

			public override string ProductVariant { get { return SceneConstants.ProductVariant; } }

			public override string ServerLicenseeType { get { return SceneConstants.ServerLicenseeType; } }

		}

		
		protected class UIModelHost : UIModelAccessor.IHost, UIDispatcher.IHost
		{
			private readonly UIDispatcher _dispatcher;
			private readonly SceneRuntime _owner;

			public UIModelHost(SceneRuntime owner)
			{
				_owner = owner;
				_dispatcher = new UIDispatcher(this);
			}

			public IUIDispatcher Dispatcher { get { return _dispatcher; } }

			public bool IsInUIThread { get { return UIExecutors.IsInUIThread; } }

			/// <summary>
			/// A positive delay schedules the action. Otherwise it is dispatched immediately, and
			/// cancelling aborts the pending operation.
			/// </summary>
			public ICancelable DispatchInUIThread(Action action, int delayInMillis)
			{
				if (delayInMillis > 0)
				{
					return UIExecutors.Schedule(action, delayInMillis);
				}
				else
				{
					var op = UIExecutors.Dispatch(action);
					return RxTypeUtil.AsCancelable(() => op.Abort());
				}
			}
		}
		
		
		public class PreloadTask : BootTaskBase
		{
			private readonly SceneRuntime _owner;
			private readonly BootTaskContext _context;

			public PreloadTask(SceneRuntime owner, BootTaskContext context)
			{
				_owner = owner;
				_context = context;
			}

			protected override void DoExecute()
			{
				// Reading Config here forces the configuration to load during boot.
				Log.Info("ModelServer:{0}", _owner.Config.ModelServerUrl);
			}
		}

		#endregion
	}


	public static class UserSettings
	{
		public const string WarnFolderAdd = "WarnFolderAdd";

		public static bool IsWarnFolderAdd(this IUserSettings settings)
		{
			// Defaults to true when the setting is absent or cannot be parsed.
			return settings.GetBoolean(WarnFolderAdd, true);
		}

		/// <param name="value">null を指定した場合は既定値が適用されます</param>
		public static void SetWarnFolderAdd(this IUserSettings settings, bool? value)
		{
			settings.SetBoolean(WarnFolderAdd, value);
		}

		public static bool GetBoolean(this IUserSettings settings, string key, bool defaultValue)
		{
			bool v;
			// bool.TryParse ignores case and fails on null, so a missing key returns defaultValue.
			if (!bool.TryParse(settings[key], out v))
				return defaultValue;
			return v;
		}

		/// <param name="value">null を指定した場合は既定値が適用されます</param>
		public static void SetBoolean(this IUserSettings settings, string key, bool? value)
		{
			if (!value.HasValue)
			{
				settings.SetValue(key, null);
				return;
			}
			// Stores "True" or "False", which GetBoolean parses back.
			settings.SetValue(key, value.Value ? bool.TrueString : bool.FalseString);
		}


	}
}
