/*
 * Keeps a UI-side copy of the local client entity in observable properties, using the same
 * binder-and-Updator pattern as the account model. The binder adds three custom bindings: the
 * client type is converted to an enum, "Sources" rebuilds the list of source wrappers, and
 * "PhotoStatistics" folds the entity's photo states into four counts. Language, auto-run and
 * version come live from the host rather than from the binder. Operations forward to the entity or
 * the host and return UIDelegatingOperation wrappers.
 */
using System;
using System.Collections.Generic;
using EntityType = Scene.Model.Core.Entities.CClient;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Values;
using Scene.Model.UI.Util;
using Scene.Model.Values.Requests;

namespace Scene.Model.UI.Impl {
    public class UILocalClient : UIModelEntity, IUILocalClient {
        /// <summary>
        /// Custom entries are keyed by model property name; the Sources and PhotoStatistics lambdas
        /// ignore m and call methods that read _entity themselves, so a full UpdateValues also
        /// rebuilds the source list and recounts photos.
        /// </summary>
        private static readonly UIModelBinder<EntityType, UILocalClient> ClientBinder =
            new UIModelBinder<EntityType, UILocalClient>.Factory()
                .Custom("Type", (m, ui) => ui.Type = RxTypeUtil.ToEnum(m.Type, true, ClientType.Unknown))
                .Custom("Sources", (m, ui) => ui.UpdateSources())
                .Custom("PhotoStatistics", (m,ui) => ui.UpdatePhotoStatistics())
                .Create();

        private readonly EntityType _entity;
        private readonly Updator _updator;
        /// <summary>
        /// _sources holds the concrete UILocalSource wrappers, while callers only get _sourcesView,
        /// a read-only view over it typed as IUIImportSource.
        /// </summary>
        private readonly ObservableList<UILocalSource, IUIImportSource> _sources;
        private readonly ReadOnlyObservableListWrapper<IUIImportSource, IUIImportSource> _sourcesView;

        public UILocalClient(IClientHost host, EntityType client)
            : base(host)
        {
            _entity = client;
            _updator = new Updator(client, this);
            _sources = new ObservableList<UILocalSource, IUIImportSource>();
            // The view must exist before UpdateValues, because the first full copy runs
            // UpdateSources.
            _sourcesView = new ReadOnlyObservableListWrapper<IUIImportSource, IUIImportSource>(_sources);
            UpdateValues(true);
        }

        /// <summary>
        /// The cast holds because the constructor passes an IClientHost to the base.
        /// </summary>
        IClientHost Host { get { return (IClientHost) _host; } }

        /// <summary>
        /// Full copy: BeginUpdate/EndUpdate surround the step, and the entity's read bracket is
        /// closed in finally so it is released even if a setter throws.
        /// </summary>
        protected virtual void UpdateValues(bool initial)
        {
            BeginUpdate(initial);
            _entity.BeginRead();
            try {
                ClientBinder.UpdateUI(_entity, this);
            }
            finally {
                _entity.EndRead();
            }
            EndUpdate();
        }


        /// <summary>
        /// Rebuilds the source list in the entity's order, keeping each existing wrapper whose Id
        /// is still present. E.g. the UI holds ids 1 and 2 and the entity has 2 and 3: the list
        /// becomes [the same wrapper for 2, a new wrapper for 3], and 1 is dropped.
        /// </summary>
        protected void UpdateSources() {
            _entity.BeginRead();
            // Events stay off while InnerList is edited directly, and one reset is raised at the
            // end instead of per-item notices.
            _sources.EnableEvents(false);
            try {
                // If the old list held two wrappers with the same Id, only the later one is kept
                // here.
                Dictionary<int, UILocalSource> uiSources = new Dictionary<int, UILocalSource>();
                var list = _sources.InnerList;
                foreach (UILocalSource uiSource in list) {
                    uiSources[uiSource.Id] = uiSource;
                }
                list.Clear();
                foreach (var item in _entity.Sources) {
                    UILocalSource uiSource;
                    if (uiSources.TryGetValue(item.Id, out uiSource)) {
                        // Removing the entry means a wrapper is reused at most once, so a repeated
                        // Id from the entity gets a fresh wrapper.
                        uiSources.Remove(item.Id);
                        list.Add(uiSource);
                    }
                    else {
                        uiSource = new UILocalSource(Host.Source, item);
                        list.Add(uiSource);
                    }
                }
                
            } finally {
                // EndRead and re-enabling events run even on failure, but the reset below is
                // raised only when the rebuild finished.
                _entity.EndRead();
                _sources.EnableEvents(true);
            }
            _sources.NotifyCollectionReset();
        }

