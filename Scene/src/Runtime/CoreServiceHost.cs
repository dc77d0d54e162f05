using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

using Scene.Model.Core;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Image;
using Scene.Model.Server;
using Scene.Model.Site;
using Scene.Model.Values;

namespace Scene.Runtime {

	/// <summary>
	/// The one host of the model: it hands the runtime's settings and services to CoreService,
	/// ImageService, ServerService and SiteManager, and keeps the IPC servers of this instance.
	/// </summary>
	public class CoreServiceHost : CoreService.IHost, ImageService.IHost, ServerService.IHost, SiteManager.IHost, IDisposable {
		private readonly CoreRuntime _runtime;
		private readonly RuntimeConstants _constants;
		private RuntimeIpcServer.LocalServer _localServer;
		private RuntimeIpcServer.GlobalServer _globalServer;
		private IAsyncReadWriteTaskQueue _modelQueue;
		private IImageService _imageService;

		private static ILogger _log;

		public CoreServiceHost(CoreRuntime runtime, RuntimeConstants constants) {
			if (runtime == null) throw new ArgumentNullException("runtime");
			if (constants == null) throw new ArgumentNullException("constants");
			_runtime = runtime;
			_constants = constants;
			_runtime.NetworkAvailablityChanged += onNetworkAvailablityChanged;
		}

