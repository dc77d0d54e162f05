/*
 * Sets up and runs the application's core runtime: it prepares the directories and service host,
 * boots the base services as parallel tasks, then builds the database-backed model mapper and core
 * service. It also tracks network availability, manages the auto-run registry entry, and handles
 * logout, shutdown and restart. Prepare must run before Start. Start runs the boot tasks, then
 * StartRuntime registers the database and service instances in the root container and schedules
 * network monitoring. Subclasses supply the UI side: error display, upgrade progress, launch and
 * exit. The core service, UI model and the started and ready flags are written with Interlocked,
 * and logout, client deletion and shutdown run on worker threads and report through async
 * operations.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

using Microsoft.Win32;

using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Configuration;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Globalization.Impl;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Zalritia.Common.Validation.Impl;

using Scene.Boot;
using Scene.Model.Core;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Image;
using Scene.Model.Server;
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Resources;

namespace Scene.Runtime {
	
	/// <summary>
	/// Defines base class of a runtime.
	/// </summary>
	public abstract class CoreRuntime {
		private string _applicationModulePath;
		private string _applicationDirectory;
		private string _usersRootDirectory;
		private string _localTempDirectory;
		private CoreServiceHost _serviceHost;
		private Assembly _appAssembly;
		private IRxConfigurableContainer _rootContainer;
		private IModelMapperRuntime _modelMapperRuntime;
		private CoreService _coreService;
		private IUIModelAccessor _uiModel;

		/// <summary>
		/// Created in the constructor, so ShutdownRuntime can cancel it even when Start never ran.
		/// </summary>
		private readonly NetworkAvailabilityUpdator _networkAvailability;
		/// <summary>
		/// Reads the registry on first access only; SetAutoRunCore overwrites the cached value
		/// after a successful write.
		/// </summary>
		private readonly SyncLazy<bool> _isAutoRun;
		/// <summary>
		/// Kept as an int so Interlocked.Exchange can set it; readers treat any value above zero as
		/// true.
		/// </summary>
		private int _started;
		private int _baseServiceReady;
		private readonly object _baseServiceReadyLock = new object();
		/// <summary>
		/// Holds handlers added before the base services were ready; OnBaseServiceReady clears it
		/// after calling them once.
		/// </summary>
		private Action _baseServiceReadyHandler;

		private static ILogger _log;

		public abstract String ApplicationName { get; }
		public abstract String ProductFamilyName { get; }
		protected abstract CoreServiceHost CreateCoreServiceHost(Assembly appAssembly);
		protected internal abstract UILanguage UILanguage { get; }

		protected abstract void SetUILanguageCore(UILanguage lang);
		public abstract void ActivateApplication();

		protected abstract void ShowError(String caption, String message, bool async);
		protected abstract void BeginBootUpgrade();
		protected abstract void UpdateBootUpgradeStatus(String statusMessage);
		protected abstract void OnBootFailed(String message);
		protected abstract IUIModelAccessor CreateUIModelAccessor(CoreService service);
		protected abstract void ExitApplicationCore();
		protected abstract void LaunchApplicationCore();

		protected CoreRuntime() {
			_networkAvailability = new NetworkAvailabilityUpdator(this);
			_isAutoRun = new SyncLazy<bool>(IsAutoRunCore);
		}

		public CoreService CoreService {
			get { return _coreService; }
		}

		public SiteManager SiteManager {
			get { return (SiteManager)_coreService.SiteManager; }
		}

		internal static ILogger Log {
			get {
				if (_log == null) {
					// If two threads race, CompareExchange keeps the logger stored first and drops
					// the other.
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(CoreRuntime)), null);
				}
				return _log;
			}
		}

		protected internal IModelMapperRuntime ModelMapperRuntime {
			get { return _modelMapperRuntime; }
		}

		protected internal virtual bool IsExitApplicationRequest {
			get { return false; }
		}

		/// <summary>
		/// Gets shared runtime constants.
		/// </summary>
		public virtual RuntimeConstants Constants {
			// Reads the host that Prepare creates, so it is only usable after Prepare.
			get { return _serviceHost.Constants; }
		}

		#region Prepare and Start

		public bool Prepare(String applicationDirectory, Assembly appAssembly, IRxConfigurableContainer rootContainer) {
			if (applicationDirectory == null) throw new ArgumentNullException("applicationDirectory");
			if (appAssembly == null) throw new ArgumentNullException("appAssembly");
			if (rootContainer == null) throw new ArgumentNullException("container");

			if (!System.IO.Directory.Exists(applicationDirectory)) {
				throw new ArgumentException(applicationDirectory + " doesn't exist.");
			}

			_appAssembly = appAssembly;
			_applicationDirectory = applicationDirectory;
			_usersRootDirectory = System.IO.Path.Combine(applicationDirectory, "users");
			_localTempDirectory = System.IO.Path.Combine(applicationDirectory, "temp");
			// The executable that was started (Scene.exe), not the assembly beside it (Scene.dll).
			_applicationModulePath = Environment.ProcessPath;

			_rootContainer = rootContainer;
			_rootContainer.RegisterInstance(typeof(IResourceBundleFactory), new ResourceBundleFactory());
			_rootContainer.RegisterInstance(typeof(IValidatorFactory), new AttributeValidatorFactory());

			_serviceHost = CreateCoreServiceHost(appAssembly);
			return _serviceHost.BeginStartApplication();
		}

		public bool IsStarted {
			get { return _started > 0; }
		}

		public bool IsBaseServiceReady {
			get { return _baseServiceReady > 0; }
		}

		/// <summary>
		/// A handler added after the ready flag is set runs at once on the adding thread, so late
		/// subscribers still get called; null is ignored.
		/// </summary>
		public event Action BaseServiceReady {
			add {
				if (value == null) return;
				lock (_baseServiceReadyLock) {
					if (!IsBaseServiceReady) {
						_baseServiceReadyHandler += value;
						return;
					}
				}
				// Called after the lock is released, so a slow handler does not block other
				// threads that add or remove handlers.
				value();
			}

			remove {
				lock (_baseServiceReadyLock) {
					_baseServiceReadyHandler -= value;
				}
			}
		}

		protected virtual void OnBaseServiceReady() {
			// The flag is set before the handler list is taken. Any add that reaches the lock
			// after the snapshot sees the flag and runs its handler itself, so no handler is lost
			// or called twice.
			Interlocked.Exchange(ref _baseServiceReady, 1);
			Action handler;
			lock (_baseServiceReadyLock) {
				handler = _baseServiceReadyHandler;
				_baseServiceReadyHandler = null;
			}
			if (handler != null) {
				handler();
			}
		}

		/// <summary>
		/// Any boot task failure goes to OnBootFailed, with the exception message shown only for
		/// UserException, and Start returns false. Only after the tasks and StartRuntime both
		/// succeed does the host get OnInitialized and IsStarted become true.
		/// </summary>
		public bool Start() {
			if (_serviceHost == null) throw new InvalidOperationException("call prepare first.");

			var p = PerfLog.Info("Boot", "Bootstrapper");

			var ctx = new MyBootTaskContext(this);
			var addResourceTask = new AddResourcesTask(ctx, GetResourceAssemblies());
			// Ready is signalled when the resource task succeeds, which may happen before the
			// other parallel tasks finish.
			addResourceTask.Succeeded += OnBaseServiceReady;
			var bootTask = new ParallelTask();
			bootTask.Add(new SQLiteTask(ctx, System.IO.Path.Combine(_applicationDirectory, "scene.db")))
				.Add(addResourceTask).Add(new LogInitializeTask(_applicationDirectory));
			var initialTasks = GetInitialTasks(ctx);
			if (initialTasks != null) {
				foreach (var t in initialTasks) {
					bootTask.Add(t);
				}
			}
			try {
				bootTask.Execute();
			} catch (System.Exception ex) {
				LogUtil.Error(Log, ex, "Failed to start Base services.");
				if (ex is UserException) {
					OnBootFailed(RxStringUtil.SafeFormat(ModelNet40Texts.Boot_Initialize_FailedWithDetail, ex.Message));
				} else {
					OnBootFailed(ModelNet40Texts.Boot_Initialize_Failed);
				}
				return false;
			}
			p.Step("Tasks");

			// StartRuntime reports its own failures through OnBootFailed, so this only needs to
			// stop.
			if (!StartRuntime(_rootContainer, ctx)) {
				return false;
			}
			_serviceHost.OnInitialized();

			p.Step("CoreService Started");
			p.End();

			Interlocked.Exchange(ref _started, 1);
			return true;
		}

		protected virtual CoreService CreateCoreService(CoreServiceHost host) {
			return new CoreService(_serviceHost);
		}

		/// <summary>
		/// Wraps the database opened by the boot tasks (ctx.Database) in a mapper host and
		/// registers the schema registry, database, context factory and mapper runtime. Only then
		/// does it start the core service for the boot context's account.
		/// </summary>
		protected virtual bool StartRuntime(IRxConfigurableContainer root, BootTaskContext ctx) {
			var host = new ModelMapperRuntimeHost(ctx.Database);

			root.RegisterInstance(typeof(ITableSchemaRegistry), new AttributeTableSchemaRegistry());
			root.RegisterInstance(typeof(IDatabase), host.Database);
			root.RegisterInstance(typeof(IDataContextFactory), host.Factory);

			_modelMapperRuntime = new DbModelMapperRuntime(host);
			root.RegisterInstance(typeof(IModelMapperRuntime), _modelMapperRuntime);

			var coreSvc = CreateCoreService(_serviceHost);
			try {
				coreSvc.Start(ctx.AccountId);
				Interlocked.Exchange(ref _coreService, coreSvc);
				root.RegisterInstance(typeof(CoreService), coreSvc);

				var ui = CreateUIModelAccessor(coreSvc);
				Interlocked.Exchange(ref _uiModel, ui);
				root.RegisterInstance(typeof(IUIModelAccessor), ui);

				// The network check may do a DNS lookup, so it is scheduled through the site
				// manager instead of running inside start-up.
				_coreService.SiteManager.Schedule(() => {
					try {
						NetworkChange.NetworkAvailabilityChanged += onNetworkAvailabilityChanged;
						NetworkChange.NetworkAddressChanged += onNetworkAddressChanged;
						// Replaces the initial unknown state (2) with the first real answer.
						IsNetworkAvailable = QueryNetworkAvailabilityCore();
					} catch (Exception ex) {
						LogUtil.Warn(Log, ex, "IsNetworkAvailable failed");
					}
					return 1;
				}, "NetworkAvailability", TaskPriority.Normal, 1000);

				return true;
			} catch (Exception ex) {
				// On any failure from here on, the new service is disposed, the failure is shown,
				// and StartRuntime returns false.
				RxTypeUtil.SafeDispose(coreSvc);
				LogUtil.Error(Log, ex, "Failed to start CoreService");
				if (ex is UserException) {
					OnBootFailed(RxStringUtil.SafeFormat(ModelNet40Texts.Boot_Initialize_FailedWithDetail, ex.Message));
				} else {
					OnBootFailed(ModelNet40Texts.Boot_Initialize_Failed);
				}
				return false;
			}
		}

		protected virtual Assembly[] GetResourceAssemblies() {
			return new Assembly[] { };
		}

		protected virtual IEnumerable<IBootTask> GetInitialTasks(BootTaskContext ctx) {
			return new IBootTask[] { };
		}
		#endregion

		#region Shutdown
		/// <summary>
		/// Clears IsStarted first, then unhooks the network events and cancels a pending query,
		/// ignoring errors. Returns true when no core service exists. Returns false when the core
		/// service does not stop within the timeout, and in that case the service host is not
		/// disposed.
		/// </summary>
		public virtual bool ShutdownRuntime(long timeoutInMillis) {
			Interlocked.Exchange(ref _started, 0);
			
			try {
				NetworkChange.NetworkAvailabilityChanged -= onNetworkAvailabilityChanged;
				NetworkChange.NetworkAddressChanged -= onNetworkAddressChanged;
				_networkAvailability.Cancel();
			} catch {}

			if (_coreService == null) {
				return true;
			}
			if (!_coreService.Shutdown(timeoutInMillis)) {
				return false;
			}
			RxTypeUtil.SafeDispose(_serviceHost);
			return true;
		}

		public virtual IRxAsyncOperation Logout() {
			var retOp = new DelegatingAsyncOperation<Object>();

			// Asks the server to delete this client. On success, or when the server says the
			// account id no longer exists, local data is deleted too; other failures fail the
			// operation and any other status cancels it.
			retOp.AttachCompleted(CoreService.ModelServerAccessor.Sync.DeleteThisClient((IServerContext)CoreService.Account, TaskPriority.High), (op) => {
				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					// Passes completion of the returned operation on to the local delete.
					retOp.AttachVoid(DeleteClient());
					break;

				case AsyncOperationStatus.Failed:
					// サーバ側で既に削除済み
					var err = ServerException.GetErrorType(op.Error);
					if (err == ServerErrorType.AccountIdIsNotExist) {
						Log.Warn("Account deleted. so delete all data.", op.Error);
						retOp.AttachVoid(DeleteClient());
						break;
					}
					retOp.Failed(op.Error);
					break;

				default:
					retOp.Canceled();
					break;
				}
			});
			// OnLoggedOut runs only when the whole chain, including the local delete, succeeded.
			retOp.Completed += () => {
				if (retOp.Status == AsyncOperationStatus.Succeeded) {
					OnLoggedOut();
				}
			};
			return retOp;
		}

		protected internal virtual void OnLoggedIn() {
		}

		protected virtual void OnLoggedOut() {
		}

		/// <summary>
		/// Runs on a dedicated thread because DeleteClientCore waits up to 60000 ms for shutdown
		/// and then does blocking database work.
		/// </summary>
		public virtual IRxAsyncOperation DeleteClient() {
			var retOp = new DelegatingAsyncOperation<Object>();
			new Thread(() => {
				try {
					DeleteClientCore();
					retOp.Succeeded(null);
				} catch (Exception ex) {
					LogUtil.Warn(Log, ex, "DeleteClient failed.");
					retOp.Failed(ex);
				}
			}).Start();
			return retOp;
		}

		protected virtual void DeleteClientCore() {
			// Account and home folder are read before ShutdownRuntime stops the core service.
			CAccount acct = CoreService.Account;
			String localId = acct.LocalId;
			String homeDir = System.IO.Path.Combine(UsersRootDirectory, localId);

			// A timeout is only logged; deletion goes ahead anyway.
			if (!ShutdownRuntime(60000)) {
				Log.Info("Shutdown runtime timeout.");
			}

			using (var acctMgr = _modelMapperRuntime.CreateBuilder().Create(acct.Id)) {
				using (_modelMapperRuntime.BeginWrite()) {
					using (var txn = _modelMapperRuntime.BeginTransaction()) {
						// Deleting the rows and queuing the home-folder removal share one
						// transaction, so the folder delete is recorded only if the row delete
						// commits.
						acctMgr.DeleteAll();

						var ddt = DbDelayedTask.CreateDeleteDirectory(homeDir);
						acctMgr.DelayedTask.CreateGlobalDelayedTask(ddt);

						txn.Commit();
					}
				}

				// Clearing auto-run is best effort; a failure is logged and does not fail the
				// delete.
				try {
					SetAutoRunCore(false);
				} catch (Exception ex) {
					LogUtil.Info(Log, ex, "FAiled to set auto run=false");
				}
			}
		}
		#endregion
		public String ApplicationModulePath {
			get { return _applicationModulePath; }
		}

		public String ApplicationDirectory {
			get { return _applicationDirectory; }
		}

		protected String UsersRootDirectory {
			get { return _usersRootDirectory; }
		}

		public String LocalTempDirectory {
			get { return _localTempDirectory; }
		}

		#region Network Properties

		/// <summary>
		/// 0 means unavailable, 1 available, and 2 not yet queried; the getter reports 2 as
		/// available.
		/// </summary>
		private int _networkAvailable = 2;

		private void onNetworkAvailabilityChanged(Object sender, NetworkAvailabilityEventArgs e) {
			UpdateNetworkAvailability(TaskPriority.High);
		}

		private void onNetworkAddressChanged(Object sender, EventArgs e) {
			UpdateNetworkAvailability(TaskPriority.High);
		}

		public IRxAsyncOperation<Boolean> UpdateNetworkAvailability(TaskPriority priority) {
			return _networkAvailability.Begin(priority);
		}

		/// <summary>
		/// Runs at most one availability query at a time through SingleAsyncExecutor. A success
		/// stores the result, and a failure only logs and keeps the previous value.
		/// </summary>
		private class NetworkAvailabilityUpdator : SingleAsyncExecutor<bool> {
			private readonly CoreRuntime _owner;

			public NetworkAvailabilityUpdator(CoreRuntime owner)
				: base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<bool> DoBegin(TaskPriority priority, out Object state) {
				state = null;
				return _owner.SiteManager.Dispatch(_owner.QueryNetworkAvailabilityCore, "QueryNetworkAvailability", priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<bool> op, Object state) {
				base.OnCompleted(op, state);

				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					_owner.IsNetworkAvailable = op.Result;
					break;
				case AsyncOperationStatus.Failed:
					LogUtil.Info(Log, op.Error, "QueryNetworkAvailability failed. folder={0}", _owner);
					break;
				}

				// When the base class reports a request skipped during the running query, a new
				// query starts so the stored value follows the latest network change.
				if (IsRequestSkipped) {
					Begin(TaskPriority.High);
				}
			}
		}

		/// <summary>
		/// Returns false when the OS reports no network. Otherwise it returns whether the host in
		/// the service endpoint URL resolves through DNS; any exception, such as a bad URL or a
		/// failed lookup, counts as unavailable.
		/// </summary>
		protected virtual bool QueryNetworkAvailabilityCore() {
			if (!NetworkInterface.GetIsNetworkAvailable()) {
				return false;
			}

			try {
				var uri = new Uri(_serviceHost.EndPointUrl);
				return Dns.GetHostEntry(uri.Host) != null;
			} catch {
				return false;
			}
		}

		public bool IsNetworkAvailable {
			get { return _networkAvailable > 0; }
			// Raises the change event only on a real change, with one exception. Going from 1 to 0
			// or 0 to 1 raises it, 2 to 0 raises it, but 2 to 1 does not, because 2 already read
			// as available.
			protected set {
				int next = value ? 1 : 0;
				int prev = Interlocked.Exchange(ref _networkAvailable, next);
				if (next != prev) {
					if (next == 1 && prev > 0) {
						return;
					}
					OnNetworkAvailablityChanged();
				}
			}
		}

		/// <summary>
		/// Handler exceptions are logged and not passed on, so the setter's caller, often the
		/// updater's completion callback, is not broken by them.
		/// </summary>
		protected void OnNetworkAvailablityChanged() {
			var handler = NetworkAvailablityChanged;
			if (handler != null) {
				try {
					handler();
				} catch (Exception ex) {
					LogUtil.Warn(Log, ex, "OnNetworkAvailablityChanged failed.");
				}
			}
		}

		public event Action NetworkAvailablityChanged;
		#endregion

		#region AutoRun
		public bool IsAutoRun {
			get { return _isAutoRun.Value; }
		}

		/// <summary>
		/// True only when the Run value is a string containing ApplicationModulePath, ignoring
		/// case. A missing value, a non-string value or any registry error gives false; if the key
		/// is absent, OpenSubKey returns null and the resulting exception is caught.
		/// </summary>
		protected virtual bool IsAutoRunCore() {
			RegistryKey key = null;
			try {
				key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
				var runValue = key.GetValue("Scene Connect");
				if (runValue == null) {
					return false;
				}
				if (runValue is String) {
					return ((String)runValue).IndexOf(ApplicationModulePath, StringComparison.OrdinalIgnoreCase) >= 0;
				}
				Log.Warn("Unsupported run value.{0}", runValue);
				return false;
			} catch (Exception ex) {
				LogUtil.Warn(Log, ex, "Query IsAutoRun failed");
				return false;
			} finally {
				RxTypeUtil.SafeDispose(key);
			}
		}

		protected internal IRxAsyncOperation SetAutoRun(bool autoRun, TaskPriority priority) {
			return CoreService.SiteManager.Dispatch(() => {
				SetAutoRunCore(autoRun);
				return (Object)null;
			}, "SetAutoRun", priority);
		}

		/// <summary>
		/// CreateSubKey opens or creates the Run key, and DeleteValue with false does not throw
		/// when the value is absent. The cached IsAutoRun changes only after the write succeeds;
		/// any failure is logged and rethrown as UserException.
		/// </summary>
		protected virtual void SetAutoRunCore(bool autoRun) {
			RegistryKey key = null;
			try {
				key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
				if (!autoRun) {
					key.DeleteValue("Scene Connect", false);
				} else {
					var value = GetAutoRunCommand();
					key.SetValue("Scene Connect", value, RegistryValueKind.String);
				}
				_isAutoRun.Set(autoRun);
			} catch (Exception ex) {
				LogUtil.Warn(Log, ex, "SetAutoRun failed");
				throw new UserException(ModelNet40Texts.Runtime_SetAutoRun_Failed, ex);
			} finally {
				RxTypeUtil.SafeDispose(key);
			}
		}

		protected virtual String GetAutoRunCommand() {
			// Quoted so a path with spaces stays one argument; "C:\Program Files\App\App.exe"
			// becomes "\"C:\Program Files\App\App.exe\"", which IsAutoRunCore's substring test
			// still matches.
			return "\"" + ApplicationModulePath + "\"";
		}
		#endregion

		#region Common Operations

		protected internal IRxAsyncOperation SetUILanguage(UILanguage lang, TaskPriority priority) {
			return CoreService.SiteManager.Dispatch(() => {
				SetUILanguageCore(lang);
				return (Object)null;
			}, "SetUILanguage", priority);
		}

		/// <summary>
		/// Uses a 60000 ms shutdown timeout; the operation succeeds even when ShutdownRuntime
		/// returns false, and fails only if it throws.
		/// </summary>
		protected virtual IRxAsyncOperation ShutdownRuntimeAsync() {
			var retOp = new DelegatingAsyncOperation<Object>();
			new Thread(() => {
				try {
					ShutdownRuntime(60000);
					retOp.Succeeded(null);
				} catch (Exception ex) {
					retOp.Failed(ex);
				}
			}).Start();
			return retOp;
		}

		public virtual void RestartApplication() {
			// IPC servers are shut before the runtime, and the returned exit signal is held until
			// the process actually exits.
			EventWaitHandle exitSignal = _serviceHost != null ? _serviceHost.ShutdownIpcServers() : null;
			ShutdownRuntimeAsync().Completed += () => {
				restartApplication(exitSignal);
			};
		}

		/// <summary>
		/// Without a restart handle, it launches the new instance and exits at once. With a handle,
		/// it launches, waits up to 10 seconds for the handle, and exits whether the wait timed
		/// out, threw or succeeded.
		/// </summary>
		private void restartApplication(EventWaitHandle exitSignal) {
			WaitHandle waitHandle = _serviceHost != null ? _serviceHost.BeginRestart() : null;
			if (waitHandle == null) {
				LaunchApplicationCore();
				DoExitApplication(exitSignal);
				return;
			}

			try {
				LaunchApplicationCore();
				if (!waitHandle.WaitOne(TimeSpan.FromSeconds(10), false)) {
					Log.Warn("Failed to restart application. timeout exceeded.");
				}
			} catch (Exception ex) {
				LogUtil.Warn(Log, ex, "Failed to restart application.");
			} finally {
				RxTypeUtil.SafeDispose(waitHandle);
			}
			DoExitApplication(exitSignal);
		}

		public virtual void ShutdownApplication() {
			EventWaitHandle exitSignal = _serviceHost != null ? _serviceHost.ShutdownIpcServers() : null;
			ShutdownRuntimeAsync().Completed += () => {
				DoExitApplication(exitSignal);
			};
		}

		private void DoExitApplication(EventWaitHandle exitSignal) {
			// The signal is set and disposed before ExitApplicationCore, so whoever waits on it is
			// released first.
			if (exitSignal != null) {
				exitSignal.Set();
				RxTypeUtil.SafeDispose(exitSignal);
			}
			ExitApplicationCore();
		}
		#endregion

		#region Handlers
		/// <summary>
		/// Like the other handlers here, it ignores the event when there is no core service or it
		/// is not started, for example during shutdown.
		/// </summary>
		internal void HandleClientObsolete() {
			CoreService svc = _coreService;
			if (svc == null || !svc.IsStarted) {
				Log.Info("HandleClientObsolete shutdown.");
				return;
			}
			var thisClient = svc.ThisClient;
			thisClient.SetClientObsolete(true, true);
		}

		internal void HandleAccountDeleted() {
			CoreService svc = _coreService;
			if (svc == null || !svc.IsStarted) {
				Log.Info("HandleAccountDeleted shutdown.");
				return;
			}
			var acct = svc.Account;
			acct.SetAccountDeleted(true, true);
		}

		internal void HandleNetworkError() {
			CoreService svc = _coreService;
			if (svc == null || !svc.IsStarted) {
				Log.Info("HandleNetworkError shutdown.");
				return;
			}

			// Re-queries only while the network is believed available; when it is already marked
			// unavailable, the change events update it.
			if (IsNetworkAvailable) {
				UpdateNetworkAvailability(TaskPriority.Normal);
			}
		}
		#endregion

		#region UI
		public DelegatingAsyncOperation<T> CreateUIOperation<T>(bool alwaysAsync) {
			return _uiModel.CreateUIOperation<T>(alwaysAsync);
		}
		#endregion

		#region Image
		protected internal virtual IImageService CreateImageService(CAccount account) {
			// Images live under users/<account LocalId>/images inside the application directory.
			var rootDir = System.IO.Path.Combine(UsersRootDirectory, account.LocalId, "images");
			return new ImageService(_serviceHost, rootDir);
		}
		#endregion

		/// <summary>
		/// Adapts the boot database to the mapper runtime; SqlDialect returns the database itself,
		/// so the IDatabase instance also acts as the SQL dialect.
		/// </summary>
		private class ModelMapperRuntimeHost : DbModelMapperRuntime.IHost {
			private readonly IDataContextFactory _factory;
			private readonly IDatabase _database;

			public ModelMapperRuntimeHost(IDatabase database) {
				_database = database;
				_factory = new DataContextFactory(_database);
			}

			public IDataContextFactory Factory {
				get { return _factory; }
			}

			public IDatabase Database {
				get { return _database; }
			}

			public IDataContext CreateContext() {
				return _factory.Create();
			}

			public Zalritia.Common.Data.Sql.ISqlDialect SqlDialect {
				get { return _database; }
			}
		}

		/// <summary>
		/// Forwards boot-task UI requests to the runtime's abstract methods; ShowErrorAndWait
		/// passes async=false and ShowErrorAsync passes true.
		/// </summary>
		private class MyBootTaskContext : BootTaskContext {
			private CoreRuntime _owner;
			public MyBootTaskContext(CoreRuntime owner) {
				_owner = owner;
			}

			public override void ShowErrorAndWait(String caption, String message) {
				_owner.ShowError(caption, message, false);
			}

			public override void ShowErrorAsync(String caption, String message) {
				_owner.ShowError(caption, message, true);
			}

			public override void BeginUpgrade() {
				_owner.BeginBootUpgrade();
			}

			public override void UpdateUpgradeStatus(String statusMessage) {
				_owner.UpdateBootUpgradeStatus(statusMessage);
			}

			public override String UniqueDeviceId {
				// Reads the install id from the service host, so it needs Prepare to have run.
				get { return _owner._serviceHost.InstallId; }
			}
		}
	}
}
