/*
 * Adapts the core runtime to the UI layer. One accessor owns the UI-side account and local-client
 * entities and hands out small nested adapters (host, local site, server) that forward calls to
 * the accessor or to the CoreRuntime. Background work started through a site manager is wrapped in
 * UI operations built on the account entity, so completion callbacks are raised through that
 * entity's dispatcher.
 */
using System;
using System.Windows.Media.Imaging;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Site;
using Scene.Model.Site.Plugins.Win32;
using Scene.Model.Values.Requests;
using Scene.Runtime;

namespace Scene.Model.UI.Impl
{
	public class UIModelAccessor : IUIModelAccessor
	{
		public interface IHost
		{
			IUIDispatcher Dispatcher { get; }
		}

		/// <summary>
		/// Serves as host for the account, the local client and local sources at once. Every member
		/// reads through the owning accessor, so values such as the UI language or the auto-run
		/// flag come from the runtime on each access and are not cached here.
		/// </summary>
		private class UIModelHost : UIModelEntity.IHost, UIAccount.IAccountHost, UILocalClient.IClientHost, UILocalSource.ISourceHost
		{
			private readonly UIModelAccessor _owner;
			/// <summary>
			/// The host is its own source host, so entities asking for the source host get this
			/// same instance.
			/// </summary>
			public UILocalSource.ISourceHost Source => this;
			public IUIDispatcher Dispatcher => _owner._host.Dispatcher;
			protected CoreRuntime Runtime => _owner._runtime;
			public string ClientVersion => Runtime.Constants.ClientVersion;
			public UILanguage UILanguage => Runtime.UILanguage;
			public IRxAsyncOperation SetUILanguage(UILanguage lang, TaskPriority priority)
			{
				return Runtime.SetUILanguage(lang, priority);
			}
			public bool IsAutoRun => Runtime.IsAutoRun;
			public IRxAsyncOperation SetAutoRun(bool autoRun, TaskPriority priority)
			{
				return Runtime.SetAutoRun(autoRun, priority);
			}
			public void OnLoggedIn()
			{
				Runtime.OnLoggedIn();
			}
			public UIModelHost(UIModelAccessor owner)
			{
				_owner = owner;
			}
			/// <summary>
			/// Runs the apply-update logic at background priority, with installers placed in an
			/// "Installer" folder under the runtime's local temp directory. When that logic
			/// succeeds with a path, the installer is started through the shell with the
			/// /AutoUpdate argument. The returned operation is marked succeeded before shutdown is
			/// requested. If the process cannot be started, the error is logged, the operation
			/// fails with a model exception, and no shutdown is requested.
			/// </summary>
			public IRxAsyncOperation ApplyClientUpdate()
			{
				string installerDirectory = System.IO.Path.Combine(Runtime.LocalTempDirectory, "Installer");
				DelegatingAsyncOperation<object> retOp = Runtime.CreateUIOperation<object>(false);
				Scene.Model.Core.CoreService core = Runtime.CoreService;
				return retOp.AttachSucceeded<string>(
					new Scene.Model.Core.Logic.ClientApplyUpdateLogic(core.ModelHost, core.ThisClient, installerDirectory, TaskPriority.BackgroundLevel1).ExecuteAsync(),
					path =>
					{
						try
						{
							System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/AutoUpdate") { UseShellExecute = true, });
							retOp.Succeeded(null);
							Runtime.ShutdownApplication();
						}
						catch (Exception exception)
						{
							LogUtil.Warn(Log, exception, "Failed to launch installer. path={0}", path);
							retOp.Failed(new ModelException(Scene.Resources.ModelNet40Texts.Runtime_Launch_Update_Installer_Failed));
						}
					});
			}

		}

		/// <summary>
		/// Exposes the accessor's local-site calls to the UI, always at BackgroundLevel1 priority.
		/// </summary>
		private class UILocalSite : IUILocalSite
		{
			private readonly UIModelAccessor _owner;
			public UILocalSite(UIModelAccessor owner)
			{
				_owner = owner;
			}
			public IRxAsyncOperation<IImportSourceCreateRequest> CreateCreateRequest(string path)
			{
				return _owner.CreateLocalCreateRequest(path, TaskPriority.BackgroundLevel1);
			}
			public IRxAsyncOperation<IScanFolderCollection> GetScanFolders()
			{
				return _owner.GetLocalScanFolders(TaskPriority.BackgroundLevel1);
			}
			public BitmapSource GetDefaultFolderIcon(FolderIconType type, FolderIconSize size)
			{
				return _owner.GetDefaultFolderIcon(type, size);
			}
		}

