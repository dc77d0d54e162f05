/*
 * Runs one account's sync model: it holds the host's services, the database mappers and the
 * runtime account, client and import-source objects, and passes them to the logic classes. Start
 * loads stored data through ModelInitLogic, builds the runtime objects, creates the site, image
 * and server services, subscribes to mapper events, sets IsStarted and, one second later, runs
 * StartTasks. ModelLogicHost is the one object handed to every logic class. It sends queueing,
 * mappers and server access back to CoreService and builds a new logic object for each operation.
 * CoreModelState keeps status flags and raises StateChanged, and DelayedTaskExecutor runs stored
 * delayed tasks when the app is idle and reschedules itself. Shutdown clears IsStarted first, so
 * that handlers arriving late do nothing, then cancels work and shuts the services down within one
 * shared time budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Entities.Impl;
using Scene.Model.Core.Logic;
using Scene.Model.Core.Logic.Account;
using Scene.Model.Core.Logic.Sys;
using Scene.Model.Core.Logic.Sys.DelayedTasks;
using Scene.Model.Core.Logic.Sync;
using Scene.Model.Core.Logic.Sync.Client;
using Scene.Model.Core.Logic.Sync.Folder;
using Scene.Model.Core.Logic.Sync.Photo;
using Scene.Model.Core.Logic.Sync.Source;
using Scene.Model.Core.Util;
using Scene.Model.Image;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Site;
using Scene.Model.Values;
using Scene.Model.Values.Requests;

namespace Scene.Model.Core
{
    /// <summary>
    /// The constructor builds the parts that need no account, and Start fills in the rest.
    /// _account, the mappers and the three services stay null until Start runs, so most members
    /// other than Start, Shutdown and Dispose need Start to have run first.
    /// </summary>
    public class CoreService : IDisposable
    {
        /// <summary>
        /// Supplies platform services and limits. CreateModelQueue is called once, in the
        /// CoreService constructor. The site, image and server factories are called once each, in
        /// Start. The Max* and IdleWaitInMillis values are read again on each use, so the host may
        /// change them while running.
        /// </summary>
        public interface IHost
        {
            IModelMapperRuntime ModelRuntime { get; }
            
            IAsyncReadWriteTaskQueue CreateModelQueue();
            
            ISiteManager CreateSiteManager();
            
            /// <summary>
            /// Start calls this only after the CAccount is built, so the image service receives the
            /// live account instance.
            /// </summary>
            IImageService CreateImageService(CAccount account);
            
            IServerService CreateServerService();
            
            string InstallId { get; }
            
            string HardwareModel { get; }
            
            string MachineName { get; }
            
            string PreferredLanguageCode { get; }
            
            string ClientVersion { get; }
            
            int TimeZoneOffset { get; }
            
            /// <summary>
            /// CoreModelState reads this when NetworkAvailabilityChanged fires and in Refresh; the
            /// value None turns the network-error flag on.
            /// </summary>
            NetworkAvailability NetworkAvailability { get; }
            
            event Action NetworkAvailabilityChanged;
            
            /// <summary>
            /// ModelLogicHost.UpdateMaxExecutions uses this as the pixnail populate limit while the
            /// app is visible. It uses half of it, but at least 1, otherwise.
            /// </summary>
            int MaxPixnailPopulate { get; }
            
            /// <summary>
            /// Scaled in the same way as MaxPixnailPopulate, for the pixnail upload executor.
            /// </summary>
            int MaxPixnailUpload { get; }

            /// <summary>
            /// ModelLogicHost.MaxSynchronize returns this unless the account is quota limited, in
            /// which case it returns 1.
            /// </summary>
            int MaxSynchronize { get; }
            
            int IdleWaitInMillis { get; }

            /// <summary>
            /// Logic code reaches this through the explicit DirectoryDeleteLogic.IHost member of
            /// ModelLogicHost.
            /// </summary>
            IRxAsyncOperation<bool> DeleteDirectory(string path, TaskPriority priority);
        }
        
        /// <summary>
        /// Logic classes receive this one object as their host, whichever host interface they need.
        /// Nearly every member either sends the call to the owning CoreService or builds a new
        /// logic object and returns its ExecuteAsync operation. Members that use the owner's
        /// server, site or image accessors throw InvalidOperationException once the owner has
        /// stopped.
        /// </summary>
        protected class ModelLogicHost : 
            IBasicLogicHost, 
            IAsyncCompositeLogicHost, 
            IAccountLogicHost, 
            ISyncLogicHost, 
            IModelLogicHost,
            CAccount.IAccountHost, 
            CoreModelEntity.IHost, 
            CClient.IClientHost, 
            CImportSource.IImportSourceHost, 
            PixnailUploadLogic.IHost, 
            SourceFolderPopulatePhotosLogic.IHost, 
            SourceFolderUploadPhotosLogic.IHost,
            SourceFolderPrepareUploadPhotosLogic.IHost,
            SourceFolderCreateServerLogic.IHost, 
            ModelDispatcher.IHost,
            AppState.IHost,
            DelayedTaskExecuteLogic.IHost,
            LocalPixnailDeleteLogic.IHost,
            DirectoryDeleteLogic.IHost,
            ICancelable
        {
            private readonly CoreService _owner;
            /// <summary>
            /// Executors keyed by id. The DoBegin of each one calls back into the matching *Core
            /// method of this host, and Cancel stops all three.
            /// </summary>
            private readonly SourceFolderCreateServerExecutor _sourceFolderCreateServer;
            private readonly PopulatePixnailExecutor _populatePixnail;
            private readonly UploadPixnailExecutor _uploadPixnail;
            
            public ModelLogicHost(CoreService owner)
            {
                _owner = owner;
                _sourceFolderCreateServer = new SourceFolderCreateServerExecutor(this);
                _populatePixnail = new PopulatePixnailExecutor(this);
                _uploadPixnail = new UploadPixnailExecutor(this);
            }
            
            /// <summary>
            /// Each Cancel call is the left operand of &amp;&amp;, so all three executors are
            /// cancelled even after one returns false. The result is true only if every one
            /// returned true.
            /// </summary>
            public bool Cancel()
            {
                var ret = true;
                ret = _sourceFolderCreateServer.Cancel() && ret;
                ret = _populatePixnail.Cancel() && ret;
                ret = _uploadPixnail.Cancel() && ret;
                return ret;
            }
            
            /// <summary>
            /// When active, the host maxima apply as they are; otherwise half of each, at least 1.
            /// For example, a populate maximum of 5 gives 5 when active and 2 otherwise, and a
            /// maximum of 1 gives 1 in both cases, because 1 / 2 is 0 and is raised to 1. Start
            /// calls this with true, and OnAppStateChanged calls it with AppState.IsVisible.
            /// </summary>
            public void UpdateMaxExecutions(bool active)
            {
                var maxpop = _owner._host.MaxPixnailPopulate;
                _populatePixnail.MaxExecutions = active ? maxpop : Math.Max(maxpop / 2, 1);
                
                var maxup = _owner._host.MaxPixnailUpload;
                _uploadPixnail.MaxExecutions = active ? maxup : Math.Max(maxup / 2, 1);
            }
            
            #region IBasicLogicHost, IAsyncCompositeLogicHost, IAccountLogicHost, ISyncLogicHost, IModelLogicHost
            
            /// <summary>
            /// This is null until Start has built the account.
            /// </summary>
            public CAccount Current
            {
                get { return _owner.Account; }
            }
            
            public ITransaction BeginTransaction()
            {
                return _owner.BeginTransaction();
            }
            
            /// <summary>
            /// All four queue helpers hand the work to the owner. The owner runs the task inside a
            /// mapper read or write scope and wraps unexpected exceptions.
            /// </summary>
            public IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority)
            {
                return _owner.QueueRead(task, name, priority);
            }
            
            public IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
            {
                return _owner.QueueRead(task, name, priority, delayInMillis);
            }
                
            public IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority)
            {
                return _owner.QueueWrite(task, name, priority);
            }
                
            public IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
            {
                return _owner.QueueWrite(task, name, priority, delayInMillis);
            }
            
            /// <summary>
            /// Runs through the site manager instead of the model queue, so no mapper read or write
            /// scope is opened around the task.
            /// </summary>
            public IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority)
            {
                return _owner.Dispatch(task, name, priority);
            }
            
            /// <summary>
            /// Each mapper property reads _owner._modelMappers at call time; that field is null
            /// until Start assigns it.
            /// </summary>
            public ISyncDataMapper SyncData
            {
                get { return _owner._modelMappers.SyncData; }
            }
            
            public IAccountMapper Account
            {
                get { return _owner._modelMappers.Account; }
            }

            public IClientMapper Client
            {
                get { return _owner._modelMappers.Client; }
            }

            public IProfileMapper Profile
            {
                get { return _owner._modelMappers.Profile; }
            }
            
            public IImportSourceMapper ImportSource
            {
                get { return _owner._modelMappers.ImportSource; }
            }

            public ISourceFolderMapper SourceFolder 
            { 
                get { return _owner._modelMappers.SourceFolder; }
            }
            
            public IPhotoMapper Photo
            {
                get { return _owner._modelMappers.Photo; }
            }

            public IPixnailMapper Pixnail
            {
                get { return _owner._modelMappers.Pixnail; }
            }

            public IDelayedTaskMapper DelayedTask
            {
                get { return _owner._modelMappers.DelayedTask; }
            }

            /// <summary>
            /// Builds a new runtime wrapper on each call. Start calls it for each stored source
            /// paired with its root folder.
            /// </summary>
            public CImportSource ToRuntime(DbImportSource db, DbSourceFolder root)
            {
                return new CImportSource(this, db, root);
            }
            
            /// <summary>
            /// Reads the owner's guarded property, so it throws InvalidOperationException before
            /// Start and after Shutdown.
            /// </summary>
            IModelServerAccessor IModelLogicHost.ServerAccessor
            {
                get { return _owner.ModelServerAccessor; }
            }

            /// <summary>
            /// Searches only the sources the current client holds. The owner's mapper handlers
            /// treat a null result from GetSourceById as "not held".
            /// </summary>
            CImportSource ISyncLogicHost.GetRuntimeSource(int sourceId)
            {
                return _owner.ThisClient.GetSourceById(sourceId);
            }
            
            /// <summary>
            /// True only on the model queue's write thread, the thread where DispatchInModelThread
            /// and QueueWrite tasks run.
            /// </summary>
            public bool IsInModelThread
            {
                get { return _owner._modelQueue.IsInWriteThread; }
            }
            
            /// <summary>
            /// Runs the action as a High-priority write task that returns null. It therefore runs
            /// inside the mapper write scope and is ordered with the other queued writes.
            /// </summary>
            public IRxAsyncOperation DispatchInModelThread(Action action)
            {
                return _owner.QueueWrite<object>(delegate {
                    action();
                    return null; 
                }, 
                nameof(DispatchInModelThread), TaskPriority.High);
            }
            
            public IModelDispatcher Dispatcher
            {
                get { return _owner._modelDispatcher; }
            }
            /// <summary>
            /// Each account method builds a fresh logic object and returns the operation from its
            /// ExecuteAsync; nothing is cached between calls.
            /// </summary>
            public IRxAsyncOperation UpdateAccessToken(int accountId, string accessToken, TaskPriority priority)
            {
                var logic = new AccountUpdateAuthTokenLogic(this, accountId, accessToken, priority);
                return logic.ExecuteAsync();
            }
            
            public IRxAsyncOperation Reload(int accountId, TaskPriority priority)
            {
                var logic = new AccountReloadLogic(this, _owner.ModelServerAccessor, accountId, priority);
                return logic.ExecuteAsync();
            }
            
            /// <summary>
            /// Uses the current account's id. After a successful login a client update check starts
            /// at Normal priority; the returned operation is the login itself and does not wait for
            /// that check.
            /// </summary>
            public IRxAsyncOperation Login(string email, string password, TaskPriority priority)
            {
                var op = new AccountLoginLogic(this, _owner.ModelServerAccessor, Current.Id, email, password, priority).ExecuteAsync();
                op.Completed += () => {
                    if (op.Status == AsyncOperationStatus.Succeeded)
                        _owner.ThisClient.CheckUpdate(TaskPriority.Normal);
                };
                return op;
            }
            
            /// <summary>
            /// Same flow as Login, but registration uses a device token secret. A success also
            /// starts a client update check.
            /// </summary>
            public IRxAsyncOperation RegisterByDeviceTokenSecret(string deviceTokenSecret, TaskPriority priority)
            {
                var op = new AccountRegisterByDeviceTokenSecret(
                    this, _owner.ModelServerAccessor, Current.Id,
                    deviceTokenSecret, priority).ExecuteAsync();
                
                op.Completed += () => {
                    if (op.Status == AsyncOperationStatus.Succeeded)
                        _owner.ThisClient.CheckUpdate(TaskPriority.Normal);
                };
                return op;
            }
            
            /// <summary>
            /// Unlike Login and RegisterByDeviceTokenSecret, this starts no update check when it
            /// succeeds.
            /// </summary>
            public IRxAsyncOperation Reauthorize(string email, string password, TaskPriority priority)
            {
                return new AccountReauthorizeLogic(this, _owner.ModelServerAccessor, Current.Id, email, password, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<RnRedirectToken> GetRedirectToken(CAccount account, TaskPriority priority)
            {
                return _owner.ModelServerAccessor.Internal.GetRedirectToken(account, priority);
            }
            
            /// <summary>
            /// The flag is taken from the account's IsAuthorized at call time and negated, because
            /// CoreModelState stores the unauthorized side.
            /// </summary>
            public void OnAuthorized(bool authorized, bool forceEvents)
            {
                _owner._modelState.SetUnauthorized(!_owner.Account.IsAuthorized, forceEvents);
            }
            
            /// <summary>
            /// The state copies the account's own IsQuotaExceeded at call time.
            /// </summary>
            public void OnQuotaExceeded(bool exceeded, bool forceEvents)
            {
                _owner._modelState.SetQuotaExceeded(_owner.Account.IsQuotaExceeded, forceEvents);
            }
            public IRxAsyncOperation<CImportSource> RegisterImportSource(IImportSourceCreateRequest request, int clientId, TaskPriority priority)
            {
                // Only this device's client may register sources, so any other client id throws at
                // once instead of returning a failed operation.
                if (clientId != _owner.ThisClient.Id)
                    throw new InvalidOperationException("Not this client.");
                    
                return new ImportSourceRegisterLogic(
                    this, _owner.SiteManager, 
                    _owner.ModelServerAccessor.Sync, request, priority).ExecuteAsync();
            }
                
            public IRxAsyncOperation<bool> DeleteImportSource(CImportSource source, TaskPriority priority)
            {
                return new ImportSourceDeleteLogic(
                    this, 
                    _owner.ModelServerAccessor.Sync, 
                    _owner.SiteManager, 
                    source, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation ApplyServerSources(CClient client, TaskPriority priority)
            {
                return new ImportSourceSyncServerLogic(
                    this, 
                    _owner.ModelServerAccessor.Sync,
                    _owner.SiteManager, 
                    client, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation InitImportSources(CClient client, TaskPriority priority)
            {
                return new ClientInitImportSourcesLogic(
                    this, 
                    client,
                    priority).ExecuteAsync();;
            }
            
            /// <summary>
            /// The logic object is created only when AppState's idle queue runs the callback, so
            /// deletion waits for an idle slot. AppState.IHost.MaxIdleExecutions limits those slots
            /// to one at a time.
            /// </summary>
            public IRxAsyncOperation<int> PixnailDelete(CClient client, TaskPriority priority)
            {
                return _owner._appState.QueueIdle(delegate {
                    return new PixnailDelayedActionLogic(this, DelayedTask, true, 50, priority).ExecuteAsync();
                }, priority);
            }
            
            /// <summary>
            /// Needs both an authorized account and a network availability other than None on the
            /// server service.
            /// </summary>
            public bool IsServerServiceAvailable
            {
                get { return _owner.Account.IsAuthorized && IsNetworkAvailable; }
            }
            /// <summary>
            /// Takes the value from the account at call time, not from the argument.
            /// </summary>
            public void OnAccountDeleted(bool deleted, bool forceEvents)
            {
                _owner._modelState.SetAccountDeleted(_owner.Account.IsAccountDeleted, forceEvents);
            }
            
            /// <summary>
            /// Takes the value from ThisClient at call time, like OnClientDeleted below.
            /// </summary>
            public void OnClientObsolete(bool clientObsolete, bool forceEvents)
            {
                _owner._modelState.SetClientObsolete(_owner.ThisClient.IsClientObsolete, forceEvents);
            }
                
            public void OnClientDeleted(bool clientDeleted, bool forceEvents)
            {
                _owner._modelState.SetClientDeleted(_owner.ThisClient.IsClientDeleted, forceEvents);
            }
                
            public IRxAsyncOperation<RnClientNegotiationResult> CheckUpdate(CClient client, TaskPriority priority)
            {
                return new ClientCheckUpdateLogic(
                    this, Photo,
                    _owner.ModelServerAccessor.Internal, client, priority).ExecuteAsync();
            }
            
            /// <summary>
            /// Unlike the neighbouring callbacks, this passes its argument straight to the model
            /// state.
            /// </summary>
            public void OnClientUpdateAvailable(bool available, bool forceEvents)
            {
                _owner._modelState.SetClientUpdateAvailable(available, forceEvents);
            }
            
            /// <summary>
            /// Synchronize start, completion and cancellation all just drop the cached source list
            /// and recompute the busy state, through OnSourcesChanged.
            /// </summary>
            public void OnSynchronizeStarted(CImportSource source)
            {
                _owner._modelState.OnSourcesChanged();
            }
            
            public void OnSynchronizeCompleted(CImportSource source, IRxAsyncOperation op)
            {
                _owner._modelState.OnSourcesChanged();
            }
            
            public void OnSynchronizeCanceled()
            {
                _owner._modelState.OnSourcesChanged();
            }
            
            /// <summary>
            /// A quota-limited account synchronizes one source at a time, whatever the host allows.
            /// </summary>
            public int MaxSynchronize
            {
                get
                {
                    if(_owner.Account.IsQuotaLimited) 
                        return 1;
                    return _owner._host.MaxSynchronize;
                }
            }

            public IRxAsyncOperation SetLicensee(string licenseeType, 
                string licenseeReferenceToken, 
                TaskPriority priority)
            {
                return _owner.ModelServerAccessor.Internal.SetLicensee(Current, 
                    new RnLicenseeRequest() {
                        LicenseeType = licenseeType, 
                        LicenseeReferenceToken = licenseeReferenceToken}, priority);
            }

            /// <summary>
            /// The server result is turned into a DeviceAuthToken in the success callback. Callers
            /// receive retOp, not the server operation itself.
            /// </summary>
            public IRxAsyncOperation<DeviceAuthToken> GetDeviceAuthToken(string machineName, TaskPriority priority)
            {
                var retOp = new DelegatingAsyncOperation<DeviceAuthToken>();
                retOp.AttachSucceeded(_owner.ModelServerAccessor.Account.CreateDeviceAuthToken(
                    Current, RnDeviceAuthTokenType.URL,
                    machineName, priority),
                res => retOp.Succeeded(new DeviceAuthToken(res)));
                return retOp;
            }

            /// <summary>
            /// Brings the source's folders in line with the site's folder tree, starting from the
            /// given folder. scanOnAdded is handed to the logic unchanged.
            /// </summary>
            public IRxAsyncOperation ApplySiteFolders(
                CImportSource source, CSourceFolder from,
                bool scanOnAdded, TaskPriority priority)
            {
                return new SourceFolderApplySiteFoldersLogic(
                    this, _owner.SiteManager,
                    source, from, 
                    scanOnAdded, priority).ExecuteAsync();
            }

            public IRxAsyncOperation ApplyServerFolders(CImportSource source, TaskPriority priority)
            {
                return new SourceFolderApplyServerFoldersLogic(
                    this, _owner.ModelServerAccessor.Sync, _owner.SiteManager, 
                    source, false, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation DeleteServerFolders(CImportSource source, TaskPriority priority)
            {
                return new SourceFolderDeleteServerLogic(
                    this, _owner.ModelServerAccessor.Sync,
                    source, priority).ExecuteAsync();
            }
            
            /// <summary>
            /// background selects ImportSourceUpdateBackgroundLogic; otherwise
            /// ImportSourceUpdateUILogic runs. Both take the same arguments.
            /// </summary>
            public IRxAsyncOperation UpdateSource(
                int sourceId, ImportSourceUpdateRequest request,
                bool background, TaskPriority priority)
            {
                if (background)
                {
                    return new ImportSourceUpdateBackgroundLogic(
                        this, _owner.ModelServerAccessor.Sync,
                        sourceId, request, priority).ExecuteAsync();
                }
                return new ImportSourceUpdateUILogic(
                    this, _owner.ModelServerAccessor.Sync, 
                    sourceId, request, priority).ExecuteAsync();
            }

            public IRxAsyncOperation<IPhotoUploadStatistics> GetSourcePhotoStatistics
            (int sourceId, TaskPriority priority)
            {
                return new ImportSourceGetUploadStatisticsLogic(
                    this, sourceId, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation PrepareUploadSourcePhotos(CImportSource source, TaskPriority priority)
            {
                return new ImportSourceUpdateServerLogic(
                    this, _owner.ModelServerAccessor.Sync, source, 
                    priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<IPhotoUploadStatistics> SetSourceScanEnd(int sourceId, TaskPriority priority)
            {
                return new ImportSourceSiteScanEndLogic(this, 
                    sourceId, priority).ExecuteAsync();
            }
            
            CAccount CImportSource.IImportSourceHost.Account
            {
                get { return _owner.Account; }
            }
            
            /// <summary>
            /// Uses the server service's availability, not the host's. _serverService is null
            /// before Start, so reading this earlier throws NullReferenceException.
            /// </summary>
            public bool IsNetworkAvailable
            {
                get { return _owner._serverService.NetworkAvailability != NetworkAvailability.None; }
            }
            
            public int MaxConcurrentFolderSync
            {
                get { return _owner.ThisClient.MaxConcurrentFolderSync; }
            }
            
            /// <summary>
            /// Relies on the declaration order of SourceStatus. Only statuses strictly after
            /// FolderCreated and before Uploading notify the model state; FolderCreated and
            /// Uploading themselves do not.
            /// </summary>
            public void OnSourceStatusChanged(CImportSource source, SourceStatus status)
            {
                if (status > SourceStatus.FolderCreated && status < SourceStatus.Uploading)
                    _owner._modelState.OnSourceStatusChange(source);
            }
            
            public IRxAsyncOperation UpdateFolder(int folderId, 
                SourceFolderUpdateRequest request,
                TaskPriority priority)
            {
                return new SourceFolderUpdateLogic(
                    this, _owner.ModelServerAccessor.Sync, 
                    folderId, request, priority).ExecuteAsync();
            }
                
            public IRxAsyncOperation DeleteFolder(int folderId,
                TaskPriority priority)
            {
                return new SourceFolderDeleteLogic(
                    this, _owner.ModelServerAccessor.Sync, 
                    folderId, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<CSourceFolder> AddFolder(CSourceFolder parent, 
                ISiteFolderTree child, TaskPriority priority)
            {
                return new SourceFolderCreateLogic(this, parent, child, priority)
                    .ExecuteAsync();
            }
            
            /// <summary>
            /// This overload scans only the updated and deleted file references it is given. The
            /// overload below scans the whole folder.
            /// </summary>
            public IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, 
                ICollection<ISourceFolderFileRef> updated, 
                ICollection<ISourceFolderFileRef> deleted,
                TaskPriority priority)
            {
                return new SourceFolderScanChangedPhotosLogic(
                    this, folder, folder.Site, 
                    updated, deleted, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, TaskPriority priority)
            {
                return new SourceFolderScanPhotosLogic(this, folder, folder.Site, 100, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<int> PrepareUploadFolderPhotos(CSourceFolder folder, 
                TaskPriority priority)
            {
                return new SourceFolderPrepareUploadPhotosLogic(
                    this, _owner.ModelServerAccessor.Sync,
                    folder, priority).ExecuteAsync();
            }
            
            /// <summary>
            /// max limits this call; the fixed second number is passed to the logic unchanged.
            /// </summary>
            public IRxAsyncOperation<IPhotoSyncLogicResult> PopulateFolderPhotos(CSourceFolder folder, 
                int max,
                TaskPriority priority)
            {
                return new SourceFolderPopulatePhotosLogic(this, folder, max, 20, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<IPhotoSyncLogicResult> UploadFolderPhotos(CSourceFolder folder, 
                int max,
                TaskPriority priority)
            {
                return new SourceFolderUploadPhotosLogic(
                    this, _owner.ModelServerAccessor.Sync,
                    folder, max, 10, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<bool> QueryFolderExistsInServer(
                CSourceFolder folder,
                TaskPriority priority)
            {
                return new SourceFolderQueryExistsInServerLogic(
                    this, _owner.ModelServerAccessor.Sync, 
                    folder, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<IList<int>> ExcludeFolderScan(CSourceFolder folder,
                TaskPriority priority)
            {
                return new SourceFolderExcludeLogic(
                    this, _owner.ModelServerAccessor.Sync,
                    folder, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<IPhotoSyncLogicResult> DownloadFolderPhotos(CSourceFolder folder,
                TaskPriority priority)
            {
                return new SourceFolderDownloadPhotosLogic(
                    this, _owner.ModelServerAccessor.Sync,
                    _owner.ModelServerAccessor.Photo,
                    folder, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<IList<int>> IncludeFolderScan(CSourceFolder folder,
                bool recursively,
                TaskPriority priority)
            {
                return new SourceFolderIncludeLogic(
                    this, _owner.ModelServerAccessor.Sync,
                    folder, recursively, priority).ExecuteAsync();
            }
            
            public IRxAsyncOperation<IPhotoUploadStatistics> GetFolderPhotoStatistics
            (int folderId, TaskPriority priority)
            {
                return new SourceFolderGetUploadStatisticsLogic(
                    this, folderId, priority).ExecuteAsync();
            }

            /// <summary>
            /// Goes through _populatePixnail, whose MaxExecutions UpdateMaxExecutions sets; the
            /// executor's DoBegin calls PopulatePixnailCore.
            /// </summary>
            public IRxAsyncOperation<IPixnailRef> PopulatePixnail(int pixnailId, TaskPriority priority)
            {
                return _populatePixnail.Begin(pixnailId, priority);
            }
            
            /// <summary>
            /// Virtual so that a subclass can replace how one pixnail is populated without going
            /// around the executor.
            /// </summary>
            protected virtual IRxAsyncOperation<IPixnailRef> PopulatePixnailCore(int pixnailId, TaskPriority priority)
            {
                return new PixnailPopulateLogic(
                    this, _owner.ImageService.ModelAccessor, pixnailId, priority).ExecuteAsync();
            }
            
            /// <summary>
            /// Goes through _uploadPixnail, which UpdateMaxExecutions limits in the same way; its
            /// DoBegin calls UploadPixnailCore.
            /// </summary>
            public IRxAsyncOperation<IPixnailRef> UploadPixnail(int pixnailId, TaskPriority priority)
            {
                return _uploadPixnail.Begin(pixnailId, priority);
            }
            
            protected virtual IRxAsyncOperation<IPixnailRef> UploadPixnailCore(int pixnailId, TaskPriority priority)
            {
                return new PixnailUploadLogic(
                    this, _owner.ModelServerAccessor.Photo, 
                    _owner.ImageService.ModelAccessor, 
                    pixnailId, priority).ExecuteAsync();
            }

            /// <summary>
            /// Keyed by folder.Id through the executor's GetId. The actual work is done in
            /// CreateSourceFolderInServerCore.
            /// </summary>
            public IRxAsyncOperation CreateSourceFolderInServer(CSourceFolder folder, TaskPriority priority)
            {
                return _sourceFolderCreateServer.Begin(folder, priority);
            }
            
            protected IRxAsyncOperation<DbSourceFolder> CreateSourceFolderInServerCore(
                CSourceFolder folder, 
                TaskPriority priority)
            {
                return new SourceFolderCreateServerLogic(
                    this, 
                    _owner.ModelServerAccessor.Sync, 
                    folder, priority).ExecuteAsync();
            }

            #endregion
            
            #region AppState.IHost
            
            int AppState.IHost.IdleWaitInMillis
            {
                get { return _owner._host.IdleWaitInMillis; }
            }
            
            /// <summary>
            /// Allows one idle execution at a time, so PixnailDelete and the delayed-task runs
            /// queued through AppState.QueueIdle share that one slot.
            /// </summary>
            int AppState.IHost.MaxIdleExecutions
            {
                get
                {
                    return 1;
                }
            }
            
            /// <summary>
            /// Wraps the Action as a Func returning null so that SiteManager.Schedule can run it at
            /// Normal priority. The SiteManager property throws once the owner has stopped.
            /// </summary>
            ICancelable AppState.IHost.Schedule(Action action, string name, int timeoutInMillis)
            {
                return _owner.SiteManager.Schedule<object>(delegate { action(); return null; }, 
                    name, TaskPriority.Normal, timeoutInMillis);
            }
            
            #endregion
            
            #region LocalPixnailDeleteLogic.IHost
            
            IModelImageAccessor LocalPixnailDeleteLogic.IHost.ImageAccessor
            {
                get { return _owner.ImageService.ModelAccessor; }
            }
            
            #endregion
            
            #region DirectoryDeleteLogic.IHost
            
            IRxAsyncOperation<bool> DirectoryDeleteLogic.IHost.DeleteDirectory(string path, TaskPriority priority)
            {
                return _owner._host.DeleteDirectory(path, priority);
            }
            
            #endregion
            
            /// <summary>
            /// Maps each folder to its Id and starts the work through the host's
            /// CreateSourceFolderInServerCore. No per-call state is kept, so state is always null.
            /// </summary>
            private class SourceFolderCreateServerExecutor : SingleIdAsyncExecutor<DbSourceFolder, int, CSourceFolder>
            {
                private ModelLogicHost _owner;
                
                public SourceFolderCreateServerExecutor(ModelLogicHost owner) : base(false)
                {
                    _owner = owner;
                }
                
                protected override IRxAsyncOperation<DbSourceFolder> DoBegin(CSourceFolder arg, 
                    TaskPriority priority, out object state)
                {
                    state = null;
                    return _owner.CreateSourceFolderInServerCore(arg, priority);
                }
                
                protected override int GetId(CSourceFolder folder)
                {
                    return folder.Id;
                }
            }
            
            /// <summary>
            /// Keyed by the pixnail id itself. Start calls UpdateMaxExecutions(true), which
            /// overwrites MaxExecutions.
            /// </summary>
            private class PopulatePixnailExecutor : SingleIdLimitedAsyncExecutor<IPixnailRef, int, int>
            {
                private ModelLogicHost _owner;
                
                public PopulatePixnailExecutor(ModelLogicHost owner) : base(false, 1)
                {
                    _owner = owner;
                }
                
                protected override IRxAsyncOperation<IPixnailRef> DoBegin(int arg, TaskPriority priority, out object state)
                {
                    state = null;
                    return _owner.PopulatePixnailCore(arg, priority);
                }
                
                protected override int GetId(int id)
                {
                    return id;
                }
            }
            
            /// <summary>
            /// Same shape as PopulatePixnailExecutor, but DoBegin starts an upload instead.
            /// </summary>
            private class UploadPixnailExecutor : SingleIdLimitedAsyncExecutor<IPixnailRef, int, int>
            {
                private ModelLogicHost _owner;
                
                public UploadPixnailExecutor(ModelLogicHost owner) : base(false, 1)
                {
                    _owner = owner;
                }
                
                protected override IRxAsyncOperation<IPixnailRef> DoBegin(int arg, TaskPriority priority, out object state)
                {
                    state = null;
                    return _owner.UploadPixnailCore(arg, priority);
                }
                
                protected override int GetId(int id)
                {
                    return id;
                }
            }
        }
        
        /// <summary>
        /// Holds the status flags shown to the UI and raises StateChanged when they change. Each
        /// setter does nothing until the owner is started, so values written before Start are
        /// ignored; Start calls Refresh afterwards to load the real values.
        /// </summary>
        protected class CoreModelState : ICoreModelState, IDisposable
        {
            private readonly CoreService _owner;
            private readonly IHost _host;
            
            /// <summary>
            /// Each flag is 0 or 1, stored in an int so that Interlocked.Exchange can swap it and
            /// return the old value in one step.
            /// </summary>
            private int _networkError;
            private int _unauthorized;
            private int _quotaExceeded;
            /// <summary>
            /// 300 seconds. It is compared with differences of RxTypeUtil.JavaTimeNow, which
            /// Shutdown also treats as milliseconds.
            /// </summary>
            private const int QuotaExceededSyncInterval = 300 * 1000;
            /// <summary>
            /// Clock value, limit and used count saved at the last accepted quota recovery.
            /// beginSynchronizeAllAfterQuotaExceeded checks them to skip repeated recoveries.
            /// </summary>
            private long _lastQuotaExceededSync;
            private int _lastQuotaLimit;
            private int _lastQuotaUsed;
            private int _accountDeleted;
            private int _clientObsolete;
            private int _clientDeleted;
            private int _clientUpdateAvailable;
            
            /// <summary>
            /// Cached result of GetSynchronizingSources. Null means "rebuild on next read", and
            /// OnSourcesChanged sets it back to null.
            /// </summary>
            private CImportSource[] _sources;
            private readonly object _sourcesLock = new object();
            
            /// <summary>
            /// Subscribes to the host at construction, before Start. The setters ignore calls until
            /// IsStarted is true, so early events have no effect.
            /// </summary>
            public CoreModelState(CoreService owner)
            {
                _owner = owner;
                _host = owner._host;
                _host.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
            
            protected bool IsStarted
            {
                get { return _owner.IsStarted; }
            }
            
            /// <summary>
            /// Unsubscribes the handler added in the constructor. Shutdown, or Dispose when not
            /// started, calls this.
            /// </summary>
            public void Dispose()
            {
                _host.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            }
            
            /// <summary>
            /// Passes forceEvents true, so StateChanged(NetworkError) is raised on every host
            /// notification, even when the flag keeps its value.
            /// </summary>
            protected virtual void OnNetworkAvailabilityChanged()
            {
                SetNetworkError(_host.NetworkAvailability == NetworkAvailability.None, true);
            }
            
            /// <summary>
            /// The network flag is refreshed even for unregistered accounts. The account and client
            /// flags are loaded only for registered accounts, without forced events, so only real
            /// changes raise StateChanged.
            /// </summary>
            public void Refresh()
            {
                OnNetworkAvailabilityChanged();
                if (!_owner.Account.AccountStatus.IsRegistered())
                    return;
                    
                SetUnauthorized(!_owner.Account.IsAuthorized, false);
                SetAccountDeleted(_owner.Account.IsAccountDeleted, false);
                SetQuotaExceeded(_owner.Account.IsQuotaExceeded, false);
                
                SetClientUpdateAvailable(_owner.ThisClient.IsUpdateAvailable, false);
                SetClientObsolete(_owner.ThisClient.IsClientObsolete, false);
                SetClientDeleted(_owner.ThisClient.IsClientDeleted, false);
            }
            
            public bool IsNetworkError
            {
                get { return _networkError > 0; }
            }
            
            /// <summary>
            /// Every Set* method follows one pattern. If not started, it returns false. It swaps
            /// the flag atomically. If the value is unchanged, it raises the event only when
            /// forceEvents is set and returns false. Otherwise it logs, runs any recovery work,
            /// raises the event and returns true.
            /// </summary>
            public virtual bool SetNetworkError(bool error, bool forceEvents)
            {
                if (!IsStarted)
                    return false;
                
                var val = error ? 1 : 0;
                var prev = Interlocked.Exchange(ref _networkError, val);
                if (prev == val)
                {
                    if (forceEvents)
                        OnStateChanged(CoreModelStateChangeType.NetworkError);
                    return false;
                }
                
                Log.Info("NetworkError changed {0}->{1}", !error, error);
                
                // When the network comes back for a registered account, the account is reloaded at
                // Background priority and every source is synchronized again.
                if(!error)
                {
                    if(_owner.Account.AccountStatus.IsRegistered())
                    {
                        _owner.Account.Reload(TaskPriority.Background);
                        _owner.ThisClient.SynchronizeAll(false, false, TaskPriority.Normal);
                    }
                }
                OnStateChanged(CoreModelStateChangeType.NetworkError);
                return true;
            }
            
            public bool IsUnauthorized
            {
                get { return _unauthorized > 0; }
            }
            
            /// <summary>
            /// Same pattern. Leaving the unauthorized state reloads the account and synchronizes
            /// all sources, with no registration check.
            /// </summary>
            public virtual bool SetUnauthorized(bool error, bool forceEvents)
            {
                if (!IsStarted)
                    return false;
                
                var val = error ? 1 : 0;
                var prev = Interlocked.Exchange(ref _unauthorized, val);
                if (prev == val)
                {
                    if (forceEvents)
                        OnStateChanged(CoreModelStateChangeType.Unauthorized);
                    return false;
                }
                
                Log.Info("Unauthorized changed {0}->{1}", !error, error);
                
                if (!error)
                {
                    _owner.Account.Reload(TaskPriority.Background);
                    _owner.ThisClient.SynchronizeAll(false, false, TaskPriority.Normal);
                }
                OnStateChanged(CoreModelStateChangeType.Unauthorized);
                return true;
            }
            
            public bool IsQuotaExceeded
            {
                get { return _quotaExceeded > 0; }
            }
            
            /// <summary>
            /// Same pattern. Leaving the quota-exceeded state synchronizes all sources, but only
            /// when beginSynchronizeAllAfterQuotaExceeded accepts it.
            /// </summary>
            public virtual bool SetQuotaExceeded(bool error, bool forceEvents)
            {
                if (!IsStarted)
                    return false;

                var val = error ? 1 : 0;
                var prev = Interlocked.Exchange(ref _quotaExceeded, val);
                if (prev == val)
                {
                    if (forceEvents)
                        OnStateChanged(CoreModelStateChangeType.QuotaExceeded);
                    return false;
                }
                
                Log.Info("QuotaExceeded changed {0}->{1}", !error, error);
                
                if (!error && beginSynchronizeAllAfterQuotaExceeded())
                {
                    _owner.ThisClient.SynchronizeAll(false, false, TaskPriority.Normal);
                }
                OnStateChanged(CoreModelStateChangeType.QuotaExceeded);
                return true;
            }

            /// <summary>
            /// Decides whether a quota recovery should start a full synchronize. It returns false
            /// when the limit has not changed since the last accepted recovery, the used count is
            /// still at or above that limit, and less than QuotaExceededSyncInterval has passed.
            /// </summary>
            private bool beginSynchronizeAllAfterQuotaExceeded()
            {
                var now = RxTypeUtil.JavaTimeNow;
                var limit = _owner.Account.SyncPhotoLimit;
                var used = _owner.Account.SyncPhotoCount;
                var lastSync = _lastQuotaExceededSync;
                
                // Example: the last recovery saved limit 1000. Now limit = 1000, used = 1000 and
                // 60,000 ms have passed, which is below 300,000, so the recovery is skipped. If
                // the limit were raised to 2000, if used dropped to 900, or if 400,000 ms had
                // passed, it would go ahead.
                if (limit == _lastQuotaLimit && used >= _lastQuotaLimit
                    && (now - lastSync) < QuotaExceededSyncInterval)
                {
                    Log.Debug("Recovered from QuotaExceeded skipped. " +
                              "limit={0}->{1}, used={2}->{3}, lastSync={4}",
                              _lastQuotaLimit, limit, _lastQuotaUsed, used, lastSync);
                    return false;
                }
                
                // The clock is moved from lastSync to now only if no other caller changed it since
                // it was read. Of two recoveries at the same moment, only one starts a
                // synchronize.
                if (Interlocked.CompareExchange(
                        ref _lastQuotaExceededSync, now, 
                        lastSync) != lastSync)
                {
                    return false;
                }
                    
                // Saves the limit and used count this recovery used, for the next skip check.
                Interlocked.Exchange(ref _lastQuotaLimit, limit);
                Interlocked.Exchange(ref _lastQuotaUsed, used);
                Log.Debug("Recovered from QuotaExceeded executing. " +
                          "limit={0}->{1}, used={2}->{3}, now={4}",
                          _lastQuotaLimit, limit, _lastQuotaUsed, used, now);
                return true;
            }
            
            public bool IsAccountDeleted
            {
                get { return _accountDeleted > 0; }
            }
            
            /// <summary>
            /// AccountDeleted, ClientObsolete, ClientDeleted and ClientUpdateAvailable use the same
            /// pattern with no recovery work: log and notify only.
            /// </summary>
            public virtual bool SetAccountDeleted(bool error, bool forceEvents)
            {
                if (!IsStarted)
                    return false;

                var val = error ? 1 : 0;
                var prev = Interlocked.Exchange(ref _accountDeleted, val);
                if (prev == val)
                {
                    if (forceEvents)
                        OnStateChanged(CoreModelStateChangeType.AccountDeleted);
                    return false;
                }
                
                Log.Info("AccountDeleted changed {0}->{1}", !error, error);
                OnStateChanged(CoreModelStateChangeType.AccountDeleted);
                return true;
            }
            
            public bool IsClientObsolete
            {
                get { return _clientObsolete > 0; }
            }
            
            public virtual bool SetClientObsolete(bool error, bool forceEvents)
            {
                if (!IsStarted)
                    return false;

                var val = error ? 1 : 0;
                var prev = Interlocked.Exchange(ref _clientObsolete, val);
                if (prev == val)
                {
                    if (forceEvents)
                        OnStateChanged(CoreModelStateChangeType.ClientObsolete);
                    return false;
                }
                
                Log.Info("ClientObsolete changed {0}->{1}", !error, error);
                OnStateChanged(CoreModelStateChangeType.ClientObsolete);
                return true;
            }

            public bool IsClientDeleted
            {
                get { return _clientDeleted > 0; }
            }
            
            public virtual bool SetClientDeleted(bool error, bool forceEvents)
            {
                if (!IsStarted)
                    return false;

                var val = error ? 1 : 0;
                var prev = Interlocked.Exchange(ref _clientDeleted, val);
                if (prev == val)
                {
                    if (forceEvents)
                        OnStateChanged(CoreModelStateChangeType.ClientDeleted);
                    return false;
                }
                
                Log.Info("ClientDeleted changed {0}->{1}", !error, error);
                OnStateChanged(CoreModelStateChangeType.ClientDeleted);
                return true;
            }
            
            public bool IsClientUpdateAvailable
            {
                get { return _clientUpdateAvailable > 0; }
            }
            
            public virtual bool SetClientUpdateAvailable(bool error, bool forceEvents)
            {
                if (!IsStarted)
                    return false;

                var val = error ? 1 : 0;
                var prev = Interlocked.Exchange(ref _clientUpdateAvailable, val);
                if (prev == val)
                {
                    if (forceEvents)
                        OnStateChanged(CoreModelStateChangeType.ClientUpdateAvailable);
                    return false;
                }
                
                Log.Info("ClientUpdateAvailable changed {0}->{1}", !error, error);
                OnStateChanged(CoreModelStateChangeType.ClientUpdateAvailable);
                return true;
            }
            
            /// <summary>
            /// Returns the shared empty array when not started. Otherwise it returns the cached
            /// array, building it under _sourcesLock on the first read after it was cleared.
            /// Callers may get the same array instance more than once.
            /// </summary>
            public IList<CImportSource> SyncSources
            {
                get {
                    if(!IsStarted)
                        return EmptyArrays<CImportSource>.Instance;
                    
                    var ret = _sources;
                    if (ret != null)
                        return ret;

                    lock (_sourcesLock)
                    {
                        ret = _sources;
                        if (ret != null)
                            return ret;
                        
                        ret = _owner.ThisClient.GetSynchronizingSources(); 
                        // The CompareExchange keeps any array already stored in _sources, so every
                        // reader sees one instance until OnSourcesChanged clears it.
                        return Interlocked.CompareExchange(ref _sources, ret, null) ?? ret; 
                    }
                }
            }
            
            /// <summary>
            /// Called for source status changes that ModelLogicHost.OnSourceStatusChanged lets
            /// through; it treats them the same as any other change to the source list.
            /// </summary>
            public virtual void OnSourceStatusChange(CImportSource source)
            {
                if (!IsStarted)
                    return;
                    
                OnSourcesChanged();
            }
            
            /// <summary>
            /// Sets AppState busy while the client is synchronizing, clears the cached source list
            /// so that the next SyncSources read rebuilds it, then notifies listeners.
            /// </summary>
            public virtual void OnSourcesChanged()
            {
                if (!IsStarted)
                    return;
                
                _owner.AppState.IsBusy = _owner.ThisClient.IsSynchronizing;
                Interlocked.Exchange(ref _sources, null);
                OnStateChanged(CoreModelStateChangeType.SyncSourcesChanged);
            }
            
            public event Action<CoreModelStateChangeType> StateChanged;
            
            /// <summary>
            /// Copies the delegate to a local first, so an unsubscribe between the null check and
            /// the call does no harm. A handler exception is logged and swallowed, so the setter
            /// that raised the event still returns its result.
            /// </summary>
            protected virtual void OnStateChanged(CoreModelStateChangeType type)
            {
                if(!IsStarted)
                    return;
                
                var ev = StateChanged;
                if (ev != null)
                {
                    try {
                        ev(type);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Warn(Log, e, "CoreModelStateChanged failed. type={0}", type);
                    }
                }
            }
            
            public override string ToString()
            {
                return "CoreModelState[IsNetworkError=" + IsNetworkError +
                    ", IsUnauthorized=" + IsUnauthorized +
                    ", IsAccountDeleted=" + IsAccountDeleted +
                    ", IsQuotaExceeded=" + IsQuotaExceeded +
                    ", IsClientUpdateAvailable=" + IsClientUpdateAvailable +
                    ", IsClientObsolete=" + IsClientObsolete +
                    ", IsClientDeleted=" + IsClientDeleted + "]";
            }
        }
        
        /// <summary>
        /// Debug switches for setting states by hand. Network, unauthorized and update-available go
        /// straight to the model state with forced events. Client deleted or obsolete and account
        /// deleted or quota go through the CClient and CAccount objects instead.
        /// </summary>
        protected class ModelDebug : IModelDebug
        {
            private readonly CoreService _owner;
            
            public ModelDebug(CoreService owner)
            {
                _owner = owner;
            }
            
            protected CoreModelState State
            {
                get { return _owner._modelState; }
            }
            
            public void SetNetworkError(bool error)
            {
                State.SetNetworkError(error, true);
            }
            
            public void SetClientDeleted(bool clientDeleted)
            {
                _owner.ThisClient.SetClientDeleted(clientDeleted, true);
            }
            
            public void SetClientObsolete(bool obsolete)
            {
                _owner.ThisClient.SetClientObsolete(obsolete, true);
            }
            
            public void SetClientUpdateAvailable(bool available)
            {
                State.SetClientUpdateAvailable(available, true);
            }
            
            public void SetUnauthorized(bool unauthorized)
            {
                State.SetUnauthorized(unauthorized, true);
            }
            
            public void SetAccountDeleted(bool deleted)
            {
                _owner.Account.SetAccountDeleted(deleted, true);
            }
            
            public void SetQuotaExceeded(bool quotaExceeded)
            {
                // The third argument is passed as null.
                _owner.Account.SetQuotaExceeded(quotaExceeded, true, null);
            }
        }
        
        /// <summary>
        /// Runs stored delayed tasks one batch at a time. The result of a run is the next due time,
        /// or null when none is known. OnCompleted then turns that result or failure into a call to
        /// Schedule, which keeps at most one pending timer for the earliest requested time.
        /// </summary>
        protected class DelayedTaskExecutor : SingleAsyncExecutor<DateTime?>
        {
            private readonly CoreService _owner;
            
            /// <summary>
            /// The earliest time requested but not yet started, and the SiteManager timer that will
            /// start it. Both are guarded by lock(this).
            /// </summary>
            private DateTime? _nextSchedule;
            private IRxAsyncOperation _nextScheduleOp;
            
            public DelayedTaskExecutor(CoreService owner) : base(true)
            {
                _owner = owner;
            }
            
            /// <summary>
            /// The pending timer is cancelled first, so it cannot start a new run after the current
            /// one is cancelled.
            /// </summary>
            public override bool Cancel()
            {
                cancelSchedule();
                return base.Cancel();
            }
            
            /// <summary>
            /// A run is starting now, so any pending timer and time are dropped; the run's
            /// OnCompleted schedules the next one.
            /// </summary>
            public override IRxAsyncOperation<DateTime?> Begin(TaskPriority priority)
            {
                cancelSchedule();
                return base.Begin(priority);
            }
            
            /// <summary>
            /// The logic object is kept as state. The run is queued through AppState.QueueIdle at
            /// Normal priority, so it shares the idle slot with other idle work.
            /// </summary>
            protected override IRxAsyncOperation<DateTime?> DoBegin(TaskPriority priority, out object state)
            {
                var logic = new DelayedTaskExecuteLogic(_owner._modelHost, priority);
                state = logic;
                return _owner.AppState.QueueIdle(() => logic.ExecuteAsync(), TaskPriority.Normal);
            }
            
            /// <summary>
            /// Picks the next run time. When the base reports IsRequestSkipped, or the run failed
            /// with CanceledByBusyException, it retries in 10 seconds. A result is used as the next
            /// time. A null result schedules nothing, so the next run waits for
            /// OnDelayedTaskCreated or another Schedule call. Other errors, and any other status,
            /// retry after 10 minutes. Nothing is scheduled once the owner has stopped.
            /// </summary>
            protected override void OnCompleted(IRxAsyncOperation<DateTime?> op, object state)
            {
                base.OnCompleted(op, state);
                
                if (!_owner.IsStarted)
                    return;
                
                if (IsRequestSkipped)
                {
                    Schedule(DateTime.UtcNow.AddSeconds(10));
                    return;
                }
                
                switch(op.Status)
                {
                case AsyncOperationStatus.Succeeded:
                    if(op.Result != null)
                    {
                        Schedule(op.Result.Value);
                        return;
                    }
                    break;
                case AsyncOperationStatus.Error:
                    if(op.Error is CanceledByBusyException)
                    {
                        // busy
                        Schedule(DateTime.UtcNow.AddSeconds(10));
                        return;
                    }
                    LogUtil.Info(Log, op.Error, "Delayed task failed.");
                    Schedule(DateTime.UtcNow.AddMinutes(10));
                    return;
                default:
                    Schedule(DateTime.UtcNow.AddMinutes(10));
                    break;
                }
            }
            
            /// <summary>
            /// Keeps the earlier of the pending and requested times. Starts the run at once when it
            /// is due within 100 ms, and otherwise sets a timer of at most one hour. Timer
            /// cancellation and Begin run after the lock is released, because Begin takes the same
            /// lock again through cancelSchedule.
            /// </summary>
            public void Schedule(DateTime schedule)
            {
                var shouldBegin = false;
                ICancelable nextSchedule = null;
                
                lock (this)
                {
                    if (_nextSchedule == null)
                    {
                        _nextSchedule = schedule;
                    }
                    else if (_nextSchedule.Value <= schedule)
                    {
                        // A timer already covers an earlier or equal time, so this request adds
                        // nothing. For example, with 12:00 pending and a timer set, a request for
                        // 12:30 returns here.
                        if(_nextScheduleOp != null)
                            return;
                    }
                    else
                    {
                        // A request earlier than the pending time replaces it. The old timer is
                        // taken out so that it can be cancelled outside the lock.
                        _nextSchedule = schedule;
                        nextSchedule = _nextScheduleOp;
                        _nextScheduleOp = null;
                    }
                    
                    // While a run is active, only the time is recorded. When that run completes,
                    // its OnCompleted calls Schedule, which finds no timer, falls through and uses
                    // the earlier of the two times.
                    var cur = Current;
                    if (cur == null || cur.Status.IsCompleted())
                    {
                        // A time already in the past gives a negative delay, which is under 100
                        // and so starts a run at once. A time three hours ahead is capped to
                        // 3,600,000 ms; when that timer fires, the run's result sets the following
                        // time. The cap also keeps the int cast in range.
                        var delay = Math.Min((_nextSchedule.Value - DateTime.UtcNow).TotalMilliseconds,
                            TimeSpan.FromHours(1).TotalMilliseconds);
                
                        if (delay < 100)
                        {
                            _nextSchedule = null;
                            shouldBegin = true;
                        }
                        else
                        {
                            // The scheduled callback returns onElapsed's result.
                            _nextScheduleOp = _owner.SiteManager.Schedule(onElapsed,
                                "DelayedTask::Scheule", TaskPriority.Normal, (int)delay);
                        }
                    }
                }
                
                RxTypeUtil.SafeCancel(nextSchedule);
                
                if(shouldBegin)
                    Begin(TaskPriority.Normal);
            }

            /// <summary>
            /// Returns false without running when the timer was cancelled or replaced after it had
            /// already fired, which shows as _nextScheduleOp being null.
            /// </summary>
            private bool onElapsed()
            {
                lock (this)
                {
                    if(_nextScheduleOp == null)
                        return false;
                    
                    _nextScheduleOp = null;
                    _nextSchedule = null;
                }
                
                Begin(TaskPriority.Normal);
                return true;
            }

            /// <summary>
            /// Both fields are cleared under the lock, and the timer is cancelled after the lock is
            /// released.
            /// </summary>
            private void cancelSchedule()
            {
                IRxAsyncOperation schedule;
                
                lock (this)
                {
                    schedule = _nextScheduleOp;
                    _nextSchedule = null;
                    _nextScheduleOp = null;
                }
                
                RxTypeUtil.SafeCancel(schedule);
            }
        }
        
        /// <summary>
        /// The host, model queue, logic host, runtime and debug object are set in the constructor.
        /// The account, mappers, dispatcher's data sources and services depend on Start.
        /// </summary>
        private readonly IHost _host;
        private readonly IAsyncReadWriteTaskQueue _modelQueue;
        private readonly ModelLogicHost _modelHost;
        private readonly IModelMapperRuntime _modelRuntime;
        private readonly ModelDebug _debug;
        
        /// <summary>
        /// Assigned once, in Start. It is not cleared by Shutdown, so a second Start throws even
        /// after a shutdown.
        /// </summary>
        private CAccount _account;
        
        private IModelMapperManager _modelMappers;
        private ModelDispatcher _modelDispatcher;
        
        private ISiteManager _siteManager;
        private IImageService _imageService;
        private IServerService _serverService;
        
        private readonly CoreModelState _modelState;
        private readonly AppState _appState;
        private readonly DelayedTaskExecutor _delayedTask;
        
        /// <summary>
        /// The pending delayed StartTasks operation. Whichever of the scheduled callback and
        /// cancelStartTasks swaps it to null first wins.
        /// </summary>
        private IRxAsyncOperation _startTasksOp;
        /// <summary>
        /// 1 while started. It is written through Interlocked in the IsStarted setter.
        /// </summary>
        private int _started;
        
        /// <summary>
        /// No services or mappers are created here, so the object can be disposed safely without
        /// ever being started; Dispose handles that case.
        /// </summary>
        public CoreService(IHost host)
        {
            _host = host;
            _modelQueue = _host.CreateModelQueue();
            _modelHost = new ModelLogicHost(this);
            _modelRuntime = _host.ModelRuntime;
            _modelDispatcher = new ModelDispatcher(_modelHost);
            
            _appState = new AppState(_modelHost);
            _modelState = new CoreModelState(this);
            _debug = new ModelDebug(this);
            _delayedTask = new DelayedTaskExecutor(this);
            
            _appState.IdleChanged += OnIdleChanged;
            _appState.StateChanged += OnAppStateChanged;
        }
        
        /// <summary>
        /// Only a change to idle notifies the client; a change back to busy is ignored.
        /// </summary>
        protected virtual void OnIdleChanged(bool idle)
        {
            if (idle)
                ThisClient.OnIdle();
        }
        
        /// <summary>
        /// Runs once, about one second after Start. For a registered account it reloads the
        /// account, checks for a client update, and either synchronizes existing sources or applies
        /// the server's sources when there are none. Delayed tasks start only after that initial
        /// work completes, so they do not compete with it.
        /// </summary>
        protected virtual void StartTasks()
        {
            IRxAsyncOperation synchandle = null;
            if (_account.AccountStatus.IsRegistered())
            {
                _account.Reload(TaskPriority.High);
                ThisClient.CheckUpdate(TaskPriority.Normal);
                
                if (_account.Client.SourceCount > 0)
                {
                    synchandle = ThisClient.SynchronizeAll(true, false, TaskPriority.Background);
                }
                else
                {
                    synchandle = ThisClient.ApplyServerSources(TaskPriority.Background);
                }
            }
            
            // With no initial synchronize, busy is cleared right away; Start had set it to true.
            if (synchandle == null)
            {
                _appState.IsBusy = false;
                _delayedTask.Begin(TaskPriority.Normal);
            }
            else
            {
                // Busy is recomputed from the client rather than set to false, because other
                // synchronizes may still be running when this one completes.
                synchandle.Completed += delegate {
                    _appState.IsBusy = ThisClient.IsSynchronizing;
                    _delayedTask.Begin(TaskPriority.Normal);
                };
            }
        }
        
        /// <summary>
        /// A visible app gets the full pixnail concurrency limits, and a hidden one gets half.
        /// </summary>
        protected virtual void OnAppStateChanged()
        {
            _modelHost.UpdateMaxExecutions(_appState.IsVisible);
        }
        
        /// <summary>
        /// Must be called once, from outside the model queue's threads. ModelInitLogic.Execute runs
        /// synchronously, so the caller blocks until stored data is loaded.
        /// </summary>
        public virtual void Start(int accountId)
        {
            if(_account != null)
                throw new InvalidOperationException("initialized");
                
            var modelLogic = new ModelInitLogic(_host, accountId);
            modelLogic.Execute();
            
            var sources = new System.Collections.Generic.List<CImportSource>();
            // Each entry pairs a stored import source (Item1) with its root folder (Item2). The
            // client is built with all of them at once.
            foreach (var syncsrc in modelLogic.ThisSources)
            {
                sources.Add(_modelHost.ToRuntime(syncsrc.Item1, syncsrc.Item2));
            }
            
            var client = new CClient(_modelHost, modelLogic.Client, sources);
            
            _modelMappers = modelLogic.MapperManager;
            Interlocked.Exchange(ref _account,  new CAccount(_modelHost, modelLogic.Account, modelLogic.Profile, client));

            // The services are created after _account is set, because CreateImageService receives
            // the account.
            _siteManager = _host.CreateSiteManager();
            _imageService = _host.CreateImageService(_account);
            _serverService = _host.CreateServerService();
            
            // Mapper change events keep the runtime account, client, sources and folders in step
            // with database writes. Each handler does nothing while IsStarted is false.
            _modelMappers.Account.AccountUpdated += OnAccountUpdated;
            _modelMappers.Profile.ProfileUpdated += OnProfileUpdated;
            _modelMappers.Client.ClientUpdated += OnClientUpdated;
            _modelMappers.ImportSource.ImportSourceUpdated += OnImportSourceUpdated;
            _modelMappers.ImportSource.ImportSourceDeleted += OnImportSourceDeleted;
            _modelMappers.SourceFolder.SourceFolderUpdated += OnSourceFolderUpdated;
            _modelMappers.SourceFolder.SourceFolderDeleted += OnSourceFolderDeleted;
            _modelMappers.DelayedTask.DelayedTaskCreated += OnDelayedTaskCreated;
            _modelMappers.Committing += OnCommitting;
            _modelMappers.Committed += OnCommitted;
            _modelMappers.Rollbacked += OnRollbacked;
            
            // Set after mapper events are subscribed. Until then, the guarded handlers and the
            // accessors ignore calls or throw.
            // The model state is refreshed only after it, as its setters ignore calls until then.
            IsStarted = true;
            _modelState.Refresh();
            
            // Applies the visible limits until AppState reports its actual visibility through
            // OnAppStateChanged.
            _modelHost.UpdateMaxExecutions(true);
            _appState.Start();
            // Stays busy until StartTasks, or the synchronize it starts, clears it.
            _appState.IsBusy = true;

            // StartTasks is scheduled on the site manager 1000 ms later at Background priority, so
            // Start returns before any network or sync work begins.
            Interlocked.Exchange(ref _startTasksOp, _siteManager.Schedule<object>(delegate {
                // If cancelStartTasks already swapped the field to null, the callback returns
                // without running StartTasks.
                if(Interlocked.Exchange(ref _startTasksOp, null) == null)
                    return null;
                StartTasks();
                return null;
            }, "CoreService::StartTasks", TaskPriority.Background, 1000));
        }
        
        private void cancelStartTasks()
        {
            RxTypeUtil.SafeCancel(Interlocked.Exchange(ref _startTasksOp, null));
        }
        
        /// <summary>
        /// Transaction events are passed to the model dispatcher. While stopped, Committing is
        /// dropped, and Committed or Rollbacked end as OnAborted.
        /// </summary>
        protected virtual void OnCommitting()
        {
            if (!IsStarted)
                return;
            _modelDispatcher.OnCommitting();
        }
        
        protected virtual void OnCommitted()
        {
            if(IsStarted)
                _modelDispatcher.OnCommitted();
            else
                _modelDispatcher.OnAborted();
        }
        
        protected virtual void OnRollbacked()
        {
            if(IsStarted)
                _modelDispatcher.OnRollbacked();
            else
                _modelDispatcher.OnAborted();
        }
        
        /// <summary>
        /// The HashSet lists the changed property names; TryUpdate receives it together with the
        /// entity.
        /// </summary>
        protected virtual void OnAccountUpdated(DbAccount entity, System.Collections.Generic.HashSet<string> properties) 
        {
            if(!IsStarted)
                return;
            _account.TryUpdate(entity, properties);
        }
        
        protected virtual void OnProfileUpdated(DbProfile entity, System.Collections.Generic.HashSet<string> properties) 
        {
            if (!IsStarted)
                return;
            _account.TryUpdate(entity, properties);
        }
        
        protected virtual void OnClientUpdated(DbClient entity, System.Collections.Generic.HashSet<string> properties) 
        {
            if(!IsStarted)
                return;
            _account.Client.TryUpdate(entity, properties);
        }
        
        /// <summary>
        /// Sources are found by SysId. Events for sources the client does not hold are ignored.
        /// </summary>
        protected virtual void OnImportSourceUpdated(DbImportSource entity, System.Collections.Generic.HashSet<string> properties) 
        {
            if(!IsStarted)
                return;
            var src = _account.Client.GetSourceById(entity.SysId);
            if(src != null)
            {
                src.TryUpdate(entity, properties);
            }
        }
        
        protected virtual void OnImportSourceDeleted(int sourceId)
        {
            if (!IsStarted)
                return;
            _account.Client.TryRemoveSource(sourceId);
        }
        
        /// <summary>
        /// Folders are routed to their owning source by SourceId; an unknown source makes the
        /// update a no-op.
        /// </summary>
        protected virtual void OnSourceFolderUpdated(DbSourceFolder entity, System.Collections.Generic.HashSet<string> properties)
        {
            if(!IsStarted)
                return;
            var src = _account.Client.GetSourceById(entity.SourceId);
            if(src != null)
            {
                src.TryUpdate(entity, properties);
            }
        }
        
        protected virtual void OnSourceFolderDeleted(DbSourceFolder entity)
        {
            if(!IsStarted)
                return;
            var src = _account.Client.GetSourceById(entity.SourceId);
            if (src != null)
            {
                src.TryDeleteFolder(entity.SysId);
            }
        }
        
        /// <summary>
        /// A task that is already due starts a run now. A future task goes through Schedule, which
        /// keeps only the earliest time, so creating several tasks does not stack up timers.
        /// </summary>
        protected virtual void OnDelayedTaskCreated(DbDelayedTask task)
        {
            if (!IsStarted)
                return;
            if (task.Schedule <= DateTime.UtcNow)
            {
                _delayedTask.Begin(TaskPriority.Normal);
            }
            else
            {
                _delayedTask.Schedule(task.Schedule);
            }
        }

        /// <summary>
        /// Read without a lock. After Shutdown clears it, handlers and guarded accessors see false
        /// and do nothing or throw.
        /// </summary>
        public bool IsStarted 
        { 
            get { return _started > 0; }
            private set { Interlocked.Exchange(ref _started, value ? 1 : 0); }
        }
        
        /// <summary>
        /// A started service is shut down with a zero timeout. A service that was never started, or
        /// already shut down, only disposes the state and shuts down whatever was created, skipping
        /// the services that are still null.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsStarted)
            {
                Shutdown(0);
            }
            else
            {
                RxTypeUtil.SafeDispose(_modelState);
                _modelQueue.Shutdown(0);
                
                if (_siteManager != null)
                    _siteManager.Shutdown(0);
                
                if (_imageService != null)
                    _imageService.Shutdown(0);
                
                if (_serverService != null)
                    _serverService.Shutdown(0);
            }
        }
        
        /// <summary>
        /// Returns true only if the queue and all three services report success within the time
        /// budget. Any exception is logged and turns the result into false.
        /// </summary>
        public virtual bool Shutdown(long timeoutInMillis)
        {
            var startmilli = RxTypeUtil.JavaTimeNow;
            
            // Cleared before anything is cancelled, so mapper events, state setters and the start
            // callback arriving during teardown are ignored.
            IsStarted = false;
            
            try{
                // Teardown runs from the outside in: pending start work and delayed tasks, then
                // AppState, the client's operations and the host's executors, then the model
                // state's network subscription.
                cancelStartTasks();
                RxTypeUtil.SafeCancel(_delayedTask);
                _appState.Stop();
                
                ThisClient.CancelAll();
                RxTypeUtil.SafeCancel(_modelHost);
                
                RxTypeUtil.SafeDispose(_modelState);
                Log.Info("ModelState disposed.");
                
                // A zero-timeout call comes before the timed wait below.
                _modelQueue.Shutdown(0);
                
                Log.Info("ModelQueue shutdown start.");
                bool ret = true;
                long wait;
                bool okay;
                
                // Each service gets whatever remains of timeoutInMillis, clamped between 0 and
                // int.MaxValue. For example, with timeoutInMillis = 5000 and 1200 ms already used,
                // the queue gets 3800. If the queue then takes 3000, the site manager gets 800,
                // and once the time is used up the rest get 0.
                wait = Math.Min(Math.Max(0, timeoutInMillis - (RxTypeUtil.JavaTimeNow - startmilli)), int.MaxValue);
                okay = _modelQueue.Shutdown(wait);
                Log.Info("ModelQueue shutdown succeeded={0}, wait={1}", okay, wait);
                ret &= okay;
                
                wait = Math.Min(Math.Max(0, timeoutInMillis - (RxTypeUtil.JavaTimeNow - startmilli)), int.MaxValue);
                // Uses the field directly because the SiteManager property throws once IsStarted
                // is false. The same holds for the two services below.
                okay = _siteManager.Shutdown(wait);
                Log.Info("SiteManager shutdown succeeded={0}, wait={1}", okay, wait);
                ret &= okay;
                
                wait = Math.Min(Math.Max(0, timeoutInMillis - (RxTypeUtil.JavaTimeNow - startmilli)), int.MaxValue);
                okay = _imageService.Shutdown(wait);
                Log.Info("ImageService shutdown succeeded={0}, wait={1}", okay, wait);
                ret &= okay;
                
                wait = Math.Min(Math.Max(0, timeoutInMillis - (RxTypeUtil.JavaTimeNow - startmilli)), int.MaxValue);
                okay = _serverService.Shutdown(wait);
                Log.Info("ServerService shutdown succeeded={0}, wait={1}", okay, wait);
                ret &= okay;
                
                // The account and mappers are disposed only after the queue has stopped, so queued
                // tasks no longer use them.
                RxTypeUtil.SafeDispose(_account);
                RxTypeUtil.SafeDispose(_modelMappers);
                Log.Info("Shutdown ret={0}", ret);
                return ret;
            } catch (Exception e){
                LogUtil.Warn(Log, e, "Failed shutdown CoreService");
                return false;
            }
        }
        
        /// <summary>
        /// Null before Start; it keeps the last account after Shutdown.
        /// </summary>
        public CAccount Account
        {
            get { return _account; }
        }
        
        /// <summary>
        /// Reads _account.Client, so it throws NullReferenceException before Start.
        /// </summary>
        public CClient ThisClient
        {
            get { return _account.Client; }
        }
        
        /// <summary>
        /// Throws InvalidOperationException before Start and after Shutdown, so logic created
        /// during teardown fails fast instead of using a closing service.
        /// </summary>
        public ISiteManager SiteManager
        {
            get 
            {
                var ret = _siteManager;
                if (ret == null || !IsStarted)
                    throw new InvalidOperationException("Not started");
                return ret; 
            }
        }
        
        public IImageService ImageService
        {
            get 
            {
                var ret = _imageService;
                if (ret == null || !IsStarted)
                    throw new InvalidOperationException("Not started");
                return ret; 
            }
        }

        /// <summary>
        /// Guarded the same way as SiteManager; it returns the server service's ModelAccessor.
        /// </summary>
        public IModelServerAccessor ModelServerAccessor
        {
            get
            {
                var ret = _serverService;
                if (ret == null || !IsStarted)
                    throw new InvalidOperationException("Not started");
                return ret.ModelAccessor; 
            }
        }
        
        public ICoreModelState ModelState
        {
            get { return _modelState; }
        }
        
        public IAppState AppState
        {
            get { return _appState; }
        }
        
        protected IModelMapperManager ModelMapperManager
        {
            get { return _modelMappers; }
        }
        
        public IModelLogicHost ModelHost
        {
            get { return _modelHost; }
        }
        
        public virtual IModelDebug Debug
        {
            get { return _debug; }
        }
        
        #region Queueing
        
        /// <summary>
        /// Wraps the task in executeRead, so it runs inside a mapper read scope on the model queue.
        /// </summary>
        protected virtual IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority)
        {
            return _modelQueue.QueueRead(delegate { 
                return executeRead(task, name); 
            }, 
            name, priority);
        }
        
        /// <summary>
        /// The using ends the read scope even when the task throws.
        /// </summary>
        private T executeRead<T>(Func<T> task, string name)
        {
            using (_modelRuntime.BeginRead())
            {
                try
                {
                    return task();
                }
                catch (UserException e)
                {
                    // UserException is logged at debug level and rethrown unchanged, so callers
                    // still see the original type.
                    Log.Debug("{0} failed. cause={1}", name, e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    // Any other exception is logged as a warning and wrapped in
                    // ModelReadException, with the original as the cause.
                    LogUtil.Warn(Log, e, "Unknown error in {0}", name);
                    throw new ModelReadException(e);
                }
            }
        }

        protected virtual IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            return _modelQueue.QueueRead(delegate { 
                return executeRead(task, name); }, 
                name, priority, delayInMillis);
        }

        /// <summary>
        /// Same as QueueRead, but the task runs inside a mapper write scope, and unexpected errors
        /// become ModelWriteException.
        /// </summary>
        protected virtual IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority)
        {
            return _modelQueue.QueueWrite(delegate { 
                return executeWrite(task, name); 
            }, 
            name, priority);
        }
        
        private T executeWrite<T>(Func<T> task, string name)
        {
            using (_modelRuntime.BeginWrite())
            {
                try
                {
                    return task();
                }
                catch (UserException e)
                {
                    Log.Debug("{0} failed. cause={1}", name, e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    LogUtil.Warn(Log, e, "Unknown error in {0}", name);
                    throw new ModelWriteException(e);
                }
            }
        }

        protected virtual IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            return _modelQueue.QueueWrite(delegate {
                return executeWrite(task, name);
            }, 
            name, priority, delayInMillis);
        }

        /// <summary>
        /// Reads the _siteManager field directly, so there is no IsStarted check; before Start the
        /// field is null.
        /// </summary>
        protected virtual IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority)
        {
            return _siteManager.Dispatch(task, name, priority);
        }

        #endregion
        
        #region Transaction
        
        /// <summary>
        /// ModelLogicHost.BeginTransaction calls this.
        /// </summary>
        protected virtual ITransaction BeginTransaction()
        {
            return _modelRuntime.BeginTransaction();
        }
        
        #endregion
        
        /// <summary>
        /// Calls are removed at compile time unless the symbol NONE is defined where they are made.
        /// </summary>
        [Conditional("NONE")]
        internal static void TraceDelayedTask(string message, params object[] args)
        {
            Log.Info("DelayedTask:" + message, args);
        }
        
        /// <summary>
        /// Loaded lazily on first use through the Log property.
        /// </summary>
        static Zalritia.Common.Logging.ILogger _log;
        
        /// <summary>
        /// Two threads may both call GetLogger, but CompareExchange keeps the first stored logger,
        /// so every caller gets the same instance.
        /// </summary>
        internal static Zalritia.Common.Logging.ILogger Log
        {
            get 
            { 
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, 
                        Zalritia.Common.Logging.LoggerFactory.GetLogger(typeof(CoreService)), null);
                return _log;
            }
        }
        
    }
}