		private static ILogger Log {
			get {
				if (_log == null) {
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(CoreServiceHost)), null);
				}
				return _log;
			}
		}

		public RuntimeConstants Constants {
			get { return _constants; }
		}

		public string InstallId {
			get { return _constants.InstallId; }
		}

		public string EndPointUrl {
			get { return _constants.ModelServerUrl; }
		}

		#region IPC servers

		/// <summary>
		/// Creates and prepares the local and the global IPC server. False means another instance
		/// has taken the request, so this one must not start.
		/// </summary>
		public virtual bool BeginStartApplication() {
			_localServer = new RuntimeIpcServer.LocalServer(_runtime);
			_globalServer = new RuntimeIpcServer.GlobalServer(_runtime, _localServer);
			return _localServer.Prepare() && _globalServer.Prepare();
		}

		/// <summary>
		/// Called once the runtime has started: the IPC servers begin to listen.
		/// </summary>
		public virtual void OnInitialized() {
			if (_localServer != null) _localServer.BeginListen();
			if (_globalServer != null) _globalServer.BeginListen();
		}

		/// <summary>
		/// Closes the IPC servers and returns the exit event of the local one, to be set when
		/// this process exits.
		/// </summary>
		public EventWaitHandle ShutdownIpcServers() {
			var local = _localServer;
			_globalServer.SafeDispose();
			return local != null ? local.BeginShutdown() : null;
		}

		public WaitHandle BeginRestart() {
			var local = _localServer;
			return local != null ? local.GetRestartWaitHandle() : null;
		}

		#endregion

		#region CoreService.IHost

		public IModelMapperRuntime ModelRuntime {
			get { return _runtime.ModelMapperRuntime; }
		}

		public IAsyncReadWriteTaskQueue CreateModelQueue() {
			_modelQueue = new ReadWriteTaskQueue("model", 1, ThreadPriority.Normal, ThreadPriority.Normal);
			return _modelQueue;
		}

		public ISiteManager CreateSiteManager() {
			return new SiteManager(this);
		}

		public IImageService CreateImageService(CAccount account) {
			_imageService = _runtime.CreateImageService(account);
			return _imageService;
		}

		public IServerService CreateServerService() {
			return new ServerService(this);
		}

		public string HardwareModel {
			get { return RuntimeInformation.OSArchitecture.ToString(); }
		}

		public string MachineName {
			get { return Environment.MachineName; }
		}

		public string PreferredLanguageCode {
			get { return RuntimeUtil.GetPreferredLanguageCode(); }
		}

		public string ClientVersion {
			get { return _constants.ClientVersion; }
		}

		/// <summary>
		/// The local offset from UTC in minutes.
		/// </summary>
		public int TimeZoneOffset {
			get { return (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes; }
		}

		public NetworkAvailability NetworkAvailability {
			get { return _runtime.IsNetworkAvailable ? NetworkAvailability.High : NetworkAvailability.None; }
		}

		public event Action NetworkAvailabilityChanged;

		private void onNetworkAvailablityChanged() {
			var handler = NetworkAvailabilityChanged;
			if (handler != null) {
				handler();
			}
		}

		public int MaxPixnailPopulate {
			get { return Math.Max(Environment.ProcessorCount / 2, 1); }
		}

		public int MaxPixnailUpload {
			get { return 2; }
		}

		public int MaxSynchronize {
			get { return 2; }
		}

		public int IdleWaitInMillis {
			get { return 5000; }
		}

		/// <summary>
		/// Deletes the directory and all it holds on the model's write queue. The result is false
		/// when it is in use, so that the caller tries again later.
		/// </summary>
		public IRxAsyncOperation<bool> DeleteDirectory(string path, TaskPriority priority) {
			return _modelQueue.QueueWrite(() => {
				try {
					if (Directory.Exists(path)) {
						Directory.Delete(path, true);
					}
					return true;
				} catch (IOException ex) {
					LogUtil.Info(Log, ex, "DeleteDirectory failed. path={0}", path);
					return false;
				} catch (UnauthorizedAccessException ex) {
					LogUtil.Info(Log, ex, "DeleteDirectory failed. path={0}", path);
					return false;
				}
			}, "DeleteDirectory", priority);
		}

		#endregion

		#region ImageService.IHost, SiteManager.IHost

		public int MaxImageThreads {
			get { return Math.Max(Environment.ProcessorCount / 2, 1); }
		}

		public int MaxSiteThreads {
			get { return 2; }
		}

		public ISiteImageAccessor ImageAccessor {
			get { return _imageService.SiteAccessor; }
		}

		public DelegatingAsyncOperation<T> CreateUIOperation<T>(bool alwaysAsync) {
			return _runtime.CreateUIOperation<T>(alwaysAsync);
		}

		/// <summary>
		/// A change seen in a watched folder synchronises the import source of that device.
		/// </summary>
		public void RequestScan(string deviceId, bool fullScan, TaskPriority priority) {
			var svc = _runtime.CoreService;
			if (svc == null || !svc.IsStarted) {
				return;
			}
			var source = svc.ThisClient.GetSourceByDeviceId(deviceId);
			if (source == null) {
				Log.Info("RequestScan: no source. deviceId={0}", deviceId);
				return;
			}
			svc.ThisClient.SynchronizeSource(source.Id, fullScan, priority);
		}

		#endregion

		#region ServerService.IHost

		public string UniqueDeviceId {
			get { return _constants.InstallId; }
		}

		public string OSVersion {
			get { return Environment.OSVersion.Version.ToString(); }
		}

		public string LicenseeType {
			get { return _constants.ServerLicenseeType; }
		}

		public int MaxServerThreads {
			get { return 4; }
		}

		public void OnClientObsolete() {
			_runtime.HandleClientObsolete();
		}

		public void OnAccountDeleted() {
			_runtime.HandleAccountDeleted();
		}

		public void OnNetworkError() {
			_runtime.HandleNetworkError();
		}

		/// <summary>
		/// The server did not know this client on an authorised call. As SyncUtil.TryCheckClientDeleted
		/// does, the current account is reloaded unless its client is already marked deleted; the
		/// reload marks the client deleted when the server no longer has it.
		/// </summary>
		public void CheckClientDeleted() {
			Log.Warn("This client is not registered on the server.");
			CoreService svc = _runtime.CoreService;
			if (svc == null || !svc.IsStarted) {
				return;
			}
			var account = svc.Account;
			if (!account.Client.IsClientDeleted) {
				account.Reload(TaskPriority.Request);
			}
		}

		#endregion

		public virtual void Dispose() {
			_runtime.NetworkAvailablityChanged -= onNetworkAvailablityChanged;
			_globalServer.SafeDispose();
			_localServer.SafeDispose();
		}
	}
}
