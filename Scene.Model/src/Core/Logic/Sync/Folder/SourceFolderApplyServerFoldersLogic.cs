/*
 * Reconciles an import source's local folder tree with the server's folder tree, then deletes
 * leftover server folders and downloads photos for new or unsynced folders. BeginExecute first
 * loads photo statistics if needed. It then runs SourceFolderDeleteServerLogic, fetches the server
 * delta and builds it into _root. UpdateModel runs as a queued write in one transaction: it merges
 * database folders against _root level by level and fills _deleteServerIds and _downloadFolders.
 * After commit, BeginDeleteFolders and BeginDownloadPhotos drain those collections one item per
 * async callback before Succeeded. A missing server root leads to BeginQueryDeleted, which retries
 * the fetch once or deletes the local import source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync.Photo;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Site;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Folder
{
	/// <summary>
	/// サーバーのフォルダの取込み状態を同期する。
	/// </summary>
	public class SourceFolderApplyServerFoldersLogic : ModelLogicBase<CImportSource, ISyncLogicHost>
	{
		//========================================================================================
		#region Privates
		//=================================================
		#region フィールド
		private readonly IModelServerSyncAccessor _server;
		private readonly CImportSource _source;
		private readonly ISiteManager _site;
		/// <summary>
		/// Server folder tree built by BeginFetchFolders; UpdateModel compares against it, so it
		/// must be set before the write is queued.
		/// </summary>
		private RnSourceFolder _root;
		/// <summary>
		/// Set by BeginQueryDeleted before the second fetch, so a second missing root fails instead
		/// of querying again.
		/// </summary>
		private bool _retry;
		/// <summary>
		/// Decides what MergeFolders does with server folders that have no local record: create
		/// them locally when true, queue them for server deletion when false.
		/// </summary>
		private bool _initial;
		/// <summary>
		/// Taken once at the start of UpdateModel, so every folder created in one pass gets the
		/// same LastFetch.
		/// </summary>
		private DateTime _updateModelStart;
		/// <summary>
		/// Server folder IDs to delete after commit; a set, so an ID added twice is deleted once.
		/// </summary>
		private HashSet<int> _deleteServerIds = new HashSet<int>();
		/// <summary>
		/// Folders whose photos still need downloading, filled in parent-before-child order and
		/// consumed from the end after UpdateModel reverses it.
		/// </summary>
		private List<CSourceFolder> _downloadFolders = new List<CSourceFolder>();
		#endregion

		//=================================================
		#region コンストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="host">ModelSync</param>
		/// <param name="server"></param>
		/// <param name="site"></param>
		/// <param name="source"></param>
		/// <param name="initial">初回取込み時はtrue。</param>
		/// <param name="priority">オペレーション優先度</param>
		public SourceFolderApplyServerFoldersLogic(ISyncLogicHost host, IModelServerSyncAccessor server, ISiteManager site, CImportSource source, bool initial, TaskPriority priority)
		: base(host, priority)
		{
			_server = server;
			_site = site;
			_source = source;
			_initial = initial;
		}

		protected override void OnCompleted()
		{
			// Clears the flag UpdateModel raises before downloads begin.
			_source.IsPhotoDownloading = false;

			base.OnCompleted();
		}
		#endregion
		#endregion

		//========================================================================================
		#region ModelLogicBase private 継承
		//=================================================
		#region 非同期処理フロー
		/// <summary>
		/// 非同期処理の開始。
		/// </summary>
		protected override void BeginExecute()
		{
			// Both branches end up in BeginProcessDeletedBeforeFetch; statistics are only
			// refreshed when not yet loaded.
			if (!_source.IsPhotoStatisticsLoaded)
			{
				BeginRefreshPhotoStatistics();
				return;
			}

			BeginProcessDeletedBeforeFetch();
		}

		protected virtual void BeginRefreshPhotoStatistics()
		{
			var op = _source.RefreshPhotoStatistics(Priority);
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				// Any other status ends the chain here; no later step is started.
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					BeginProcessDeletedBeforeFetch();
				}
			};
		}

		protected virtual void BeginProcessDeletedBeforeFetch()
		{
			var op = new SourceFolderDeleteServerLogic(Host, _server, _source, Priority).ExecuteAsync();
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					BeginFetchFolders();
				}
			};
		}

		protected virtual void BeginFetchFolders()
		{
			var acct = CurrentAccount;
			var op = _server.GetImportSourceDelta(acct, acct.ClientServerId, _source.ServerId, null, Priority);

			SetCurrentOperation(op);
			op.Completed += () =>
			{
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					// A null result means the delta held no folder that could serve as root.
					_root = createFolderTree(op.Result);

					if (_root == null)
					{
						// クライアント-サーバー情報の状態不整合か、取込み対象が削除されている。
						// 分けて考える。
						Log.Warn("No root folder? source={0}, retry={1}", _source, _retry);

						// On the second attempt the source is treated as gone on the server.
						if (_retry)
						{
							// リトライなので、取得して(失敗したので)さらに取得「できない」ならサーバー側取込み対象が削除されている。
							Failed(new ServerResourceNotFoundException());
							return;
						}

						// リトライしていないので、取得できない原因としてはサーバー側取込み対象が削除されているか。
						BeginQueryDeleted();
						return;
					}

					BeginUpdateModel();
				}
			};
		}

		/// <summary>
		/// Builds the server tree from the source's root folder plus every folder carried in the
		/// delta entries, keyed by ID. Orphaned folders are only logged and stay out of the
		/// returned tree.
		/// </summary>
		RnSourceFolder createFolderTree(RnImportSourceDelta delta)
		{
			var importSource = delta.ImportSource;
			var deltaCol = delta.DeltaEntries;

			var folders = new Dictionary<int, RnSourceFolder>();
			// フォルダIDの対応表を作成。
			if (importSource.RootFolder != null)
			{
				folders[importSource.RootFolder.Id] = importSource.RootFolder;
			}
			foreach (var de in deltaCol)
			{
				if (de.Folder != null)
				{
					// A delta entry with an ID already in the map, including the root's, replaces
					// the earlier folder.
					folders[de.Folder.Id] = de.Folder;
				}
			}

			IList<RnSourceFolder> orphaned;
			var root = SyncUtil.CreateFolderTree(folders, out orphaned);
			if (orphaned.Count > 0)
			{
				Log.Warn("Server has invalid data?. source={0}, orphaned children={1}",
					_source.DebugName,
					RxStringUtil.Join(orphaned.Select(folder => folder.Id + ":" + folder.FileName), ","));
			}

			return root;
		}
		#endregion

		//=================================================
		#region SourceFolderApplyServerFoldersLogic, SourceFolderSyncLogicHost

		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel()
		{
			_updateModelStart = DateTime.UtcNow;

			using (var tx = BeginTransaction())
			{
				var folderDb = Host.SourceFolder;

				// フォルダツリーを作成する。
				IList<DbSourceFolder> orphans;
				var folders = folderDb.GetSourceFoldersBySourceId(_source.Id);
				var rootFolder = SyncUtil.CreateFolderTree(folders, -1, out orphans);
				if (rootFolder == null)
				{
					// 取込み情報にルートフォルダがないので壊れている。
					// ここに来てはいけない。
					Log.Warn("No rootFolder. sourceId={0}, serverId={1}, deviceId={2}, path={3}, folderCount={4}",
						_source.Id,
						_source.ServerId,
						_source.DeviceId,
						_source.Path,
						folders.Count);

					throw new InvalidOperationException("No rootFolder");
				}

				// 親のいないフォルダを削除。
				foreach (var orphanFolder in orphans)
				{
					// Orphans are removed before merging, so MergeFolders only sees folders
					// reachable from the root.
					SyncUtil.DeleteSourceFolderInTx(folderDb, Host.SyncData, orphanFolder, false);
				}

				// The root is compared by server ID; a mismatch means the local tree belongs to a
				// different server folder, so the whole import source is dropped rather than
				// merged.
				if (rootFolder.ServerId != _root.Id)
				{
					Log.Warn("RootFolder serverId unmatch. local={0}, server={1}, source={2}", rootFolder.ServerId, _root.Id, _source);

					// ルートフォルダが異なる。
					// デバイスIDが同じで、違うフォルダになっている。
					// サーバーのフォルダが異なる可能性が高いので、再取得する必要がある。
					BeginDeleteImportSource();
					return;
				}

				// The root is queued first when it has never been synced, so after the reversal it
				// is the first folder downloaded.
				if (!ModelConstants.IsValidDateTime(_source.Root.ToDb().LastSyncDate))
				{
					_downloadFolders.Add(_source.Root);
				}

				// Merging starts at the root's children because the roots were already matched by
				// server ID above.
				MergeFolders(_source.Root, rootFolder.Children, _root.Children);

				tx.Commit();
			}

			// Server deletions run before downloads; when the delete queue empties,
			// BeginDeleteFolders moves on to BeginDownloadPhotos.
			if (_deleteServerIds.Count > 0)
			{
				BeginDeleteFolders();
				return;
			}

			if (_downloadFolders.Count > 0)
			{
				// ダウンロードフォルダを順に処理する必要があるので、リストを反対にする。
				_downloadFolders.Reverse();

				_source.IsPhotoDownloading = true;
				BeginDownloadPhotos();
				return;
			}

			Succeeded(_source);
		}

		/// <summary>
		/// Matches one level of local folders to server folders by local ServerName and server
		/// FileName, then recurses into each matched pair. A null list is treated as empty.
		/// </summary>
		protected void MergeFolders(CSourceFolder parent, IList<DbSourceFolder> localList, IList<RnSourceFolder> serverList)
		{
			if (localList == null)
			{
				if (serverList == null)
				{
					return;
				}

				localList = new List<DbSourceFolder>();
			}
			if (serverList == null)
			{
				serverList = new List<RnSourceFolder>();
			}

			// どちらのリストも空なら、下記ロジックの処理は必要なし。
			if (localList.Count == 0 && serverList.Count == 0)
			{
				return;
			}

			var folderDb = Host.SourceFolder;
			var syncDb = Host.SyncData;
			var photoDb = Host.Photo;

			// ローカルリストに同じServerNameがあれば、ローカル or リモートで、どちらか削除。
			var localMap = new Dictionary<string, DbSourceFolder>(localList.Count);
			// For duplicate ServerNames the first folder is kept, unless only the later one has
			// server properties; the loser is deleted from the database.
			foreach (var fLocal in localList)
			{
				DbSourceFolder fMap;
				if (localMap.TryGetValue(fLocal.ServerName, out fMap))
				{
					if (fMap.IsInServer || !fLocal.IsInServer)
					{
						// 先に投入されているフォルダがサーバー側プロパティを持っているか、
						// 後から投入されているフォルダがサーバー側プロパティを持っていないなら後から投入されているフォルダを消し、
						// そうでなければ先に投入されているフォルダを消す。
						Log.Warn("Duplicated serverName, so delete={0}, left={1}", fLocal, fMap);
						SyncUtil.DeleteSourceFolderInTx(folderDb, syncDb, fLocal, false);
					}
					else
					{
						// 後から投入されていて、サーバー側プロパティを持っているなら、先に投入されているフォルダを消す。
						Log.Warn("Duplicated serverName, so delete={0}, left={1}", fMap, fLocal);
						SyncUtil.DeleteSourceFolderInTx(folderDb, syncDb, fMap, false);

						localMap[fLocal.ServerName] = fLocal;
					}
				}
				else
				{
					localMap[fLocal.ServerName] = fLocal;
				}
			}

			foreach (var fSrv in serverList)
			{
				DbSourceFolder fLoc;
				// A second server folder with the same FileName finds no entry after the first
				// removes it, so it is handled as having no local record.
				if (localMap.TryGetValue(fSrv.FileName, out fLoc))
				{
					// destructive.
					localMap.Remove(fSrv.FileName);

					// Reuses the in-memory child if present, so the model tree and the database
					// stay one-to-one.
					var cloc = parent.GetChildById(fLoc.SysId);
					if (cloc == null)
					{
						cloc = parent.AddChild(fLoc);
					}

					// Three cases: the local folder has no server link yet; it is linked to the
					// same server ID; or it is linked to another ID. Only the second case skips
					// downloading when LastSyncDate is valid.
					if (!fLoc.IsInServer)
					{
						// ローカルはサーバー側プロパティを持っていない場合
						SyncUtil.UpdateServerPropertiesBySyncInTx(folderDb, fLoc, fSrv);

						// ダウンロードのマーク
						_downloadFolders.Add(cloc);
					}
					else if (fLoc.ServerId == fSrv.Id)
					{
						// 一致。ダウンロード未実施ならマーク。
						if (!ModelConstants.IsValidDateTime(fLoc.LastSyncDate))
						{
							_downloadFolders.Add(cloc);
						}
					}
					else
					{
						// サーバーIDが違う場合は、一切合財ドロップして、再取得。
						Log.Warn("ServerId unmach so drop and set server properties. folder={0}, local={1}, server={2}", cloc, fLoc.ServerId, fSrv.Id);
						// Server properties of the folder and its subtree are dropped first, so
						// photos and sync data tied to the old server ID do not carry over to the
						// new one.
						SyncUtil.DropFolderServerPropsRecursively(folderDb, photoDb, syncDb, fLoc, false);
						SyncUtil.UpdateServerPropertiesBySyncInTx(folderDb, fLoc, fSrv);
						// The children's LastFetch is reset, since their server state belonged to
						// the old server folder.
						refreshAndResetLastSyncDate(folderDb, fLoc.Children);

						// ダウンロードのマーク
						_downloadFolders.Add(cloc);
					}

					// Recurses with the in-memory child as parent, so new folders created below
					// attach to the right node.
					MergeFolders(cloc, fLoc.Children, fSrv.Children);
				}
				else
				{
					// データベースに記録のない状態。
					if (_initial)
					{
						// 初回読込み時は、ローカルにフォルダを作る必要あり。
						addFoldersRecursively(folderDb, parent, fSrv);
					}
					else
					{
						// 取込み済みのサーバー側フォルダを削除する
						_deleteServerIds.Add(fSrv.Id);
					}
				}
			}

			// 残ったローカルフォルダは、サーバー側プロパティをドロップする。
			foreach (var fLeft in localMap.Values)
			{
				// Whatever is left had no server counterpart at this level; only folders still
				// linked to the server need their properties dropped.
				if (fLeft.IsInServer)
				{
					SyncUtil.DropFolderServerPropsRecursively(folderDb, photoDb, syncDb, fLeft, false);
				}
			}
		}

		/// <summary>
		/// Creates a database row and an in-memory child for a server folder and its whole subtree,
		/// depth first. Each folder is queued for download before its children, which keeps the
		/// parent-first order.
		/// </summary>
		private void addFoldersRecursively(ISourceFolderMapper folderDb, CSourceFolder parent, RnSourceFolder srvFolder)
		{
			// 自動取込み対象にしておく。
			var fLoc = new DbSourceFolder();
			fLoc.ScanType = FolderScanType.Auto;
			fLoc.ServerType = srvFolder.Type;
			fLoc.SourceId = parent.SourceId;
			fLoc.ParentId = parent.Id;
			fLoc.ServerId = srvFolder.Id;
			string devicePath = parent.DevicePath;
			// A root device path avoids a doubled slash: "/" with "a" gives "/a", and "/a" with
			// "b" gives "/a/b".
			if (string.Equals(devicePath, "/", StringComparison.Ordinal))
			{
				devicePath += srvFolder.FileName;
			}
			else
			{
				devicePath = devicePath + "/" + srvFolder.FileName;
			}
			fLoc.DevicePath = devicePath;
			fLoc.RelativePath = _site.ToRelativePath(_source.SiteType, devicePath);
			fLoc.ServerName = srvFolder.FileName;
			fLoc.Name = srvFolder.Caption;
			fLoc.SortKey = srvFolder.SortKey;
			fLoc.ClientProperty = srvFolder.ClientProperty;
			fLoc.ServerPhotoCount = srvFolder.PhotoCount;

			// 現在フォルダに含まれる写真取得時刻をクリアし、あらたにフォルダから読み込みを行うようにする。
			fLoc.LastSyncDate = ModelConstants.NullDate;
			// サーバーからフォルダ一覧を取得した時刻を入れる。
			fLoc.LastFetch = _updateModelStart;

			folderDb.CreateSourceFolder(fLoc);

			var cloc = parent.AddChild(fLoc);

			// ダウンロードするフォルダに加えておく。
			_downloadFolders.Add(cloc);

			if (srvFolder.Children == null)
			{
				return;
			}

			foreach (var child in srvFolder.Children)
			{
				addFoldersRecursively(folderDb, cloc, child);
			}
		}

		/// <summary>
		/// Walks a subtree, reloading each folder from the database by SysId before resetting
		/// LastFetch to NullDate. Each list slot is replaced with the reloaded object, so the
		/// caller's later MergeFolders works on fresh data.
		/// </summary>
		private void refreshAndResetLastSyncDate(ISourceFolderMapper folderDb, IList<DbSourceFolder> folders)
		{
			if (folders == null)
			{
				return;
			}
			for (int i = 0, count = folders.Count; i < count; i++)
			{
				var f = folders[i];

				// 保存されている状態を取得し直してからリセットする。
				f = folderDb.GetSourceFolderById(f.SysId);
				f.UpdateLastFetch(folderDb, ModelConstants.NullDate);

				// 取得し直したものでリストを置き換えておく。
				folders[i] = f;

				refreshAndResetLastSyncDate(folderDb, f.Children);
			}
		}

		protected virtual void BeginDeleteFolders()
		{
			// -1 marks an empty queue; it relies on server folder IDs never being -1.
			int id = -1;
			lock (_deleteServerIds)
			{
				if (_deleteServerIds.Count > 0)
				{
					id = _deleteServerIds.First();
					_deleteServerIds.Remove(id);
				}
			}

			if (id == -1)
			{
				BeginDownloadPhotos();
				return;
			}

			var acct = CurrentAccount;
			// The wrapper becomes the current operation, so a not-found style failure can be
			// reported as success while the chain continues.
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			retOp.AttachCompleted(_server.DeleteSourceFolder(acct, acct.ClientServerId, _source.ServerId, id, Priority), op =>
			{
				switch (op.Status)
				{
				case AsyncOperationStatus.Succeeded:
					retOp.Succeeded(null);
					Log.Info("Server folder deleted. serverId={0}", id);
					BeginDeleteFolders();
					break;

				case AsyncOperationStatus.Failed:
					// サーバー利用不可ならやり直し
					if (LogicUtil.IsServiceUnavailable(op.Error, false))
					{
						retOp.Failed(op.Error);
						return;
					}

					// それ以外は、削除したい要素が無かっただけなので無視する。
					retOp.Succeeded(null);
					LogUtil.Info(Log, op.Error, "Failed to delete server folder. id={0}", id);
					// 引き続き次の要素を削除する。
					BeginDeleteFolders();
					break;

				// Cancellation completes the wrapper as canceled and stops the chain.
				default:
					retOp.Canceled();
					break;
				}
			});
		}

		protected virtual void BeginDownloadPhotos()
		{
			lock (_downloadFolders)
			{
				if (_downloadFolders.Count > 0)
				{
					// Takes the last item, so the list order set in UpdateModel decides the
					// download order.
					var li = _downloadFolders.Count - 1;
					var folder = _downloadFolders[li];
					_downloadFolders.RemoveAt(li);

					var op = folder.DownloadPhotos(Priority);
					SetCurrentOperation(op);
					op.Completed += () =>
					{
						// プログレスやエラー通知はそれぞれ別に使うので、例外を無視。
						if (op.Status == AsyncOperationStatus.Succeeded)
						{
							// A failed or canceled download ends the chain without calling
							// Succeeded.
							BeginDownloadPhotos();
						}
					};
					return;
				}
			}

			// Reached once the list is empty, including when nothing was queued.
			Succeeded(_source);
		}

		/// <summary>
		/// サーバーの取込み対象が削除されているかどうかを調べる。
		/// </summary>
		protected virtual void BeginQueryDeleted()
		{
			var acct = CurrentAccount;
			var op = _server.GetImportSource(acct, acct.ClientServerId, _source.ServerId, Priority);

			SetCurrentOperation(op);
			op.Completed += () =>
			{
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					// If the server still reports this import source, the fetch is tried once more.
					// Otherwise the source is taken to be deleted.
					if (op.Result != null && op.Result.Id == _source.ServerId)
					{
						// なぜかルートフォルダIDが異なるので、もう一度トライしてみる。
						_retry = true;
						BeginFetchFolders();
						return;
					}

					// A failed query ends the chain; only a successful answer without this source
					// deletes it locally.
					BeginDeleteImportSource();
				}
			};
		}

		protected void BeginDeleteImportSource()
		{
			QueueWriteVoid(DeleteImportSource, "DeleteImportSource", Priority);
		}

		protected virtual void DeleteImportSource()
		{
			Log.Warn("ImportSource is deleted in server. so delete local. {0}", _source);

			using (var tx = BeginTransaction())
			{
				// 同期対象のローカル情報を削除して、再ダウンロードされるようにする。
				Host.ImportSource.DeleteImportSource(_source.Id);

				tx.Commit();
			}

			Failed(new ServerResourceNotFoundException());
		}
		#endregion
		#endregion
	}
}
