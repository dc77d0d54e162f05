/*
 * Matches the folder tree reported by a source's site against the stored source folders and the
 * in-memory folder objects. BeginExecute picks where to start: it registers the site when the
 * source has none, reads the folder tree when the site is Ready, and otherwise refreshes the site
 * status first. Paths that succeed lead to BeginGetSiteFolderTree, which can loop back through a
 * status refresh on failure. UpdateModel then, in one queued transaction, rebuilds the stored
 * tree, drops duplicate folders under a root and calls syncSiteFolder to create, keep or delete
 * folders recursively.
 */
namespace Scene.Model.Core.Logic.Sync.Folder
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using Zalritia.Common;
	using Zalritia.Common.Async;
	using Zalritia.Common.Logging;
	using Zalritia.Common.Util;
	using Scene.Model;
	using Scene.Model.Core;
	using Scene.Model.Core.Db;
	using Scene.Model.Core.Db.Mappers;
	using Scene.Model.Core.Db.Entities;
	using Scene.Model.Core.Entities;
	using Scene.Model.Site;
	using Scene.Model.Values;
	using Scene.Model.Values.Requests;


	/// <summary>
	/// ImportSourceのSiteを認識し、SourceFolderツリーを適用する。
	/// </summary>
	public class SourceFolderApplySiteFoldersLogic : ModelLogicBase<CImportSource, ISyncLogicHost>
	{
		private readonly CImportSource _source;
		private readonly ISiteManager _siteManager;
		private readonly CSourceFolder _modelRoot;
		private readonly bool _scanOnAdded;

		// Site初期化後に代入。
		private ISiteAccessor _site;
		private ISiteFolderTree _siteRoot;
		/// <summary>
		/// Counts failed tree reads that were retried; the limit is applied in
		/// BeginGetSiteFolderTree.
		/// </summary>
		private int _getSiteFolderTreeRetry;

		public SourceFolderApplySiteFoldersLogic(ISyncLogicHost host, ISiteManager siteManager, CImportSource source, CSourceFolder syncRoot, bool scanOnAdded,TaskPriority priority)
			: base(host, priority)
		{
			_siteManager = siteManager;
			_modelRoot = syncRoot;
			_source = source;
			_site = source.Site;
			_scanOnAdded = scanOnAdded;
		}

		protected override void BeginExecute()
		{
			if (_site == null)
			{
				// Siteが初期化できていないので、register。
				BeginRegisterSite();
			}
			else if (_site.Status == SiteStatus.Ready)
			{
				BeginGetSiteFolderTree();
			}
			else
			{
				BeginRefreshSiteStatus();
			}
		}

		protected void BeginRefreshSiteStatus()
		{
			var op = _site.RefreshStatus(Priority);
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				switch (op.Status)
				{
					case AsyncOperationStatus.RanToCompletion:
						// A refresh only helps if the site is Ready now; otherwise the logic fails
						// with SiteUnavailableException.
						if (_site.Status == SiteStatus.Ready)
						{
							BeginGetSiteFolderTree();
						}
						else
						{
							Failed(new SiteUnavailableException());
						}
						break;
					case AsyncOperationStatus.Faulted:
						// A fault is only logged, and nothing further is started from this
						// handler.
						LogUtil.Info(Log, op.Error, "Failed to refresh site. type={0}, deviceId={1}, path={2}", _source.SiteType, _source.DeviceId, _source.Path);
						break;
				}
			};
		}

		protected void BeginRegisterSite()
		{
			var op = _siteManager.Init(_source);
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				switch (op.Status)
				{
					case AsyncOperationStatus.RanToCompletion:
						_site = op.Result;
						// The new accessor is also stored on the source, so a later run built from
						// this source starts from the status check instead of registering again.
						_source.Site = _site;
						if (_site.Status == SiteStatus.Ready)
						{
							BeginGetSiteFolderTree();
						}
						else
						{
							Failed(new SiteUnavailableException());
						}
						break;
					case AsyncOperationStatus.Faulted:
						LogUtil.Info(Log, op.Error, "Failed to initialize site. type={0}, deviceId={1}, path={2}", _source.SiteType, _source.DeviceId, _source.Path);
						break;
				}
			};
		}

		protected void BeginGetSiteFolderTree()
		{
			// The wrapper stands as the current operation while the tree is read. It is completed
			// before the next step starts, so that step can set its own operation.
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			retOp.AttachCompleted(_site.GetFolder(_modelRoot.DevicePath, true, Priority), op =>
			{
				switch (op.Status)
				{
					case AsyncOperationStatus.RanToCompletion:
						retOp.Succeeded(null);
						_siteRoot = op.Result;
						BeginUpdateModel();
						break;
					case AsyncOperationStatus.Faulted:
						LogUtil.Info(Log, op.Error, "Failed to initialize folderTree. type={0}, deviceId={1}, path={2}", _source.SiteType, _source.DeviceId, _source.Path);
						// Retry rule: a SiteUnavailableException fails at once. Other faults retry
						// through BeginRefreshSiteStatus while the counter is 0, 1 or 2, so the
						// fourth failed read, with the counter at 3, fails the logic.
						if (_getSiteFolderTreeRetry > 2 ||
							op.Error is SiteUnavailableException)
						{
							retOp.Failed(op.Error);
						}
						else
						{
							retOp.Succeeded(null);
							Interlocked.Increment(ref _getSiteFolderTreeRetry);
							BeginRefreshSiteStatus();
						}
						break;
					default:
						// Any other status, such as cancellation, cancels the wrapper.
						retOp.Canceled();
						break;
				}
			});
		}

		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel()
		{
			using (var tx = BeginTransaction())
			{
				IDictionary<int, DbSourceFolder> folderMap;
				var modelFolder = Host.SourceFolder;
				folderMap = modelFolder.GetSourceFoldersBySourceId(_source.Id);
				// IsRootの場合は、rootFolder以下はDeleteされて再作成されるので関係ない。
				// rootの場合は、他の1つでもrootが残っていれば、別途このイベントで更新される。
				IList<DbSourceFolder> dupFolders;
				// Builds the stored tree below _modelRoot.Id, and dupFolders receives the folders
				// that CreateFolderTree reports as duplicates.
				var rootFolder = SyncUtil.CreateFolderTree(folderMap, _modelRoot.Id, out dupFolders);
				if (rootFolder == null)
				{
					// When no stored folder exists for the model root, a root throws and a
					// subfolder counts as deleted. In both cases the return leaves the transaction
					// uncommitted.
					if (_modelRoot.IsRoot) // 別のPathで作成中で他のRootが残っているのかも.
					{
						Log.Warn("No rootFolder. sourceId={0}, serverId={1}, deviceId={2}, path={3}, folderCount={4}", _source.Id, _source.ServerId, _source.DeviceId, _source.Path, folderMap.Count);
						throw new InvalidOperationException("No rootFolder");
					}
					else // 非rootの場合は、削除されたとかになる.
					{
						Failed(new ModelDeletedException());
					}
					return;
				}

				// 双方向linkするために、先にCSourceFolderを作成してから(Parent, Children).
				// 先にDbSourceFolderを重複しているのを削除.
				if (_modelRoot.IsRoot)
				{
					// Duplicates are deleted only when syncing from the root, and before the merge
					// runs.
					foreach (var dupFolder in dupFolders)
					{
						var syncData = SyncUtil.DeleteSourceFolderInTx(modelFolder, Host.SyncData, dupFolder, false);
						// syncData=nullの場合は、RootFolderのdeleteでcascadeで削除された.
					}
				}
				// The in-memory folder is found by the stored root's relative path, and both
				// parent arguments are null at the top of the recursion.
				syncSiteFolder(_siteRoot, rootFolder, _source.GetFolderByRelativePath(rootFolder.RelativePath), null, null);
				tx.Commit();
			}
			Succeeded(_source);
		}

		/// <summary>
		/// Merges one site folder with its stored row and its in-memory object, any of which may be
		/// null, then recurses into the children. A null site deletes the row, stores a delete
		/// record for sync when one is returned, and detaches the object from its parent. Otherwise
		/// a missing row is created from the site folder with the scan type taken from the source
		/// default, a missing object is added under coreParent, and a site accessor is attached
		/// when the object has none.
		/// </summary>
		private void syncSiteFolder(
			ISiteFolderTree site, DbSourceFolder db, CSourceFolder core,
			DbSourceFolder dbParent, CSourceFolder coreParent)
		{
			var modelFolder = Host.SourceFolder;

			Dictionary<string, DbSourceFolder> dbChildMap;
			if (site == null)
			{
				// Siteにfolderがない場合は、既存folder(&Children)はDelete.
				if (db != null)
				{
					modelFolder.DeleteSourceFolder(db.SysId, true);
					var sync = DbSyncData.CreateSourceFolderDelete(db);
					if (sync != null)
					{
						Host.SyncData.CreateSyncData(sync);
					}
				}
				if (core != null)
				{
					var parent = core.Parent;
					if (parent != null)
					{
						parent.RemoveChildById(core.Id);
					}
				}
				return;
			}
			// siteがnullでない場合は、同期処理を行う。
			if (db == null)
			{
				var req = site.CreateRequest(false);
				req.Scan = _source.IsDefaultScan ? SourceFolderScanType.ByDefault : SourceFolderScanType.Excluded;
				db = SyncUtil.CreateSourceFolderByRequest(modelFolder, _source.Id, dbParent, req, null);
			}
			if (core == null)
			{
				// coreParent must be non-null at this point; the new object is requested for a
				// scan only when _scanOnAdded is set.
				core = coreParent.AddChild(db);
				if (_scanOnAdded)
				{
					core.RequestScan();
				}
			}
			if (core.Site == null)
			{
				core.SetSite(site.Create(core), false);
			}

			// reload対応でsiteSearchOnly対応処理になる可能性があるので、見て分岐.
			if (site.Children == null)
			{
				// When the site reports no child list, every stored child is passed on as deleted
				// and the in-memory children are then cleared.
				if (db.Children.IsNullOrEmpty())
				{
					return;
				}
				foreach (var dbChild in db.Children)
				{
					syncSiteFolder(null, dbChild, core.GetChildById(dbChild.SysId), db, core);
				}
				core.ClearChildren();
			}
			else
			{
				// Children are matched by their last path name, compared ordinally. Example: with
				// stored a and b and site children b and c, b is matched and recursed, c is
				// created, and a, still left in the map, is deleted.
				dbChildMap = new Dictionary<string, DbSourceFolder>(StringComparer.Ordinal);
				if (db.Children != null)
				{
					foreach (var dbChild in db.Children)
					{
						var relativeName = SyncUtil.GetRelativeName(dbChild.RelativePath);
						// If two stored children share a name, the later one replaces the earlier
						// one in the map.
						dbChildMap[relativeName] = dbChild;
					}
				}
				foreach (var siteChild in site.Children)
				{
					var relativeName = SyncUtil.GetRelativeName(siteChild.RelativePath);
					DbSourceFolder dbChild;
					CSourceFolder coreChild = null;
					if (dbChildMap.TryGetValue(relativeName, out dbChild))
					{
						// Removing matched names leaves only stored folders that are absent from
						// the site, which the delete loop below handles.
						dbChildMap.Remove(relativeName);
						coreChild = core.GetChildById(dbChild.SysId);
					}
					syncSiteFolder(siteChild, dbChild, coreChild, db, core);
				}
				foreach (var deletedDbChild in dbChildMap.Values)
				{
					syncSiteFolder(null, deletedDbChild, core.GetChildById(deletedDbChild.SysId), db, core);
				}
			}
		}

		private void addUploadFolders(ICollection<CSourceFolder> toUpload, IList<CSourceFolder> allFolders)
		{
			foreach (var folder in allFolders)
			{
				if (folder.ScanType != FolderScanType.Excluded)
				{
					if (!folder.IsInServer)
					{
						toUpload.Add(folder);
					}
					addUploadFolders(toUpload, folder.Children);
				}
			}
		}
	}
}