		private class UIServer : IUIServer
		{
			private readonly UIModelAccessor _owner;
			public UIServer(UIModelAccessor owner)
			{
				_owner = owner;
			}

			public bool IsNetworkAvailable => _owner._runtime.IsNetworkAvailable;
		}

		private readonly IHost _host;
		private readonly UIModelHost _modelHost;
		private readonly UILocalSite _localSite;
		private readonly UIServer _server;
		private readonly Scene.Model.Core.CoreService _core;
		private readonly CoreRuntime _runtime;
		private readonly UIAccount _account;
		private readonly UILocalClient _client;
		private readonly Scene.Model.Site.SiteManager _site;

		public UIModelAccessor(IHost host, CoreRuntime runtime)
		{
			_host = host;
			_runtime = runtime;
			_core = runtime.CoreService;
			// The shared host is created before the account and client below, because both receive
			// it in their constructors.
			_modelHost = new UIModelHost(this);
			_localSite = new UIModelAccessor.UILocalSite(this);
			_server = new UIModelAccessor.UIServer(this);
			_account = new UIAccount(_modelHost, _core.Account);
			_client = new UILocalClient(_modelHost, _core.ThisClient);
			_site = runtime.SiteManager;
		}

		/// <summary>
		/// Reports shut down whenever the runtime is not started, including before it has ever been
		/// started.
		/// </summary>
		public bool IsShutdown => !_runtime.IsStarted;

		/// <summary>
		/// Operations created here raise completion through the account entity's dispatcher.
		/// alwaysAsync selects the Always dispatch mode, otherwise Inplace is used.
		/// </summary>
		public Zalritia.Common.Async.DelegatingAsyncOperation<T> CreateUIOperation<T>(bool alwaysAsync)
		{
			return new UIModelEntity.UIDelegatingOperation<T>(_account, alwaysAsync);
		}

		/// <summary>
		/// Dispatches the task on the core service's site manager. When completedInUI is true, the
		/// result is attached to a UI operation with Inplace completion. Otherwise the site
		/// manager's own operation is returned unchanged.
		/// </summary>
		public IRxAsyncOperation<T> ExecuteAsync<T>(Func<T> task, string name, bool completedInUI, TaskPriority priority)
		{
			IRxAsyncOperation<T> op = _core.SiteManager.Dispatch(task, name, priority);
			if (completedInUI)
			{
				op = CreateUIOperation<T>(false).Attach(op);
			}
			return op;
		}

		/// <summary>
		/// Both local-site requests pass alwaysAsync=true, so their completions use the Always
		/// dispatch mode.
		/// </summary>
		protected virtual IRxAsyncOperation<IImportSourceCreateRequest> CreateLocalCreateRequest(string path, TaskPriority priority)
		{
			return CreateUIOperation<IImportSourceCreateRequest>(true).Attach(Site.BeginCreateLocalSite(path, priority));
		}

		public IRxAsyncOperation<IScanFolderCollection> GetLocalScanFolders(TaskPriority priority)
		{
			return CreateUIOperation<IScanFolderCollection>(true).Attach(Site.BeginGetLocalScanFolders(priority));
		}

		public BitmapSource GetDefaultFolderIcon(FolderIconType type, FolderIconSize size)
		{
			return Win32ShellApi.GetFolderIcon(type, size);
		}

		protected Scene.Model.Site.SiteManager Site => _site;
		public IUIAccount Account => _account;
		public IUILocalClient ThisClient => _client;
		public IUILocalSite LocalSite => _localSite;
		public IUIServer Server => _server;

		/// <summary>
		/// The runtime result is attached as a void UI operation, so callers only observe
		/// completion or failure, raised in Always mode.
		/// </summary>
		public IRxAsyncOperation Logout()
		{
			return CreateUIOperation<object>(true).AttachVoid(_runtime.Logout());
		}

		public IRxAsyncOperation DeleteClient()
		{
			return CreateUIOperation<object>(true).AttachVoid(_runtime.DeleteClient());
		}

		public void RestartApplication()
		{
			_runtime.RestartApplication();
		}

		public override string ToString()
		{
			return "UIModelAccessor[" + _account.Id + ", status=" + _account.Status + "]";
		}

		#region Log
		private static ILogger _log;
		/// <summary>
		/// Creates the logger lazily. CompareExchange stores a new logger only if none is set and
		/// returns the previous value, so the first caller gets null back and falls through to read
		/// the stored instance, and concurrent callers end up sharing one logger.
		/// </summary>
		internal static ILogger Log => _log ?? System.Threading.Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(UIModelAccessor)), null) ?? _log;
		#endregion
	}
}