        [UIModelMapping] public int Id { get { return _id; } set { SetUI(() => Id, ref _id, value); } }
        int _id;

        [UIModelMapping] public string Name { get { return _name; } set { SetUI(() => Name, ref _name, value); } }
        string _name;

        /// <summary>
        /// No mapping attribute: Type is only set by the custom binding that converts the entity's
        /// Type.
        /// </summary>
        public ClientType Type { get { return _type; } set { SetUI(() => Type, ref _type, value); } }
        ClientType _type;

        public bool IsLocal { get { return true; } }

        /// <summary>
        /// Read from the host on each get, so it has no SetUI change notice.
        /// </summary>
        public string CurrentVersion { get { return Host.ClientVersion; } }
        [UIModelMapping] public bool IsUpdateAvailable { get { return _updateAvailable; } set { SetUI(() => IsUpdateAvailable, ref _updateAvailable, value); } }
        bool _updateAvailable;

        [UIModelMapping]
        public bool IsClientObsolete { get { return _clientObsolete; } set { SetUI(() => IsClientObsolete, ref _clientObsolete, value); } }
        bool _clientObsolete;

        [UIModelMapping] public string LatestVersion { get { return _latestVersion; } set { SetUI(() => LatestVersion, ref _latestVersion, value); } }
        string _latestVersion;

        [UIModelMapping] public bool IsSynchronizing { get { return _synchronizing; } set { SetUI(() => IsSynchronizing, ref _synchronizing, value); } }
        bool _synchronizing;

        public IReadOnlyObservableList<IUIImportSource> Sources { get { return _sourcesView; } }
	    
	    /// <summary>
	    /// Read live from the entity and not bound, so no change notice is raised for it.
	    /// </summary>
	    public ClientCheckUpdateResult LastCheckUpdateResult { get { return _entity.LastCheckUpdateResult; } }

        /// <summary>
        /// Groups the entity's photo states. E.g. Preparing 2, Unavailable 1, Unknown 0, WaitUpload
        /// 3, Uploading 1, Uploaded 10 give Preparing 3, Populated 4, Uploaded 10 and Total 17;
        /// Total is always the sum of the other three.
        /// </summary>
        protected void UpdatePhotoStatistics()
        {
            _entity.BeginRead();
            try
            {
                var statistics = _entity.PhotoStatistics;
                PreparingPhotoCount = statistics.Preparing + statistics.Unavailable + statistics.Unknown;
                PopulatedPhotoCount = statistics.WaitUpload + statistics.Uploading;
                UploadedPhotoCount = statistics.Uploaded;
                TotalPhotoCount = statistics.Preparing + statistics.Unavailable + statistics.Unknown +
                    statistics.WaitUpload + statistics.Uploading + statistics.Uploaded;
            }
            finally
            {
                _entity.EndRead();
            }
        }
        
        /// <summary>
        /// These four counts carry no mapping attribute, so they are only set by
        /// UpdatePhotoStatistics.
        /// </summary>
        public int PreparingPhotoCount
        {
            get { return _preparingPhotoCount; }
            set { SetUI(() => PreparingPhotoCount, ref _preparingPhotoCount, value); }
        }
        int _preparingPhotoCount;
        public int PopulatedPhotoCount
        {
            get { return _populatedPhotoCount; }
            set { SetUI(() => PopulatedPhotoCount, ref _populatedPhotoCount, value); }
        }
        int _populatedPhotoCount;
        public int UploadedPhotoCount
        {
            get { return _uploadedPhotoCount; }
            set { SetUI(() => UploadedPhotoCount, ref _uploadedPhotoCount, value); }
        }
        int _uploadedPhotoCount;
        public int TotalPhotoCount
        {
            get { return _totalPhotoCount; }
            set { SetUI(() => TotalPhotoCount, ref _totalPhotoCount, value); }
        }
        int _totalPhotoCount;

        /// <summary>
        /// UILanguage and IsAutoRun read the host each time, so their change notices come only from
        /// SetUILanguage and SetAutoRun below.
        /// </summary>
        public UILanguage UILanguage { get { return Host.UILanguage; } }

