/*
 * Presents a local import source and its folder tree as bindable UI objects that mirror their
 * model entities. Each class builds one static binder that copies model properties onto its
 * properties, mostly through mapping attributes, with custom hooks where a display value is
 * derived, such as the photo counts or a folder's name. A full refresh reads the entity under its
 * read lock inside BeginUpdate and EndUpdate; the nested Updator pushes later model changes one
 * property at a time and falls back to a full refresh when the binder cannot handle a property.
 * User actions are forwarded to the entity at UILow priority and wrapped in UI-bound operations;
 * folders build their child wrappers lazily and dispose them recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using System.Linq.Expressions;

using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;

using Scene.Model.Core;
using Scene.Model.Core.Entities;
using Scene.Model.Site;
using Scene.Model.Site.Plugins.Local;
using Scene.Model.Values;
using Scene.Model.Values.Requests;

namespace Scene.Model.UI.Impl {
    public partial class UILocalSource : UIModelEntity, IUIImportSource {

        #region STATIC INTERFACE

        /// <summary>
        /// Shared by all instances and built once in the static constructor; the custom
        /// "PhotoStatistics" entry recomputes the four photo counts, which carry no mapping
        /// attribute of their own.
        /// </summary>
        private static readonly UIModelBinder<CImportSource, UILocalSource> SourceBinder;

        static UILocalSource() {
            SourceBinder = new UIModelBinder<CImportSource, UILocalSource>.Factory()
                .Custom("PhotoStatistics",
                    (m, ui) => ui.UpdatePhotoStatistics())
                .Create();
        }

        #endregion STATIC INTERFACE

        #region DATA INTERFACE

        private readonly CImportSource _entity;
        private readonly Updator _updator;

        public UILocalSource(ISourceHost host, CImportSource source)
            : base(host) {
            _entity = source;
            _updator = new Updator(source, this);
            // The first refresh runs in the constructor with initial set to true, so the
            // properties hold model values as soon as the object exists.
            UpdateValues(true);
        }

        /// <summary>
        /// The entity's read lock is held only while the binder copies values and is released in
        /// the finally block even if the binder throws.
        /// </summary>
        protected virtual void UpdateValues(bool initial) {
            BeginUpdate(initial);
            _entity.BeginRead();
            try {
                SourceBinder.UpdateUI(_entity, this);
            } finally {
                _entity.EndRead();
            }
            EndUpdate();
        }

        /// <summary>
        /// Receives the set of model property names that changed and turns them into UI updates for
        /// the owning source.
        /// </summary>
        private class Updator : UIUpdator<CImportSource, UILocalSource> {
            public Updator(CImportSource model, UILocalSource ui)
                : base(model, ui) {
            }

            protected override void ResetUI(UILocalSource ui) {
                ui.UpdateValues(false);
            }

            /// <summary>
            /// Properties are applied one by one; as soon as the binder reports that it cannot
            /// update one, a full refresh replaces the rest of the loop, since it already covers
            /// every property.
            /// </summary>
            protected override void UpdateUI(UILocalSource ui, HashSet<string> modelProperties) {
                foreach (string propName in modelProperties) {
                    if (!SourceBinder.UpdateUI(_model, ui, propName)) {
                        ui.UpdateValues(false);
                        return;
                    }
                }
            }
        }

        #endregion DATA INTERFACE

        #region UI PROPERTIES

        private int _id;
        private string _caption;
        private string _name;
        private SiteType _siteType;
        private string _path;
        private SourceStatus _status;
        private SiteStatus _siteStatus;
        private string _serverType;
        private bool _defaultScan;
        private DateTime? _lastScanDate;
        private bool _scanCompleted;
        private int _totalFolderCount;

        [UIModelMapping]
        public int Id {
            get { return _id; }
            set { SetUI(() => Id, ref _id, value); }
        }

        [UIModelMapping]
        public string Caption {
            get { return _caption; }
            set { SetUI(() => Caption, ref _caption, value); }
        }

        [UIModelMapping]
        public string Name {
            get { return _name; }
            set { SetUI(() => Name, ref _name, value); }
        }

        [UIModelMapping]
        public SiteType SiteType {
            get { return _siteType; }
            set { SetUI(() => SiteType, ref _siteType, value); }
        }

        [UIModelMapping]
        public string Path {
            get { return _path; }
            set { SetUI(() => Path, ref _path, value); }
        }

        [UIModelMapping]
        public SourceStatus Status {
            get { return _status; }
            set { SetUI(() => Status, ref _status, value); }
        }

        [UIModelMapping]
        public SiteStatus SiteStatus {
            get { return _siteStatus; }
            set { SetUI(() => SiteStatus, ref _siteStatus, value); }
        }

        [UIModelMapping]
        public string ServerType {
            get { return _serverType; }
            set { SetUI(() => ServerType, ref _serverType, value); }
        }

        [UIModelMapping]
        public bool IsDefaultScan {
            get { return _defaultScan; }
            set { SetUI(() => IsDefaultScan, ref _defaultScan, value); }
        }

        [UIModelMapping]
        public DateTime? LastScanDate {
            get { return _lastScanDate; }
            set { SetUI(() => LastScanDate, ref _lastScanDate, value); }
        }

        [UIModelMapping]
        public bool IsScanCompleted {
            get { return _scanCompleted; }
            set { SetUI(() => IsScanCompleted, ref _scanCompleted, value); }
        }

        /// <summary>
        /// The model property is named FolderCount, so the mapping names it explicitly instead of
        /// using the property's own name.
        /// </summary>
        [UIModelMapping("FolderCount")]
        public int TotalFolderCount {
            get { return _totalFolderCount; }
            set { SetUI(() => TotalFolderCount, ref _totalFolderCount, value); }
        }

        #endregion UI PROPERTIES

        #region PHOTO STATISTICS

        /// <summary>
        /// Folds six model counters into four display counts: preparing, unavailable and unknown
        /// count as preparing, waiting and uploading count as populated, and total is the sum of
        /// all six. With 2, 1, 0, 3, 1 and 5 in that order, the result is 3 preparing, 4 populated,
        /// 5 uploaded and 12 total.
        /// </summary>
        protected void UpdatePhotoStatistics() {
            _entity.BeginRead();
            try {
                IPhotoUploadStatistics stats = _entity.PhotoStatistics;
                PreparingPhotoCount = stats.Preparing + stats.Unavailable + stats.Unknown;
                PopulatedPhotoCount = stats.WaitUpload + stats.Uploading;
                UploadedPhotoCount = stats.Uploaded;
                TotalPhotoCount = stats.Preparing + stats.Unavailable + stats.Unknown + stats.WaitUpload +
                        stats.Uploading + stats.Uploaded;
            } finally {
                _entity.EndRead();
            }
        }

        private int _preparingPhotoCount;
        private int _populatedPhotoCount;
        private int _uploadedPhotoCount;
        private int _totalPhotoCount;

        public int PreparingPhotoCount {
            get { return _preparingPhotoCount; }
            set { SetUI(() => PreparingPhotoCount, ref _preparingPhotoCount, value); }
        }

        public int PopulatedPhotoCount {
            get { return _populatedPhotoCount; }
            set { SetUI(() => PopulatedPhotoCount, ref _populatedPhotoCount, value); }
        }

        public int UploadedPhotoCount {
            get { return _uploadedPhotoCount; }
            set { SetUI(() => UploadedPhotoCount, ref _uploadedPhotoCount, value); }
        }

        public int TotalPhotoCount {
            get { return _totalPhotoCount; }
            set { SetUI(() => TotalPhotoCount, ref _totalPhotoCount, value); }
        }

        #endregion PHOTO STATISTICS

        #region OPERATION

        /// <summary>
        /// The caption change goes to the entity at UILow priority; the returned operation only
        /// tracks its completion.
        /// </summary>
        public IRxAsyncOperation UpdateCaption(string caption) {
            return new UIDelegatingOperation<object>(this, true)
                .AttachVoid(_entity.UpdateCaption(caption, false, TaskPriority.UILow));
        }

        public IRxAsyncOperation UpdateDefaultScan(bool defaultScan) {
            return new UIDelegatingOperation<object>(this, true)
                .AttachVoid(_entity.UpdateDefaultScan(defaultScan, false, TaskPriority.UILow));
        }

        /// <summary>
        /// On success the root CSourceFolder is wrapped in a new UILocalFolder that shares this
        /// source's host; each call returns a fresh wrapper.
        /// </summary>
        public IRxAsyncOperation<IUISourceFolder> GetFolderTree(bool reload) {
            var retOp = new UIDelegatingOperation<IUISourceFolder>(this, true);
            retOp.AttachSucceeded(_entity.GetFolderTree(reload, TaskPriority.UILow),
                (CSourceFolder root) => {
                    retOp.Succeeded(new UILocalFolder(_host, root));
                }
            );
            return retOp;
        }

        /// <summary>
        /// Always asks the entity for a full scan, never a partial one.
        /// </summary>
        public IRxAsyncOperation<IPhotoSyncResult> Synchronize() {
            return new UIDelegatingOperation<IPhotoSyncResult>(this, true)
                .Attach(_entity.Synchronize(CImportSource.ScanMode.FullScan, false, TaskPriority.UILow));
        }

        /// <summary>
        /// Only local sites can change their path; if the entity's site is not a LocalSiteAccessor,
        /// the returned operation fails with SiteUnavailableException instead of throwing.
        /// </summary>
        public IRxAsyncOperation SetPath(string path, bool force) {
            var ret = new UIDelegatingOperation<IUISourceFolder>(this, true);
            LocalSiteAccessor accessor = _entity.Site as LocalSiteAccessor;
            if (accessor == null) {
                ret.Failed(new SiteUnavailableException());
            } else {
                ret.AttachVoid(accessor.SetPath(path, force, TaskPriority.UILow));
            }
            return ret;
        }

        #endregion OPERATION

        public override string ToString() {
            return "UILocalSource[id=" + _entity.Id +
                ", caption=" + _entity.Caption +
                ", type=" + _entity.SiteType + "]";
        }

        /// <summary>
        /// Host of the sources; their folders get the same host.
        /// </summary>
        public interface ISourceHost : IHost {
        }
    }

    public class UILocalFolder : UIModelEntity, IUISourceFolder {

        #region STATIC INTERFACE

        /// <summary>
        /// Name and ServerName changes both rerun UpdateName, since the displayed name depends on
        /// both; PhotoStatistics recomputes the counts as in the source class.
        /// </summary>
        private static readonly UIModelBinder<CSourceFolder, UILocalFolder> SourceBinder;

        static UILocalFolder() {
            SourceBinder = new UIModelBinder<CSourceFolder, UILocalFolder>.Factory()
                .Custom("PhotoStatistics",
                    (m, ui) => ui.UpdatePhotoStatistics())
                .Custom("ServerName",
                    (m, ui) => ui.UpdateName())
                .Custom("Name",
                    (m, ui) => ui.UpdateName())
                .Create();
        }

        #endregion STATIC INTERFACE

        #region DATA INTERFACE

        private readonly CSourceFolder _entity;
        private readonly Updator _updator;
        /// <summary>
        /// Built on first access to Children, through CreateChildren, and cleared by Dispose.
        /// </summary>
        private readonly SyncLazyRef<IList<IUISourceFolder>> _children;

        public UILocalFolder(IHost host, CSourceFolder folder)
            : base(host) {
            _entity = folder;
            _updator = new Updator(folder, this);
            _children = new SyncLazyRef<IList<IUISourceFolder>>(CreateChildren);
            UpdateValues(true);
        }

        protected virtual void UpdateValues(bool initial) {
            BeginUpdate(initial);
            _entity.BeginRead();
            try {
                SourceBinder.UpdateUI(_entity, this);
            } finally {
                _entity.EndRead();
            }
            EndUpdate();
        }

        /// <summary>
        /// Wraps each child entity in a new UILocalFolder with the same host, while holding the
        /// entity's read lock so the child list cannot change during the copy.
        /// </summary>
        protected IList<IUISourceFolder> CreateChildren() {
            _entity.BeginRead();
            try {
                IList<CSourceFolder> children = _entity.Children;
                List<IUISourceFolder> entities = new List<IUISourceFolder>(children.Count);
                foreach (CSourceFolder folder in children) {
                    entities.Add(new UILocalFolder(_host, folder));
                }
                return entities;
            } finally {
                _entity.EndRead();
            }
        }

        /// <summary>
        /// Stops model change updates first, then disposes child wrappers only if they were ever
        /// built; each child's Dispose recurses into its own children.
        /// </summary>
        public void Dispose() {
            _updator.Detach();
            IList<IUISourceFolder> children = _children.Reset();
            if (children != null) {
                foreach (IUISourceFolder child in children) {
                    child.Dispose();
                }
            }
        }

        /// <summary>
        /// Same per-property update and full-refresh fallback as the source's Updator, applied to a
        /// folder.
        /// </summary>
        private class Updator : UIUpdator<CSourceFolder, UILocalFolder> {
            public Updator(CSourceFolder model, UILocalFolder ui)
                : base(model, ui) {
            }

            protected override void ResetUI(UILocalFolder ui) {
                ui.UpdateValues(false);
            }

            protected override void UpdateUI(UILocalFolder ui, HashSet<string> modelProperties) {
                foreach (string propName in modelProperties) {
                    if (!SourceBinder.UpdateUI(_model, ui, propName)) {
                        ui.UpdateValues(false);
                        return;
                    }
                }
            }
        }

        #endregion DATA INTERFACE

        #region UI PROPERTIES

        private int _id;
        private string _name;
        private string _serverType;
        private FolderScanType _scanType;
        private string _devicePath;
        private string _caption;
        private bool _excludedInChildren;

        /// <summary>
        /// The root folder, the one without a parent, shows an empty name; other folders show their
        /// own name, or the server name when that is null or empty. A folder with Name "" and
        /// ServerName "DCIM" shows "DCIM".
        /// </summary>
        protected void UpdateName() {
            Name = (_entity.Parent == null) ? "" : 
                !string.IsNullOrEmpty(_entity.Name) ? _entity.Name : _entity.ServerName;
        }

        [UIModelMapping]
        public int Id {
            get { return _id; }
            set { SetUI(() => Id, ref _id, value); }
        }

        /// <summary>
        /// No mapping attribute here, so this value is set only by UpdateName, unlike Caption
        /// below.
        /// </summary>
        public string Name {
            get { return _name; }
            set { SetUI(() => Name, ref _name, value); }
        }

        [UIModelMapping]
        public string ServerType {
            get { return _serverType; }
            set { SetUI(() => ServerType, ref _serverType, value); }
        }

        [UIModelMapping]
        public FolderScanType ScanType {
            get { return _scanType; }
            set { SetUI(() => ScanType, ref _scanType, value); }
        }

        [UIModelMapping]
        public string DevicePath {
            get { return _devicePath; }
            set { SetUI(() => DevicePath, ref _devicePath, value); }
        }

        /// <summary>
        /// Copies the model's Name as it is, so Caption can differ from Name: for the root folder,
        /// or when the model's name is empty and Name falls back to the server name.
        /// </summary>
        [UIModelMapping("Name")]
        public string Caption {
            get { return _caption; }
            set { SetUI(() => Caption, ref _caption, value); }
        }

        [UIModelMapping]
        public bool IsExcludedInChildren {
            get { return _excludedInChildren; }
            set { SetUI(() => IsExcludedInChildren, ref _excludedInChildren, value); }
        }

        #endregion UI PROPERTIES

        /// <summary>
        /// The first read builds the child list; later reads return that same list until Dispose
        /// resets it.
        /// </summary>
        public IList<IUISourceFolder> Children {
            get { return _children.Value; }
        }

        #region PHOTO STATISTICS

        /// <summary>
        /// Same formula as the source: preparing adds preparing, unavailable and unknown; populated
        /// adds waiting and uploading; total adds all six counters.
        /// </summary>
        protected virtual void UpdatePhotoStatistics() {
            _entity.BeginRead();
            try {
                IPhotoUploadStatistics stats = _entity.PhotoStatistics;
                PreparingPhotoCount = stats.Preparing + stats.Unavailable + stats.Unknown;
                PopulatedPhotoCount = stats.WaitUpload + stats.Uploading;
                UploadedPhotoCount = stats.Uploaded;
                TotalPhotoCount = stats.Preparing + stats.Unavailable + stats.Unknown + stats.WaitUpload +
                        stats.Uploading + stats.Uploaded;
            } finally {
                _entity.EndRead();
            }
        }

        private int _preparingPhotoCount;
        private int _populatedPhotoCount;
        private int _uploadedPhotoCount;
        private int _totalPhotoCount;

        public int PreparingPhotoCount {
            get { return _preparingPhotoCount; }
            set { SetUI(() => PreparingPhotoCount, ref _preparingPhotoCount, value); }
        }

        public int PopulatedPhotoCount {
            get { return _populatedPhotoCount; }
            set { SetUI(() => PopulatedPhotoCount, ref _populatedPhotoCount, value); }
        }

        public int UploadedPhotoCount {
            get { return _uploadedPhotoCount; }
            set { SetUI(() => UploadedPhotoCount, ref _uploadedPhotoCount, value); }
        }

        public int TotalPhotoCount {
            get { return _totalPhotoCount; }
            set { SetUI(() => TotalPhotoCount, ref _totalPhotoCount, value); }
        }

        #endregion PHOTO STATISTICS

        #region OPERATIONS

        /// <summary>
        /// Forwards the recursion flag to the entity's IncludeScan at UILow priority.
        /// </summary>
        public IRxAsyncOperation Include(bool includeRecursively) {
            return new UIDelegatingOperation<object>(this, true).AttachVoid(
                _entity.IncludeScan(includeRecursively, TaskPriority.UILow));
        }

        /// <summary>
        /// Forwards to the entity's ExcludeScan at UILow priority; unlike Include it takes no
        /// recursion flag.
        /// </summary>
        public IRxAsyncOperation Exclude() {
            return new UIDelegatingOperation<object>(this, true).AttachVoid(
                _entity.ExcludeScan(TaskPriority.UILow));
        }

        #endregion OPERATIONS

        public override string ToString() {
            return "UILocalFolder[id=" + _entity.Id +
                ", path=" + _entity.DevicePath +
                ", scan=" + _entity.ScanType + "]";
        }
    }
}
