/*
 * Backs the main window by exposing the account's and the local client's state as bindable
 * properties, keeping a list of ImportSourceModel wrappers in step with the client's import
 * sources, and offering commands that hand work to the IHost. The constructor subscribes to the
 * client's source collection, binds the account and client to this object and builds the first
 * list; Dispose undoes the subscription and both binders. Asynchronous commands return
 * DelegatingAsyncOperation objects that are completed from callbacks, often after mapping errors
 * to host alerts. Changes to IsSynchronizing flow back into the Suspend and Resume commands and
 * into every source model.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model;
using Scene.Model.Server;
using Scene.Model.Site;
using Scene.Model.Util;
using Scene.Model.UI;
using Scene.Model.UI.Util;
using Scene.ViewModels.Common.Folder;
using Scene.Model.Values.Requests;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Util;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Scene.ViewModels.Main
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared factories, built once with ignoreCase: true, from which each instance binds its
        /// own account and client in the constructor.
        /// </summary>
        private static readonly ViewModelBinder<IUIAccount, MainViewModel>.Factory AccountBinder = new ViewModelBinder<IUIAccount, MainViewModel>.Factory(ignoreCase: true);
        private static readonly ViewModelBinder<IUILocalClient, MainViewModel>.Factory ClientBinder = new ViewModelBinder<IUILocalClient, MainViewModel>.Factory(ignoreCase: true);

        private readonly IHost _host;
        private readonly IUIAccount _account;
        private readonly IUILocalClient _client;

        private readonly ViewModelBinder<IUIAccount, MainViewModel> _accountBinder;
        private readonly ViewModelBinder<IUILocalClient, MainViewModel> _clientBinder;

        /// <summary>
        /// Wrappers for the client's import sources, in the client's order; only
        /// RefreshImportSources rebuilds it, reusing wrappers by Id.
        /// </summary>
        private readonly ObservableList<ImportSourceModel, ImportSourceModel> _sources = new ObservableList<ImportSourceModel, ImportSourceModel>();

        private ImportSourceModel _selectedSource;
        private RelayCommand _showSettings;
        private RelayAsyncCommand _addFolder;
        private RelayCommand _deleteSource;
        private RelayAsyncCommandP _commitDeleteSource;
        private RelayAsyncCommandP _setFolderPath;
        private string _selectedFolder;
        private RelayAsyncCommand _selectFolder;
        private RelayCommand _suspend;
        private RelayAsyncCommand _resume;
        private RelayCommand _alertQuotaExceeded;
        private RelayAsyncCommandP _addImportSourceToModel;
        private RelayCommand _alertDragAndDrop;

        /// <summary>
        /// Leaves the host, models and binders null, so no member that reads them can be used;
        /// Dispose checks _host for this case.
        /// </summary>
        public MainViewModel()
        {
        }

        public MainViewModel(IHost host)
        {
            _host = host;
            _account = _host.Account;
            _client = _host.Client;

            // Subscribing before the first refresh means any change made after that refresh
            // triggers another one.
            _client.Sources.CollectionChanged += OnImportSourcesChanged;
            _accountBinder = AccountBinder.Bind(_account, this);
            _clientBinder = ClientBinder.Bind(_client, this);

            RefreshImportSources();
        }

        /// <summary>
        /// Whenever IsSynchronizing changes (name compared ignoring case), the Suspend and Resume
        /// commands re-query their can-execute state and every source model is told, before the
        /// base class raises the event.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            if (nameof(IsSynchronizing).Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                // The commands are created on first access, so they may not exist yet and then
                // have nothing to refresh.
                if (_suspend != null)
                {
                    _suspend.RaiseCanExecuteChanged();
                }
                if (_resume != null)
                {
                    _resume.RaiseCanExecuteChanged();
                }
                foreach (var model in _sources)
                {
                    model.OnClientSynchronizingChanged();
                }
            }

            base.OnPropertyChanged(propertyName);
        }

        protected override void Dispose(bool disposing)
        {
            // _host is null only after the parameterless constructor, where the binders and the
            // subscription were never set up; detaching them then would throw.
            if (_host != null)
            {
                _accountBinder.Detach();
                _clientBinder.Detach();
                _client.Sources.CollectionChanged -= OnImportSourcesChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds the wrapper list and raises ImportSources on every change event, even when the
        /// refresh found the order unchanged.
        /// </summary>
        protected virtual void OnImportSourcesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshImportSources();
            NotifyPropertyChanged(nameof(ImportSources));
        }

        /// <summary>
        /// Reconciles _sources with the client's sources: old wrappers are indexed by Id, the inner
        /// list is cleared, and each client source takes its old wrapper if one exists or a new
        /// ImportSourceModel if not; wrappers whose Id is gone are left out. A single reset and an
        /// ImportSourceCount change are raised afterwards, and only if something differs.
        /// </summary>
        protected void RefreshImportSources()
        {
            bool isChanged;
            // Events stay off until finally, so listeners never see the cleared or half-built
            // list, even when an exception escapes.
            _sources.EnableEvents(false);
            try
            {
                var rSources = _client.Sources;
                var dic = new Dictionary<int, ImportSourceModel>();
                var lst = _sources.InnerList;
                IList<int> ids = null;
                // ids records the old order only when the counts match; with different counts it
                // starts null, which already marks the list as changed.
                if (lst.Count == rSources.Count) { ids = new List<int>(lst.Count); }

                foreach (var item in lst)
                {
                    // With duplicate Ids in the old list, the last wrapper wins for that Id.
                    dic[item.Id] = item;
                    if (ids != null) { ids.Add(item.Id); }
                }
                lst.Clear();

                for (int i = 0, n = rSources.Count; i < n; i++)
                {
                    var id = rSources[i];
                    if (ids != null)
                    {
                        // Any position whose Id differs from the old one at that index marks a
                        // change; for example old 1,2,3 and new 1,3,2 differ at index 1.
                        if (ids[i] != id.Id) { ids = null; }
                    }

                    ImportSourceModel model;
                    if (dic.TryGetValue(id.Id, out model))
                    {
                        // Removing the entry means a second client source with the same Id gets a
                        // new wrapper instead of sharing this one.
                        dic.Remove(id.Id);
                        lst.Add(model);
                    }
                    else
                    {
                        // A new wrapper always counts as a change, even if the count stayed the
                        // same.
                        ids = null;
                        model = new ImportSourceModel(_host.ImportSourceModelHost, id);
                        lst.Add(model);
                    }
                }
                // Example: old 1,2 and new 1,2 keep ids as [1,2] throughout, so isChanged is false
                // and no reset is raised.
                isChanged = ids == null;
            }
            finally
            {
                _sources.EnableEvents(true);
            }

            if (isChanged)
            {
                _sources.NotifyCollectionReset();
                NotifyPropertyChanged(() => ImportSourceCount);
            }
        }

        public IList<ImportSourceModel> ImportSources
        {
            get { return _sources; }
        }

        public int ImportSourceCount
        {
            get { return _sources.Count; }
        }

        [PropertyMapping(Model = typeof(IUIAccount))]
        public string Name
        {
            get { return _account.Name; }
        }


        [PropertyMapping(Model = typeof(IUIAccount))]
        public bool IsQuotaExceeded
        {
            get { return _account.IsQuotaExceeded; }
        }


        [PropertyMapping(Model = typeof(IUIAccount))]
        public int SyncPhotoLimit
        {
            get { return _account.SyncPhotoLimit; }
        }

        [PropertyMapping(Model = typeof(IUIAccount))]
        public bool IsQuotaLimited
        {
            get { return _account.IsQuotaLimited; }
        }

        [PropertyMapping(Model = typeof(IUILocalClient))]
        public bool IsSynchronizing
        {
            get { return _client.IsSynchronizing; }
        }

        [PropertyMapping(Model = typeof(IUILocalClient))]
        public int TotalPhotoCount
        {
            get { return _client.TotalPhotoCount; }
        }

        [PropertyMapping(Model = typeof(IUILocalClient))]
        public int PreparingPhotoCount
        {
            get { return _client.PreparingPhotoCount; }
        }

        [PropertyMapping(Model = typeof(IUILocalClient))]
        public int PopulatedPhotoCount
        {
            get { return _client.PopulatedPhotoCount; }
        }

        [PropertyMapping(Model = typeof(IUILocalClient))]
        public int UploadedPhotoCount
        {
            get { return _client.UploadedPhotoCount; }
        }

        [PropertyMapping(Model = typeof(IUIAccount))]
        public int TotalUploadedPhotoCount
        {
            get { return _account.TotalUploadedPhotoCount; }
        }

        /// <summary>
        /// The attribute names the two account properties this value is computed from.
        /// </summary>
        [PropertyMapping(nameof(TotalUploadedPhotoCount), nameof(SyncPhotoLimit), Model = typeof(IUIAccount))]
        public int Percentage
        {
            // Example: 250 uploaded with a limit of 1000 gives 25; 999 gives 99.9, cut to 99 by
            // the int cast.
            get { return (int)(((double)TotalUploadedPhotoCount / SyncPhotoLimit) * 100); }
        }

        public ImportSourceModel SelectedSource
        {
            get { return _selectedSource; }
            set { Set(() => SelectedSource, ref _selectedSource, value); }
        }

        public RelayCommand ShowSettings
        {
            // Commands are created on first get and then reused, here and in the properties below.
            get { return _showSettings ?? (_showSettings = new RelayCommand(() => _host.ShowSettings())); }
        }

        public RelayAsyncCommand AddFolder
        {
            get { return _addFolder ?? (_addFolder = new RelayAsyncCommand(ExecuteAddFolder, () => CanAddFolder)); }
        }

        protected virtual bool CanAddFolder
        {
            get { return true; }
        }

        /// <summary>
        /// Loads the scan folders and, only if that succeeds, hands their Root to the host to begin
        /// adding a folder; failure or cancellation ends the command with no further action.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteAddFolder()
        {
            var op = getScanFolders();
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded) { _host.StartFolderAdd(op.Result.Root); }
            };
            return op;
        }

        /// <summary>
        /// Chains two steps into retOp: the local site's scan-folder query, then a BeginAsync pass
        /// that calls GetSubFolders on every root folder; retOp succeeds with the folder collection
        /// only after that pass returns. A cancel request is checked before the pass, between root
        /// folders and after the pass, and at the first and last of these retOp is marked Canceled
        /// instead.
        /// </summary>
        private IRxAsyncOperation<IScanFolderCollection> getScanFolders()
        {
            var retOp = new DelegatingAsyncOperation<IScanFolderCollection>();
            retOp.AttachSucceeded(_host.LocalSite.GetScanFolders(), folders =>
            {
                if (retOp.IsCanceling)
                {
                    retOp.Canceled();
                    return;
                }

                retOp.AttachSucceeded(this.BeginAsync(() =>
                {
                    int cnt = 0;
                    foreach (var folder in folders.Root)
                    {
                        if (retOp.IsCanceling)
                        {
                            // Breaking out lets the completion callback below see the cancel
                            // request and mark retOp Canceled.
                            break;
                        }

                        cnt += folder.GetSubFolders().Count;
                    }
                    return cnt;
                }), (int cnt) =>
                {
                    if (retOp.IsCanceling)
                    {
                        retOp.Canceled();
                        return;
                    }

                    retOp.Succeeded(folders);
                });
            });
            return retOp;
        }

        public RelayCommand DeleteSource
        {
            get { return _deleteSource ?? (_deleteSource = new RelayCommand(ExecuteDeleteSource, () => CanDeleteSource)); }
        }

        /// <summary>
        /// Runs the selected source's own DeleteSource command; CanDeleteSource keeps this from
        /// running with no selection.
        /// </summary>
        protected virtual void ExecuteDeleteSource()
        {
            SelectedSource.DeleteSource.Execute(null);
        }

        protected virtual bool CanDeleteSource
        {
            get { return SelectedSource != null; }
        }

        public RelayAsyncCommandP CommitDeleteSource
        {
            // Can execute only when the parameter is an IUIImportSource, which is what lets the
            // cast in ExecuteCommitDeleteSource succeed.
            get { return _commitDeleteSource ?? (_commitDeleteSource = new RelayAsyncCommandP(ExecuteCommitDeleteSource, o => o is IUIImportSource)); }
        }

        protected virtual IRxAsyncOperation ExecuteCommitDeleteSource(object o)
        {
            return _client.DeleteImportSource((IUIImportSource)o);
        }

        public RelayAsyncCommandP SetFolderPath
        {
            get { return _setFolderPath ?? (_setFolderPath = new RelayAsyncCommandP(ExecuteSetFolderPath)); }
        }

        /// <summary>
        /// The parameter is used, as an IUIImportSource, only once getScanFolders has succeeded.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteSetFolderPath(object o)
        {
            var retOp = new DelegatingAsyncOperation<object>();
            retOp.AttachSucceeded(getScanFolders(), (IScanFolderCollection folders) =>
            {
                // Completes once the popup is open, so the progress covers only the loading of the
                // folders; the result is the popup's operation, which ends when the path is set.
                retOp.Succeeded(_host.StartSetFolderPath((IUIImportSource)o, folders));
            });
            return retOp;
        }

        public string SelectedFolder
        {
            get { return _selectedFolder; }
            set { Set(() => SelectedFolder, ref _selectedFolder, value); }
        }

        public RelayAsyncCommand SelectFolder
        {
            get { return _selectFolder ?? (_selectFolder = new RelayAsyncCommand(ExecuteSelectFolder, () => CanSelectFolder)); }
        }

        protected virtual bool CanSelectFolder
        {
            get { return true; }
        }

        /// <summary>
        /// Turns the SelectedFolder path into a create request through the local site; retOp is
        /// completed first, then the request is passed to the host to add the import source.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteSelectFolder()
        {
            var retOp = new DelegatingAsyncOperation<object>();
            retOp.AttachSucceeded(_host.LocalSite.CreateCreateRequest(SelectedFolder), request =>
            {
                retOp.Succeeded(null);
                _host.AddImportSource(request);
            });
            return retOp;
        }

        public RelayCommand Suspend
        {
            get { return _suspend ?? (_suspend = new RelayCommand(ExecuteSuspend, () => CanSuspend())); }
        }

        /// <summary>
        /// Stops the running synchronization; CanSuspend allows this only while IsSynchronizing is
        /// true, and OnPropertyChanged refreshes that check.
        /// </summary>
        protected virtual void ExecuteSuspend()
        {
            _client.CancelSynchronize();
        }

        protected virtual bool CanSuspend()
        {
            return IsSynchronizing;
        }

        public RelayAsyncCommand Resume
        {
            get { return _resume ?? (_resume = new RelayAsyncCommand(ExecuteResume, () => CanResume)); }
        }

        protected virtual bool CanResume
        {
            get { return !IsSynchronizing; }
        }

        /// <summary>
        /// Starts a synchronization and maps its outcome onto retOp: success passes through, any
        /// status other than Succeeded or Failed becomes Canceled, and a failure either becomes a
        /// host alert or is passed on as the error.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteResume()
        {
            var retOp = new DelegatingAsyncOperation<object>();
            retOp.AttachCompletedVoid(_client.Synchronize(), op =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        retOp.Succeeded(null);
                        break;

                    case AsyncOperationStatus.Failed:
                        var error = op.Error;
                        Action alert = null;
                        // The quota check comes first and goes by error type rather than by
                        // exception class, so it takes priority over every check below.
                        switch (ServerException.GetErrorType(error))
                        {
                            case ServerErrorType.QuotaExceeded:
                                alert = () => _host.AlertQuotaExceeded();
                                break;
                        }

                        if (alert == null)
                        {
                            // While IsNetworkAvailable is false, an unauthorized error is shown as
                            // network-unavailable rather than unauthorized.
                            if (error is ServerUnauthorizedException)
                            {
                                if (!_host.IsNetworkAvailable)
                                {
                                    alert = () => _host.AlertNetworkUnavailable();
                                }
                                else
                                {
                                    alert = () => _host.AlertUnauthorized();
                                }
                            }
                            else if (error is ServerNetworkException)
                            {
                                alert = () => _host.AlertNetworkUnavailable();
                            }
                            else if (error is ServerProtocolException && _client.IsClientObsolete)
                            {
                                // Reached only for a protocol error while the client reports
                                // itself obsolete; a protocol error otherwise goes on to the
                                // offline check below.
                                alert = () => _host.AlertClientObsolete();
                            }
                            else if (error is ServerException && !_host.IsNetworkAvailable)
                            {
                                // Last case: any other ServerException is shown as
                                // network-unavailable while the host reports no network.
                                alert = () => _host.AlertNetworkUnavailable();
                            }
                        }

                        // When an alert is chosen, the command's operation ends as succeeded
                        // rather than failed, and the alert runs through UIExecutors.Dispatch.
                        if (alert != null)
                        {
                            retOp.Succeeded(null);
                            UIExecutors.Dispatch(alert);
                        }
                        else
                        {
                            retOp.Failed(op.Error);
                        }
                        break;

                    default:
                        retOp.Canceled();
                        break;
                }
            });
            return retOp;
        }

        public RelayCommand AlertQuotaExceeded
        {
            get { return _alertQuotaExceeded ?? (_alertQuotaExceeded = new RelayCommand(ExecuteAlertQuotaExceeded)); }
        }

        protected virtual void ExecuteAlertQuotaExceeded()
        {
            _host.AlertQuotaExceeded();
        }

        public RelayAsyncCommandP AddImportSourceToModel
        {
            get { return _addImportSourceToModel ?? (_addImportSourceToModel = new RelayAsyncCommandP(ExecuteAddImportSourceToModel)); }
        }

        protected virtual IRxAsyncOperation ExecuteAddImportSourceToModel(object parameter)
        {
            // A parameter that is not an IImportSourceCreateRequest makes this cast throw
            // InvalidCastException.
            var request = (IImportSourceCreateRequest)parameter;
            return _host.Client.RegisterImportSource(request);
        }

        public RelayCommand AlertDragAndDrop
        {
            get { return _alertDragAndDrop ?? (_alertDragAndDrop = new RelayCommand(ExecuteAlertDragAndDrop)); }
        }

        protected virtual void ExecuteAlertDragAndDrop()
        {
            _host.AlertDragAndDrop();
        }

        /// <summary>
        /// Calls to Trace are dropped from every build in which the NONE symbol is not defined, so
        /// their arguments are not evaluated either.
        /// </summary>
        [Conditional("NONE")]
        internal void Trace(string message, params object[] args)
        {
            Log.Info(message, args);
        }

        private static ILogger _log;

        internal static ILogger Log
        {
            get
            {
                // Racing threads may each create a logger, but CompareExchange stores only the
                // first, and every caller returns the stored one.
                if (_log == null) { Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(MainViewModel)), null); }
                return _log;
            }
        }

        /// <summary>
        /// Everything the view model needs from its owner: the account, client and local site, the
        /// network state, and the dialogs and flows it starts.
        /// </summary>
        public interface IHost
        {
            IUILocalClient Client { get; }

            IUIAccount Account { get; }

            IUILocalSite LocalSite { get; }

            bool IsNetworkAvailable { get; }

            void ShowSettings();

            void StartFolderAdd(IList<IScanFolder> folders);

            void AddImportSource(IImportSourceCreateRequest request);

            IRxAsyncOperation StartSetFolderPath(IUIImportSource source, IScanFolderCollection folders);

            void AlertQuotaExceeded();

            void AlertNetworkUnavailable();

            void AlertUnauthorized();

            void AlertClientObsolete();

            void AlertDragAndDrop();

            ImportSourceModel.IHost ImportSourceModelHost { get; }
        }
    }
}