        public bool IsAutoRun { get { return Host.IsAutoRun; } }
        /// <summary>
        /// The registered source comes back in a fresh UILocalSource.
        /// </summary>
        public IRxAsyncOperation<IUIImportSource> RegisterImportSource(IImportSourceCreateRequest request)
        {
            var op = new UIDelegatingOperation<IUIImportSource>(this, false);
            // On success the entity's new source is wrapped in a new UILocalSource for the caller;
            // that wrapper is not added to _sources, so the list's own wrapper for the same Id is
            // a different object.
            op.AttachSucceeded(_entity.RegisterSource(request, TaskPriority.High),
                source => op.Succeeded(new UILocalSource(Host.Source, source)));
            return op;
        }

        public IRxAsyncOperation DeleteImportSource(IUIImportSource source)
        {
            var op = new UIDelegatingOperation<object>(this, true);
            // Only source.Id is passed on, and _sources is not edited here.
            op.AttachVoid(_entity.DeleteSource(source.Id, TaskPriority.High));
            return op;
        }

        public void CancelSynchronize() { 
            // Runs directly on the entity, with no operation to wait on.
            _entity.CancelSynchronize();
        }

        public IRxAsyncOperation Synchronize()
        {
            // The only call here at Normal rather than High priority.
            return new UIDelegatingOperation<object>(this, true).AttachVoid(_entity.SynchronizeAll(true, true, TaskPriority.Normal));
        }


        public IRxAsyncOperation<ClientCheckUpdateResult> CheckUpdate() {
            return new UIDelegatingOperation<ClientCheckUpdateResult>(this, true).Attach(_entity.CheckUpdate(TaskPriority.High));
        }

        public IRxAsyncOperation ApplyUpdate() {
            // The host's operation is returned as is, without a UIDelegatingOperation around it.
            return Host.ApplyClientUpdate();
        }

        public IRxAsyncOperation SetLicensee(string licenseeType, string licenseeReferenceToken)
        {
            return new UIDelegatingOperation<object>(this, true).AttachVoid(_entity.SetLicensee(licenseeType, licenseeReferenceToken, TaskPriority.High));
        }

        public IRxAsyncOperation<DeviceAuthToken> GetDeviceAuthToken()
        {
            return new UIDelegatingOperation<DeviceAuthToken>(this, true).Attach(_entity.GetDeviceAuthToken(TaskPriority.High));
        }

        public IRxAsyncOperation SetUILanguage(UILanguage lang) {
            var op = new UIDelegatingOperation<object>(this, true).AttachVoid(Host.SetUILanguage(lang, TaskPriority.High));
            // After a successful change a notice is raised for UILanguage, because its getter
            // reads the host and has no SetUI field of its own.
            op.Completed += () => {
                if (op.Status == AsyncOperationStatus.Completed)
                    OnPropertyChangedInUI(() => UILanguage);
            };
            return op;
        }

        public IRxAsyncOperation SetAutoRun(bool autoRun) {
            var op = new UIDelegatingOperation<object>(this, true).AttachVoid(Host.SetAutoRun(autoRun, TaskPriority.High));
            // Same pattern for IsAutoRun: the notice is raised only when the host's operation
            // succeeds.
            op.Completed += () => {
                if (op.Status == AsyncOperationStatus.Completed)
                    OnPropertyChangedInUI(() => IsAutoRun);
            };
            return op;
        }

        public override string ToString()
        {
            return "UILocalClient[id=" + _entity.Id + ", name=" + _entity.Name + ", type=" + _entity.Type + "]";
        }

        private class Updator : UIUpdator<EntityType, UILocalClient> {
            public Updator(EntityType model, UILocalClient ui) : base(model, ui) {
            }

            protected override void ResetUI(UILocalClient ui) {
                ui.UpdateValues(false);
            }

            /// <summary>
            /// Per-name updates; the first name the binder doesn't know triggers a full copy and
            /// ends the loop.
            /// </summary>
            protected override void UpdateUI(UILocalClient ui, HashSet<string> modelProperties) {
                foreach (var prop in modelProperties) {
                    if (!ClientBinder.UpdateUI(_model, ui, prop)) {
                        ui.UpdateValues(false);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Supplies the host-held settings and update step that the client model reads, plus the
        /// host that is handed to every UILocalSource it creates.
        /// </summary>
        public interface IClientHost : IHost {
            string ClientVersion { get; }
            UILocalSource.ISourceHost Source { get; }
            UILanguage UILanguage { get; }
            bool IsAutoRun { get; }
            IRxAsyncOperation SetAutoRun(bool autoRun, TaskPriority priority);
            IRxAsyncOperation SetUILanguage(UILanguage lang, TaskPriority priority);
            IRxAsyncOperation ApplyClientUpdate();
        }
    }
}
