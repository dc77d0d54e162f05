/*
 * Models one folder of an import source as a node in a folder tree, wrapping an immutable
 * DbSourceFolder snapshot and passing scan, populate, upload, download, statistics and existence
 * work to an ISourceFolderHost. Each kind of async work has its own executor; its DoBegin calls
 * the matching Core method, and its OnCompleted logs failures, applies returned statistics or
 * routes errors to onSiteOpFailed or onServerOpFailed. New snapshots arrive through the Updator,
 * which calls UpdateInModel under the write lock and then raises property-change notifications.
 * Children sit in a sorted list plus id and name maps guarded by the BeginRead/BeginWrite lock.
 * Photo statistics are filled by UpdatePhotoStatistics, after which the Increment methods adjust
 * them and forward each delta to the owning CImportSource.
 */
namespace Scene.Model.Core.Entities {
	using Zalritia.Common;
	using Zalritia.Common.Async;
	using Zalritia.Common.Logging;
	using Zalritia.Common.Util;
	using Scene.Model.Core.Db.Entities;
	using Scene.Model.Core.Entities.Impl;
	using Scene.Model.Core.Logic.Sync;
	using Scene.Model.Core.Logic.Sync.Photo;
	using Scene.Model.Core.Site;
	using Scene.Model.Server;
	using Scene.Model.Server.Values;
	using Scene.Model.Site;
	using Scene.Model.Values;
	using Scene.Model.Values.Requests;
	using System.Collections.Generic;
	using System.Text;
	using System.Threading;

	public class CSourceFolder : CoreModelEntity, ISiteModelSourceFolder, ISourceFolderRef {
		/// <summary>
		/// Contract the folder casts its host to; every async action and every scan-scheduling
		/// request goes through it, and the folder holds no sync logic of its own.
		/// </summary>
		public interface ISourceFolderHost : IHost {
			IRxAsyncOperation UpdateFolder(int folderId, SourceFolderUpdateRequest request, TaskPriority priority);
			IRxAsyncOperation DeleteFolder(int folderId, TaskPriority priority);
			IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, ICollection<ISourceFolderFileRef> updated, ICollection<ISourceFolderFileRef> deleted, TaskPriority priority);
			IRxAsyncOperation<IPhotoScanLogicResult> ScanFolderPhotos(CSourceFolder folder, TaskPriority priority);
			IRxAsyncOperation<IPhotoSyncLogicResult> PopulateFolderPhotos(CSourceFolder folder, int max, TaskPriority priority);
			IRxAsyncOperation<IPhotoSyncLogicResult> UploadFolderPhotos(CSourceFolder folder, int max, TaskPriority priority);
			IRxAsyncOperation<IPhotoSyncLogicResult> DownloadPhotos(CSourceFolder folder, TaskPriority priority);
			IRxAsyncOperation<int> PrepareUploadFolderPhotos(CSourceFolder folder, TaskPriority priority);
			IRxAsyncOperation<bool> QueryFolderExistsInServer(CSourceFolder folder, TaskPriority priority);
			IRxAsyncOperation<IList<int>> ExcludeFolderScan(CSourceFolder folder, TaskPriority priority);
			IRxAsyncOperation<IList<int>> IncludeFolderScan(CSourceFolder folder, bool recursively, TaskPriority priority);
			IRxAsyncOperation<IPhotoUploadStatistics> GetFolderPhotoStatistics(int folderId, TaskPriority priority);
			void RequestScan(CSourceFolder folder);
		}

		/// <summary>
		/// Single-name property set used by SetLastScanDate, so UpdateInModel takes its selective
		/// branch, keeps both property caches and still notifies.
		/// </summary>
		private static readonly string[] LastScanDateProps = new string[] { "LastScanDate" };

		private static ILogger _log;

		/// <summary>
		/// Turns incoming DbSourceFolder snapshots into UpdateInModel calls and raises change
		/// notifications; it is canceled in Dispose along with the executors.
		/// </summary>
		private readonly Updator _folderUpdate;
		private readonly CImportSource _owner;
		private readonly CSourceFolder _parent;
		/// <summary>
		/// One instance for the folder's life; it is changed in place under the write lock, and
		/// PhotoStatistics hands out this same object.
		/// </summary>
		private readonly PhotoUploadStatisticsImpl _photoStatistics = new PhotoUploadStatisticsImpl();
		private readonly string _serverPath;
		/// <summary>
		/// Lazily parsed from the current snapshot; UpdateInModel resets it when the whole entity
		/// or "LocalProperty" changes, so the next read parses the new snapshot.
		/// </summary>
		private readonly SyncLazyRef<IDictionary<string, string>> _localProperties;
		private readonly SyncLazyRef<IDictionary<string, string>> _serverProperties;

		/// <summary>
		/// The list and the two maps below hold the same children; every change outside
		/// initialization updates all three under the write lock, and the list stays ordered by
		/// SortKey.
		/// </summary>
		private List<CSourceFolder> _childList = new List<CSourceFolder>();
		private IDictionary<int, CSourceFolder> _childIdMap = new Dictionary<int, CSourceFolder>();
		private IDictionary<string, CSourceFolder> _childNameMap = new Dictionary<string, CSourceFolder>();
		/// <summary>
		/// Key in the parent's _childNameMap; empty for the root, otherwise derived from
		/// RelativePath by SyncUtil.GetRelativeName.
		/// </summary>
		private readonly string RelativeName;

		/// <summary>
		/// One executor per async operation, each built with this folder as owner and canceled in
		/// Dispose.
		/// </summary>
		private readonly QuerySiteExistsExecutor _querySiteExists;
		private readonly QueryServerExistsExecutor _queryServerExists;
		private readonly RefreshPhotoStatisticsExecutor _refreshPhotoStatistics;
		private readonly ScanPhotosExecutor _scanPhotos;
		private readonly PrepareUploadExecutor _prepareUpload;
		private readonly PopulatePhotosExecutor _populatePhotos;
		private readonly UploadPhotosExecutor _uploadPhotos;
		private readonly DownloadPhotosExecutor _downloadPhotos;

		/// <summary>
		/// Current snapshot; UpdateInModel swaps the reference instead of mutating it, so
		/// SetLastScanDate clones before editing.
		/// </summary>
		private DbSourceFolder _folder;
		private ISiteFolder _site;
		/// <summary>
		/// Int flag for Interlocked.Exchange; any value above zero means statistics are loaded.
		/// </summary>
		private int _photoStatisticsLoaded;
		/// <summary>
		/// True when some direct child is Excluded or itself reports excluded children, so it marks
		/// an Excluded folder anywhere below this one.
		/// </summary>
		private bool _excludedInChildren;

		/// <summary>
		/// The parent must already exist with its ServerPath set, which AddChild guarantees by
		/// passing this as parent. Example: under root "/" a child named "A" gets "/A", and under
		/// "/A" a child "B" gets "/A/B"; the "/" check avoids "//A".
		/// </summary>
		public CSourceFolder(ISourceFolderHost host, CImportSource owner, CSourceFolder parent, DbSourceFolder folder) : base(host) {
			_owner = owner;
			_parent = parent;
			_folder = folder;

			_folderUpdate = new Updator(this);
			_localProperties = new SyncLazyRef<IDictionary<string, string>>(() => _folder.LoadLocalProperties());
			_serverProperties = new SyncLazyRef<IDictionary<string, string>>(() => _folder.LoadClientProperties());

			_querySiteExists = new QuerySiteExistsExecutor(this);
			_queryServerExists = new QueryServerExistsExecutor(this);
			_refreshPhotoStatistics = new RefreshPhotoStatisticsExecutor(this);
			_scanPhotos = new ScanPhotosExecutor(this);
			_prepareUpload = new PrepareUploadExecutor(this);
			_populatePhotos = new PopulatePhotosExecutor(this);
			_uploadPhotos = new UploadPhotosExecutor(this);
			_downloadPhotos = new DownloadPhotosExecutor(this);

			if (_parent == null) {
				_serverPath = "/";
				RelativeName = string.Empty;
			} else {
				var parentServerPath = _parent.ServerPath;
				_serverPath = "/".Equals(parentServerPath) ? "/" + folder.ServerName : parentServerPath + "/" + folder.ServerName;

				var relativePath = folder.RelativePath;
				RelativeName = SyncUtil.GetRelativeName(relativePath);
			}
		}

		/// <summary>
		/// Racing threads may each create a logger, but CompareExchange stores only the first and
		/// every caller returns the stored one.
		/// </summary>
		internal static ILogger Log {
			get {
				if (_log == null) {
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(CSourceFolder)), null);
				}
				return _log;
			}
		}

		/// <summary>
		/// Cancels the updator and all executors, disposes the site, then empties the child
		/// collections and disposes each child after the lock is released, since each child's
		/// Dispose takes its own lock.
		/// </summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);

			_folderUpdate.Cancel();
			_querySiteExists.Cancel();
			_queryServerExists.Cancel();
			_refreshPhotoStatistics.Cancel();
			_scanPhotos.Cancel();
			_populatePhotos.Cancel();
			_prepareUpload.Cancel();
			_uploadPhotos.Cancel();
			_downloadPhotos.Cancel();

			Interlocked.Exchange(ref _site, _site.SafeDispose());

			CSourceFolder[] children;
			// If the write lock cannot be taken within DisposeLockTimeout, the child list is
			// copied without the lock and the maps are left as they are.
			if (TryWrite(DisposeLockTimeout)) {
				try {
					children = unsafeClearChildren();
				} finally {
					EndWrite();
				}
			} else {
				Log.Warn("SourceFolder dispose lock timeout.");

				// 에러가 나도 적당히 일단 정지한다. 
				children = ToArrayWithRetry(_childList, 10);
			}


			foreach (var childFolder in children) {
				childFolder.SafeDispose();
			}
		}

		/// <summary>
		/// Returns the live snapshot, not a copy.
		/// </summary>
		internal DbSourceFolder ToDb() {
			return _folder;
		}

		/// <summary>
		/// Returns false for the very same instance or for a snapshot of a different folder id;
		/// otherwise hands it to the updator, where a null property set means a full replacement.
		/// True only means the snapshot was accepted.
		/// </summary>
		internal bool TryUpdate(DbSourceFolder folder, ICollection<string> properties) {
			if (folder == _folder) {
				return false;
			}
			if (folder.SysId != _folder.SysId) {
				return false;
			}

			if (properties != null) {
				_folderUpdate.Changed(folder, properties);
			} else {
				_folderUpdate.Reset(folder);
			}

			return true;
		}

		/// <summary>
		/// Cloning leaves the current snapshot untouched for readers until the updator swaps the
		/// new one in.
		/// </summary>
		internal void SetLastScanDate(System.DateTime lastScanDate) {
			var newFolder = (DbSourceFolder)_folder.Clone();
			newFolder.LastScanDate = lastScanDate;
			_folderUpdate.Changed(newFolder, LastScanDateProps);
		}

		/// <summary>
		/// Three cases: null properties means a whole new entity, so both property caches are
		/// reset; an empty set swaps the snapshot without notifying; otherwise only the named
		/// caches are reset.
		/// </summary>
		protected virtual void UpdateInModel(DbSourceFolder newEntity, HashSet<string> properties) {
			var notified = true;
			CSourceFolder parent = null;

			BeginWrite();
			try {
				Interlocked.Exchange(ref _folder, newEntity);

				if (properties == null) {
					_localProperties.Reset();
					_serverProperties.Reset();
				} else if (properties.Count == 0) {
					notified = false;
				} else {
					// 통째로 갱신된 경우라면 아묻따 리셋
					if (properties.Contains("LocalProperty")) {
						_localProperties.Reset();
					}
					if (properties.Contains("ClientProperty")) {
						_serverProperties.Reset();
					}

					// A change to scan type or excluded flag changes the parent's excluded flag;
					// the parent is recomputed after this lock is released, since
					// UpdateExcludedInChildren takes the parent's lock and walks up to the root.
					if (properties.Contains("ScanType") || properties.Contains("IsExcludedInChildren")) {
						parent = Parent;
					}
				}
			} finally {
				EndWrite();
			}

			if (notified) {
				_folderUpdate.NotifyChanged(properties);
			}
			if (parent != null) {
				parent.UpdateExcludedInChildren();
			}
		}

		internal bool IsPhotoStatisticsLoaded {
			get {
				return _photoStatisticsLoaded > 0;
			}
			set {
				Interlocked.Exchange(ref _photoStatisticsLoaded, value ? 1 : 0);
			}
		}

		public IPhotoUploadStatistics PhotoStatistics {
			get { return _photoStatistics; }
		}

		/// <summary>
		/// On the first load the flag is set and the counters filled, but diff stays false, so
		/// neither the owner nor listeners hear of it. Later loads clone the old values first, and
		/// only a real difference reaches OnFolderPhotoStatisticsReset with new and old values.
		/// </summary>
		protected internal virtual void UpdatePhotoStatistics(IPhotoUploadStatistics stat) {
			var diff = false;
			IPhotoUploadStatistics oldStat;

			BeginWrite();
			try {
				if (IsPhotoStatisticsLoaded) {
					oldStat = _photoStatistics.Clone();
					diff = _photoStatistics.Update(stat);
				} else {
					IsPhotoStatisticsLoaded = true;

					_photoStatistics.Update(stat);
					oldStat = _photoStatistics;
				}
			} finally {
				EndWrite();
			}

			if (diff) {
				_owner.OnFolderPhotoStatisticsReset(_photoStatistics, oldStat);
				_folderUpdate.NotifyChanged("PhotoStatistics");
			}
		}

		/// <summary>
		/// A zero delta does nothing. Before statistics are loaded the delta is dropped, leaving
		/// the counters to the next UpdatePhotoStatistics. Example: diff 3 adds 3 to this folder's
		/// preparing count, notifies "PhotoStatistics" and passes 3 on to the owner, outside the
		/// lock.
		/// </summary>
		internal void IncrementPreparing(int diff) {
			if (diff == 0) {
				return;
			}

			if (IsPhotoStatisticsLoaded) {
				BeginWrite();
				try {
					_photoStatistics.IncrementPreparing(diff);
				} finally {
					EndWrite();
				}

				_folderUpdate.NotifyChanged("PhotoStatistics");
				_owner.IncrementPreparing(diff);
			}
		}

		/// <summary>
		/// Same pattern as IncrementPreparing, for the wait-upload counter.
		/// </summary>
		internal void IncrementWaitUpload(int diff) {
			if (diff == 0) {
				return;
			}

			if (IsPhotoStatisticsLoaded) {
				BeginWrite();
				try {
					_photoStatistics.IncrementWaitUpload(diff);
				} finally {
					EndWrite();
				}

				_folderUpdate.NotifyChanged("PhotoStatistics");
				_owner.IncrementWaitUpload(diff);
			}
		}

		/// <summary>
		/// Same pattern as IncrementPreparing, for the uploading counter.
		/// </summary>
		internal void IncrementUploading(int diff) {
			if (diff == 0) {
				return;
			}

			if (IsPhotoStatisticsLoaded) {
				BeginWrite();
				try {
					_photoStatistics.IncrementUploading(diff);
				} finally {
					EndWrite();
				}

				_folderUpdate.NotifyChanged("PhotoStatistics");
				_owner.IncrementUploading(diff);
			}
		}

		/// <summary>
		/// Same pattern as IncrementPreparing, for the uploaded counter.
		/// </summary>
		internal void IncrementUploaded(int diff) {
			if (diff == 0) {
				return;
			}
			if (IsPhotoStatisticsLoaded) {
				BeginWrite();
				try {
					_photoStatistics.IncrementUploaded(diff);
				} finally {
					EndWrite();
				}

				_folderUpdate.NotifyChanged("PhotoStatistics");
				_owner.IncrementUploaded(diff);
			}
		}

		public CSourceFolder Parent {
			get {
				return _parent;
			}
		}

		/// <summary>
		/// The constructor only accepts an ISourceFolderHost, so this cast holds.
		/// </summary>
		protected ISourceFolderHost Host {
			get {
				return (ISourceFolderHost)_host;
			}
		}

		public ISiteFolder Site {
			get {
				return _site;
			}
		}

		/// <summary>
		/// Swaps the site without taking the folder lock; with scan set, RequestScan discards
		/// queued file changes and marks a full scan pending.
		/// </summary>
		internal void SetSite(ISiteFolder site, bool scan) {
			Interlocked.Exchange(ref _site, site);
			if (scan) {
				RequestScan();
			}
		}

		/// <summary>
		/// Clears this folder's site under its write lock, then, holding the read lock, recurses so
		/// each child clears its own.
		/// </summary>
		internal void ResetSite(bool recursive) {
			BeginWrite();
			try {
				Interlocked.Exchange(ref _site, null);
			} finally {
				EndWrite();
			}

			if (recursive) {
				BeginRead();
				try {
					foreach (var child in Children) {
						child.ResetSite(recursive);
					}
				} finally {
					EndRead();
				}
			}
		}

		public int Id {
			get {
				return _folder.SysId;
			}
		}

		public string Name {
			get {
				return _folder.Name;
			}
		}

		public string ServerName {
			get {
				return _folder.ServerName;
			}
		}

		public FolderScanType ScanType {
			get {
				return _folder.ScanType;
			}
		}

		public string ServerType {
			get {
				return _folder.ServerType;
			}
		}

		public string Path {
			get {
				return _folder.RelativePath;
			}
		}

		public bool IsInServer {
			get {
				return _folder.IsInServer;
			}
		}

		public int ServerId {
			get {
				return _folder.ServerId;
			}
		}

		internal string ServerPath {
			get {
				return _serverPath;
			}
		}

		public string RelativePath {
			get {
				return _folder.RelativePath;
			}
		}

		public string DevicePath {
			get {
				return _folder.DevicePath;
			}
		}

		public bool IsExcludedInChildren {
			get {
				return _excludedInChildren;
			}
		}

		/// <summary>
		/// Rebuilds flags bottom-up with no locks and no notifications; every child is visited
		/// without an early exit, because each child must be initialized too.
		/// </summary>
		internal void InitExcludedInChildren() {
			_excludedInChildren = false;
			foreach (var child in this.Children) {
				child.InitExcludedInChildren();

				if (child.ScanType == FolderScanType.Excluded || child.IsExcludedInChildren) {
					_excludedInChildren = true;
				}
			}
		}

		/// <summary>
		/// Recomputes the flag from the direct children, notifies only on change, and then always
		/// asks the parent to recompute, so one call costs the depth of the tree. Example: a
		/// grandchild set to Excluded makes its parent's flag true, then this one's, up to the
		/// root.
		/// </summary>
		protected void UpdateExcludedInChildren() {
			var diff = false;

			BeginWrite();
			CSourceFolder parent;
			try {
				var excludedInChild = false;
				foreach (var childFolder in Children) {
					if (childFolder.ScanType == FolderScanType.Excluded || childFolder.IsExcludedInChildren) {
						excludedInChild = true;
						break;
					}
				}

				if (_excludedInChildren != excludedInChild) {
					diff = true;
					_excludedInChildren = excludedInChild;
				}
			} finally {
				EndWrite();
			}

			if (diff) {
				_folderUpdate.NotifyChanged("IsExcludedInChildren");
			}

			parent = this.Parent;
			if (parent != null) {
				parent.UpdateExcludedInChildren();
			}
		}

		internal CImportSource Source {
			get {
				return _owner;
			}
		}

		public int SourceId {
			get {
				return _owner.Id;
			}
		}

		/// <summary>
		/// Text used by ToString, which the executors pass to their failure logs.
		/// </summary>
		internal string DebugName {
			get {
				var sb = new StringBuilder(256);
				sb.Append("Id=").Append(Id).Append(", Path=").Append(this.Path).Append(", Source=").Append(_owner.SiteType).Append('-').Append(_owner.Path);
				return sb.ToString();
			}
		}

		internal bool IsRoot {
			get {
				return _parent == null;
			}
		}

		/// <summary>
		/// Returns the live list; the explicit ISiteModelSourceFolder.Children hands out a copy
		/// taken under the read lock instead.
		/// </summary>
		public IList<CSourceFolder> Children {
			get {
				return _childList;
			}
		}

		public CSourceFolder GetChildById(int folderId) {
			BeginRead();
			try {
				CSourceFolder res;
				return _childIdMap.TryGetValue(folderId, out res) ? res : null;
			} finally {
				EndRead();
			}
		}

		/// <summary>
		/// A null name returns null before the lookup, since Dictionary throws on a null key.
		/// </summary>
		public CSourceFolder GetChildByName(string name) {
			if (name == null) {
				return null;
			}

			BeginRead();
			try {
				CSourceFolder res;
				return _childNameMap.TryGetValue(name, out res) ? res : null;
			} finally {
				EndRead();
			}
		}

		/// <summary>
		/// Builds the child with this folder's host and owner and this folder as parent, then adds
		/// it with events.
		/// </summary>
		internal CSourceFolder AddChild(DbSourceFolder child) {
			var childFolder = new CSourceFolder(Host, _owner, this, child);
			AddChild(childFolder, false);

			return childFolder;
		}

		/// <summary>
		/// Initializing adds go in without lock, sort or events, in caller order. Otherwise a child
		/// with the same id but a different instance is removed and disposed before the new one
		/// goes in, the list is re-sorted, and flag update, owner callback and notification follow
		/// outside the lock. Re-adding the same instance returns early with no events.
		/// </summary>
		internal void AddChild(CSourceFolder child, bool initializing) {
			if (initializing) {
				_childList.Add(child);
				_childIdMap[child.Id] = child;
				_childNameMap[child.RelativeName] = child;
			} else {
				BeginWrite();
				try {
					CSourceFolder existChild;
					if (_childIdMap.TryGetValue(child.Id, out existChild)) {
						if (child == existChild) {
							return;
						}

						_childList.Remove(existChild);
						_childNameMap.Remove(existChild.RelativeName);
						existChild.SafeDispose();
					}

					_childList.Add(child);
					_childIdMap[child.Id] = child;
					_childNameMap[child.RelativeName] = child;
					unsafeSortChildren();
				} finally {
					EndWrite();
				}

				UpdateExcludedInChildren();
				_owner.OnFolderAdded(child);
				_folderUpdate.NotifyChanged("Children");
			}
		}

		/// <summary>
		/// Removes the child from all three collections and reports it to the owner; this method
		/// does not dispose the removed child.
		/// </summary>
		internal bool RemoveChildById(int folderId) {
			CSourceFolder removedChild;

			BeginWrite();
			try {
				if (!_childIdMap.TryGetValue(folderId, out removedChild)) {
					return false;
				}

				_childIdMap.Remove(folderId);
				_childNameMap.Remove(removedChild.RelativeName);
				_childList.Remove(removedChild);
			} finally {
				EndWrite();
			}

			UpdateExcludedInChildren();
			_owner.OnFolderRemoved(removedChild);
			_folderUpdate.NotifyChanged("Children");

			return true;
		}

		internal void ClearChildren() {
			clearChildrenImpl(true);
		}

		/// <summary>
		/// An empty list returns at once with no flag update or events. Children are disposed after
		/// the lock is released; events controls the owner callbacks and the "Children"
		/// notification, while the excluded flag is recomputed either way.
		/// </summary>
		private void clearChildrenImpl(bool events) {
			CSourceFolder[] oldChilds;
			BeginWrite();
			try {
				if (_childList.Count == 0) {
					return;
				}

				oldChilds = unsafeClearChildren();
			} finally {
				EndWrite();
			}

			UpdateExcludedInChildren();
			foreach (var childFolder in oldChilds) {
				childFolder.SafeDispose();

				if (events) {
					_owner.OnFolderRemoved(childFolder);
				}
			}

			if (events) {
				_folderUpdate.NotifyChanged("Children");
			}
		}

		/// <summary>
		/// Caller must hold the write lock; the returned copy lets disposal happen after it is
		/// released.
		/// </summary>
		private CSourceFolder[] unsafeClearChildren() {
			var res = _childList.ToArray();

			_childList.Clear();
			_childIdMap.Clear();
			_childNameMap.Clear();

			return res;
		}

		/// <summary>
		/// Caller must hold the write lock; ordinal comparison of SortKey gives a
		/// culture-independent order.
		/// </summary>
		private void unsafeSortChildren() {
			_childList.Sort((l, r) => string.CompareOrdinal(l._folder.SortKey, r._folder.SortKey));
		}

		public IRxAsyncOperation<bool> QuerySiteExists(TaskPriority priority) {
			return _querySiteExists.Begin(priority);
		}

		/// <summary>
		/// With no site there is nothing to check, so it reports true. When the site reports the
		/// folder gone, the host deletes the folder record, the operation completes with false, and
		/// unless this folder was disposed meanwhile, the parent drops it by id.
		/// </summary>
		protected virtual IRxAsyncOperation<bool> QuerySiteExistsCore(TaskPriority priority) {
			var site = this.Site;
			if (site == null) {
				return CompletedOperation<bool>.Succeeded(true);
			}

			var retOp = new DelegatingAsyncOperation<bool>();
			retOp.AttachSucceeded(site.Exists(priority), exists => {
				if (exists) {
					retOp.Succeeded(exists);
				} else {
					retOp.AttachSucceededVoid(Host.DeleteFolder(Id, priority), () => {
						retOp.Succeeded(false);

						if (IsDisposed) {
							return;
						}

						var parent = this.Parent;
						if (parent != null) {
							parent.RemoveChildById(Id);
						}
					});
				}
			});

			return retOp;
		}

		public IRxAsyncOperation<bool> QueryServerExists(TaskPriority priority) {
			return _queryServerExists.Begin(priority);
		}

		/// <summary>
		/// A folder not yet in the server reports false without a host call.
		/// </summary>
		protected virtual IRxAsyncOperation<bool> QueryServerExistsCore(TaskPriority priority) {
			if (!IsInServer) {
				return CompletedOperation<bool>.Succeeded(false);
			}

			return Host.QueryFolderExistsInServer(this, priority);
		}

		public IRxAsyncOperation<IPhotoUploadStatistics> RefreshPhotoStatistics(TaskPriority priority) {
			return _refreshPhotoStatistics.Begin(priority);
		}

		/// <summary>
		/// Returns the host operation itself; statistics are applied from its Completed handler
		/// only on success.
		/// </summary>
		protected virtual IRxAsyncOperation<IPhotoUploadStatistics> RefreshPhotoStatisticsCore(TaskPriority priority) {
			var op = Host.GetFolderPhotoStatistics(Id, priority);
			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.Succeeded) {
					UpdatePhotoStatistics(op.Result);
				}
			};

			return op;
		}

		/// <summary>
		/// Discards queued file changes, marks a full scan pending and asks the host to schedule a
		/// scan.
		/// </summary>
		public void RequestScan() {
			_scanPhotos.Reset();
		}

		protected internal IRxAsyncOperation<IPhotoScanLogicResult> DoScanPhotos(TaskPriority priority) {
			return _scanPhotos.Begin(priority);
		}

		/// <summary>
		/// Returns null when nothing is queued, so callers must handle a null operation.
		/// </summary>
		protected internal IRxAsyncOperation<IPhotoScanLogicResult> DoScanUpdatedOrNull(TaskPriority priority) {
			if (IsScanRequired == false) {
				return null;
			}

			return _scanPhotos.Begin(priority);
		}

		/// <summary>
		/// When statistics are not loaded yet, they are refreshed and applied first, and only then
		/// is the host scan started and chained into retOp, so the scan always starts with loaded
		/// counters.
		/// </summary>
		protected virtual IRxAsyncOperation<IPhotoScanLogicResult> ScanUpdatedCore(ICollection<ISourceFolderFileRef> updated, ICollection<ISourceFolderFileRef> deleted, TaskPriority priority) {
			if (IsPhotoStatisticsLoaded) {
				return Host.ScanFolderPhotos(this, updated, deleted, priority);
			} else {
				var retOp = new DelegatingAsyncOperation<IPhotoScanLogicResult>();
				retOp.AttachSucceeded(RefreshPhotoStatistics(priority), (stat) => {
					UpdatePhotoStatistics(stat);

					retOp.Attach(Host.ScanFolderPhotos(this, updated, deleted, priority));
				});

				return retOp;
			}
		}

		/// <summary>
		/// Full-scan counterpart of ScanUpdatedCore, with the same load-statistics-first order.
		/// </summary>
		protected virtual IRxAsyncOperation<IPhotoScanLogicResult> ScanPhotosCore(TaskPriority priority) {
			if (IsPhotoStatisticsLoaded) {
				return Host.ScanFolderPhotos(this, priority);
			} else {
				var retOp = new DelegatingAsyncOperation<IPhotoScanLogicResult>();
				retOp.AttachSucceeded(RefreshPhotoStatistics(priority), (stat) => {
					UpdatePhotoStatistics(stat);

					retOp.Attach(Host.ScanFolderPhotos(this, priority));
				});

				return retOp;
			}
		}

		public bool IsScanRequired {
			get {
				return _scanPhotos.IsDirty;
			}
		}

		/// <summary>
		/// New and changed files share one queue; the host decides per file what a scan does.
		/// </summary>
		internal void AddFile(ISourceFolderFileRef file) {
			_scanPhotos.UpdateFile(file);
		}

		internal void UpdateFile(ISourceFolderFileRef file) {
			_scanPhotos.UpdateFile(file);
		}

		internal void DeleteFile(ISourceFolderFileRef file) {
			_scanPhotos.DeleteFile(file);
		}

		public IRxAsyncOperation<int> PrepareUpload(TaskPriority priority) {
			return _prepareUpload.Begin(priority);
		}

		protected virtual IRxAsyncOperation<int> PrepareUploadCore(TaskPriority priority) {
			return Host.PrepareUploadFolderPhotos(this, priority);
		}

		public IRxAsyncOperation<IPhotoSyncLogicResult> PopulatePhotos(TaskPriority priority) {
			return _populatePhotos.Begin(priority);
		}

		/// <summary>
		/// Explicit limits must be positive; the executor's DoBegin turns int.MaxValue into -1
		/// before calling the host.
		/// </summary>
		public IRxAsyncOperation<IPhotoSyncLogicResult> PopulatePhotos(int max, TaskPriority priority) {
			if (max <= 0) {
				throw new System.ArgumentException("max <= 0");
			}
			return _populatePhotos.Begin(max, priority);
		}

		protected virtual IRxAsyncOperation<IPhotoSyncLogicResult> PopulatePhotosCore(int max, TaskPriority priority) {
			return Host.PopulateFolderPhotos(this, max, priority);
		}

		public IRxAsyncOperation<IPhotoSyncLogicResult> UploadPhotos(TaskPriority priority) {
			return _uploadPhotos.Begin(priority);
		}

		public IRxAsyncOperation<IPhotoSyncLogicResult> UploadPhotos(int max, TaskPriority priority) {
			if (max <= 0) {
				throw new System.ArgumentException("max <= 0");
			}
			return _uploadPhotos.Begin(max, priority);
		}

		protected virtual IRxAsyncOperation<IPhotoSyncLogicResult> UploadPhotosCore(int max, TaskPriority priority) {
			return Host.UploadFolderPhotos(this, max, priority);
		}

		public IRxAsyncOperation<IPhotoSyncLogicResult> DownloadPhotos(TaskPriority priority) {
			return _downloadPhotos.Begin(priority);
		}

		protected virtual IRxAsyncOperation<IPhotoSyncLogicResult> DownloadPhotosCore(TaskPriority priority) {
			return Host.DownloadPhotos(this, priority);
		}

		IDictionary<string, string> ISiteModelSourceFolder.LocalProperties {
			get {
				return _localProperties.Value;
			}
		}

		IDictionary<string, string> ISiteModelSourceFolder.ServerProperties {
			get {
				return _serverProperties.Value;
			}
		}

		/// <summary>
		/// A copy taken under the read lock, so callers can iterate while children change.
		/// </summary>
		IList<ISiteModelSourceFolder> ISiteModelSourceFolder.Children {
			get {
				BeginRead();
				try {
					return new List<ISiteModelSourceFolder>(_childList);
				} finally {
					EndRead();
				}
			}
		}

		ISiteModelSourceFolder ISiteModelSourceFolder.GetChildByName(string name) {
			return GetChildByName(name);
		}

		/// <summary>
		/// With neither dictionary given, it returns an already-completed operation and sends
		/// nothing; otherwise one update request goes to the host at NORMAL priority.
		/// </summary>
		IRxAsyncOperation ISiteModelSourceFolder.UpdateProperties(IDictionary<string, string> local, IDictionary<string, string> server) {
			if (local == null && server == null) {
				return CompletedOperation<object>.Succeeded(null);
			}

			var request = new SourceFolderUpdateRequest() { LocalProperties = local, ClientProperties = server, };
			return Host.UpdateFolder(Id, request, TaskPriority.NORMAL);
		}

		/// <summary>
		/// Ignored after dispose. An unavailable site makes the owner refresh its status, a deleted
		/// site folder triggers an existence check that may delete and detach this folder, and
		/// other errors are only logged by the caller.
		/// </summary>
		private void onSiteOpFailed(System.Exception error) {
			if (IsDisposed) {
				return;
			}

			if (error is SiteUnavailableException) {
				_owner.RefreshStatus(TaskPriority.NORMAL);
			} else if (error is SiteFolderDeletedException) {
				QuerySiteExists(TaskPriority.NORMAL);
			}
		}

		/// <summary>
		/// Only a server-side deletion triggers a server existence check; other errors are only
		/// logged by the caller.
		/// </summary>
		private void onServerOpFailed(System.Exception error) {
			if (IsDisposed) {
				return;
			}

			if (error is ServerSourceFolderDeletedException) {
				QueryServerExists(TaskPriority.NORMAL);
			}
		}

		/// <summary>
		/// Reads _folder once so every field comes from one snapshot even if UpdateInModel swaps it
		/// meanwhile.
		/// </summary>
		internal RnSourceFolderCreateRequest CreateServerCreateRequest() {
			var folder = this._folder;
			return new RnSourceFolderCreateRequest() {
				FileName = folder.ServerName,
				Type = folder.ServerType,

				SortKey = folder.SortKey,
				Caption = folder.Name,
				ClientProperty = folder.ClientProperty,
			};
		}

		/// <summary>
		/// On success this subtree's statistics are zeroed; the id list the host returns is not
		/// used here.
		/// </summary>
		public IRxAsyncOperation ExcludeScan(TaskPriority priority) {
			var op = Host.ExcludeFolderScan(this, priority);
			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.Succeeded) {
					clearPhotoStatisticsByExcluded();
				}
			};

			return op;
		}

		/// <summary>
		/// Marks statistics loaded so later increments apply to the zeroed counters. This folder's
		/// write lock is held while each child takes its own, so locks are taken parent first, and
		/// the notification is raised inside the lock.
		/// </summary>
		private void clearPhotoStatisticsByExcluded() {
			BeginWrite();
			try {
				IsPhotoStatisticsLoaded = true;
				_photoStatistics.Clear();
				_folderUpdate.NotifyChanged("PhotoStatistics");

				foreach (var child in Children) {
					child.clearPhotoStatisticsByExcluded();
				}
			} finally {
				EndWrite();
			}
		}

		/// <summary>
		/// On success the host is asked to schedule a scan directly; unlike RequestScan(), this
		/// keeps queued file changes.
		/// </summary>
		public IRxAsyncOperation IncludeScan(bool recursively, TaskPriority priority) {
			var op = Host.IncludeFolderScan(this, recursively, priority);
			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.Succeeded) {
					Host.RequestScan(this);
				}
			};

			return op;
		}

		public override string ToString() {
			return "CSourceFolder[" + DebugName + "]";
		}

		/// <summary>
		/// Bridges the generic updator to UpdateInModel; the base class decides when Update runs.
		/// </summary>
		private class Updator : ModelUpdator<CSourceFolder, DbSourceFolder> {
			public Updator(CSourceFolder owner) : base(owner) { }

			protected override void Update(DbSourceFolder entity, HashSet<string> properties) {
				_owner.UpdateInModel(entity, properties);
			}
		}

		/// <summary>
		/// Failures are logged only; a deleted folder is handled inside QuerySiteExistsCore.
		/// </summary>
		private class QuerySiteExistsExecutor : SingleAsyncExecutor<bool> {
			private readonly CSourceFolder _owner;

			public QuerySiteExistsExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<bool> DoBegin(TaskPriority priority, out object state) {
				state = null;
				return _owner.QuerySiteExistsCore(priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<bool> op, object state) {
				base.OnCompleted(op, state);

				if (op.Status == AsyncOperationStatus.Failed) {
					Log.Info(op.Error, "QuerySiteExists failed. folder={0}", _owner);
				}
			}
		}

		private class QueryServerExistsExecutor : SingleAsyncExecutor<bool> {
			private readonly CSourceFolder _owner;

			public QueryServerExistsExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<bool> DoBegin(TaskPriority priority, out object state) {
				state = null;
				return _owner.QueryServerExistsCore(priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<bool> op, object state) {
				base.OnCompleted(op, state);

				if (op.Status == AsyncOperationStatus.Failed) {
					Log.Info(op.Error, "QueryServerExists failed. folder={0}", _owner);
				}
			}
		}

		private class RefreshPhotoStatisticsExecutor : SingleAsyncExecutor<IPhotoUploadStatistics> {
			private readonly CSourceFolder _owner;

			public RefreshPhotoStatisticsExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<IPhotoUploadStatistics> DoBegin(TaskPriority priority, out object state) {
				state = null;
				return _owner.RefreshPhotoStatisticsCore(priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<IPhotoUploadStatistics> op, object state) {
				base.OnCompleted(op, state);

				if (op.Status == AsyncOperationStatus.Failed) {
					Log.Info(op.Error, "RefreshPhotoStatistics failed. {0}", _owner);
				}
			}
		}

		/// <summary>
		/// Collects pending scan work under lock(this): a full-scan flag plus updated and deleted
		/// files keyed by QueryName with ordinal comparison. A duplicate key keeps the first
		/// reference, and while a full scan is pending, file changes are ignored because that scan
		/// covers them.
		/// </summary>
		private class ScanPhotosExecutor : SingleAsyncExecutor<IPhotoScanLogicResult> {
			private readonly CSourceFolder _owner;
			private bool _reset;

			private readonly IDictionary<string, ISourceFolderFileRef> _updatedFiles = new Dictionary<string, ISourceFolderFileRef>(System.StringComparer.Ordinal);
			private readonly IDictionary<string, ISourceFolderFileRef> _deletedFiles = new Dictionary<string, ISourceFolderFileRef>(System.StringComparer.Ordinal);

			public ScanPhotosExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			public bool IsDirty {
				get {
					lock (this) {
						return _reset || _updatedFiles.Count > 0 || _deletedFiles.Count > 0;
					}
				}
			}

			/// <summary>
			/// Only a newly queued file asks the host for a scan, and the request is made outside
			/// the lock; duplicates and changes during a pending full scan do not.
			/// </summary>
			public void UpdateFile(ISourceFolderFileRef file) {
				lock (this) {
					if (_reset) {
						return;
					}
					if (_updatedFiles.ContainsKey(file.QueryName)) {
						return;
					}

					_updatedFiles[file.QueryName] = file;
				}

				onChanged();
			}

			public void DeleteFile(ISourceFolderFileRef file) {
				lock (this) {
					if (_reset) {
						return;
					}
					if (_deletedFiles.ContainsKey(file.QueryName)) {
						return;
					}

					_deletedFiles[file.QueryName] = file;
				}

				onChanged();
			}

			/// <summary>
			/// Sets the full-scan flag once and drops queued files; repeated calls before the scan
			/// starts do nothing more.
			/// </summary>
			public void Reset() {
				lock (this) {
					if (_reset) {
						return;
					}
					_reset = true;
					_updatedFiles.Clear();
					_deletedFiles.Clear();
				}

				onChanged();
			}

			private void onChanged() {
				_owner.Host.RequestScan(_owner);
			}

			/// <summary>
			/// With no site or after dispose it fails with SiteUnavailableException and leaves the
			/// queue as is; OnCompleted then passes that error to onSiteOpFailed.
			/// </summary>
			protected override IRxAsyncOperation<IPhotoScanLogicResult> DoBegin(TaskPriority priority, out object state) {
				state = null;

				if (_owner.Site == null || _owner.IsDisposed) {
					return CompletedOperation<IPhotoScanLogicResult>.Failed(new SiteUnavailableException());
				}

				IList<ISourceFolderFileRef> updated = null;
				IList<ISourceFolderFileRef> deleted = null;
				lock (this) {
					if (_updatedFiles.Count > 0) {
						updated = new List<ISourceFolderFileRef>(_updatedFiles.Values);
						_updatedFiles.Clear();
					}

					if (_deletedFiles.Count > 0) {
						deleted = new List<ISourceFolderFileRef>(_deletedFiles.Values);
						_deletedFiles.Clear();
					}

					// Queued files mean a partial scan; both maps are empty while the flag is set,
					// so a pending reset always leads to a full scan. The flag is cleared as the
					// full scan starts, so changes arriving during it queue again. A file in both
					// maps is passed in both lists.
					if (updated != null || deleted != null) {
						state = false; // partial update
						return _owner.ScanUpdatedCore(updated, deleted, priority);
					} else {
						_reset = false;
						state = true; // full scan
						return _owner.ScanPhotosCore(priority);
					}
				}
			}

			/// <summary>
			/// A success applies the returned statistics and, if work was queued while the scan
			/// ran, starts another scan at NORMAL priority; a failure is routed to onSiteOpFailed.
			/// </summary>
			protected override void OnCompleted(IRxAsyncOperation<IPhotoScanLogicResult> op, object state) {
				base.OnCompleted(op, state);

				if (op.Status == AsyncOperationStatus.Failed) {
					Log.Info(op.Error, "ScanPhotos failed. folder={0}", _owner);
					_owner.onSiteOpFailed(op.Error);
				} else if (op.Status == AsyncOperationStatus.Succeeded) {
					_owner.UpdatePhotoStatistics(op.Result.Statistics);

					if (IsDirty) {
						Begin(TaskPriority.NORMAL);
					}
				}
			}
		}

		/// <summary>
		/// Failures go to onServerOpFailed; the returned count is not used here.
		/// </summary>
		private class PrepareUploadExecutor : SingleAsyncExecutor<int> {
			private readonly CSourceFolder _owner;

			public PrepareUploadExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<int> DoBegin(TaskPriority priority, out object state) {
				state = null;
				return _owner.PrepareUploadCore(priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<int> op, object state) {
				base.OnCompleted(op, state);

				if (op.Status == AsyncOperationStatus.Failed) {
					Log.Info(op.Error, "PrepareUpload failed. folder={0}", _owner);
					_owner.onServerOpFailed(op.Error);
				}
			}
		}

		/// <summary>
		/// Failures are treated as site errors, whereas upload failures are treated as server
		/// errors.
		/// </summary>
		private class PopulatePhotosExecutor : SingleCountAsyncExecutor<IPhotoSyncLogicResult> {
			private readonly CSourceFolder _owner;

			public PopulatePhotosExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<IPhotoSyncLogicResult> DoBegin(int count, TaskPriority priority) {
				// The executor's unlimited count int.MaxValue reaches the host as -1; other counts
				// pass through, e.g. 50 stays 50.
				return _owner.PopulatePhotosCore(count == int.MaxValue ? -1 : count, priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<IPhotoSyncLogicResult> op, object state) {
				base.OnCompleted(op, state);

				if (op.Status == AsyncOperationStatus.Succeeded) {
					_owner.UpdatePhotoStatistics(op.Result.Statistics);
				} else if (op.Status == AsyncOperationStatus.Failed) {
					Log.Info(op.Error, "PopualtePhotos failed. folder={0}", _owner);
					_owner.onSiteOpFailed(op.Error);
				}
			}
		}

		private class UploadPhotosExecutor : SingleCountAsyncExecutor<IPhotoSyncLogicResult> {
			private readonly CSourceFolder _owner;

			public UploadPhotosExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<IPhotoSyncLogicResult> DoBegin(int count, TaskPriority priority) {
				// Same int.MaxValue to -1 mapping as PopulatePhotosExecutor.
				return _owner.UploadPhotosCore(count == int.MaxValue ? -1 : count, priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<IPhotoSyncLogicResult> op, object state) {
				base.OnCompleted(op, state);

				if (op.Status == AsyncOperationStatus.Succeeded) {
					_owner.UpdatePhotoStatistics(op.Result.Statistics);
				} else if (op.Status == AsyncOperationStatus.Failed) {
					Log.Info(op.Error, "UploadPhotos failed. folder={0}", _owner);
					_owner.onServerOpFailed(op.Error);
				}
			}
		}

		/// <summary>
		/// Success is only logged through SyncUtil.SyncInfo and statistics are not updated here;
		/// canceled and created results do nothing.
		/// </summary>
		private class DownloadPhotosExecutor : SingleAsyncExecutor<IPhotoSyncLogicResult> {
			private readonly CSourceFolder _owner;

			public DownloadPhotosExecutor(CSourceFolder owner) : base(false) {
				_owner = owner;
			}

			protected override IRxAsyncOperation<IPhotoSyncLogicResult> DoBegin(TaskPriority priority, out object state) {
				state = null;
				return _owner.DownloadPhotosCore(priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<IPhotoSyncLogicResult> op, object state) {
				base.OnCompleted(op, state);

				switch (op.Status) {
					case AsyncOperationStatus.Canceled:
					case AsyncOperationStatus.Created: {
						break;
					}
					case AsyncOperationStatus.Failed: {
						Log.Info(op.Error, "DownloadPhotos failed. folder={0}", _owner);
						_owner.onServerOpFailed(op.Error);
						break;
					}
					case AsyncOperationStatus.Succeeded: {
						SyncUtil.SyncInfo("DownloadPhoto", _owner, "Succeeded {0}", op.Result);
						break;
					}
				}
			}
		}
	}
}
