/*
 * Returns an excluded non-root folder to auto import and reports the IDs of folders changed,
 * optionally following child folders. A root folder fails, and a folder that is not excluded
 * returns an empty list with no write. Otherwise a queued write reloads the folder, reports a
 * deleted folder as ModelDeletedException, and calls IncludeFolder inside one transaction.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Server;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Folder
{
	/// <summary>
	/// 自動取込み対象に含める。
	/// </summary>
	public class SourceFolderIncludeLogic : ModelLogicBase<IList<int>, ISyncLogicHost>
	{
		//========================================================================================
		#region Privates
		//=================================================
		#region フィールド
		private readonly IModelServerSyncAccessor _server;
		private readonly CSourceFolder _folder;
		private readonly bool _recursive;
		#endregion

		//=================================================
		#region コンストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="host"></param>
		/// <param name="server"></param>
		/// <param name="folder"></param>
		/// <param name="recursive">再帰的にプロパティを変更する。</param>
		/// <param name="priority">オペレーションの優先順位</param>
		public SourceFolderIncludeLogic(ISyncLogicHost host, IModelServerSyncAccessor server, CSourceFolder folder, bool recursive, TaskPriority priority)
		: base(host, priority)
		{
			_server = server;
			_folder = folder;
			_recursive = recursive;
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
			// ルートフォルダなら、操作できないようにする。
			if (_folder.IsRoot)
			{
				Failed(new InvalidOperationException("Root"));
				return;
			}

			// 除外状態でなければ、とくに処理の必要なし。
			// ...というか処理しない方が良い。Modifiedが1回増えてしまい、UIの更新が1回分無駄に行われてしまう。
			if (_folder.ScanType != FolderScanType.Excluded)
			{
				Succeeded(EmptyArrays<int>.Instance);
				return;
			}

			BeginUpdateModel();
		}

		/// <summary>
		/// フォルダの除外状態を解除するよう、Modelを修正する。
		/// </summary>
		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel()
		{
			// Filled by IncludeFolder; it becomes the result only if the transaction commits.
			var folderIds = new List<int>();

			using (var tx = BeginTransaction())
			{
				var folderDb = Host.SourceFolder;
				var folderOther = folderDb.GetSourceFolderById(_folder.Id);
				if (folderOther == null)
				{
					// 処理中に削除された。
					Failed(new ModelDeletedException());
					return;
				}

				// 対象とするよう処理する。
				IncludeFolder(folderDb, folderOther, _recursive, folderIds);

				tx.Commit();
			}

			// 除外したスキャン種別→その他の状態に変更されたフォルダIDを取得する。
			Succeeded(folderIds);
		}

		/// <summary>
		/// フォルダを除外した状態を解除し、その他の状態にする。
		/// </summary>
		/// <param name="folderDb"></param>
		/// <param name="folder"></param>
		/// <param name="recursive"></param>
		/// <param name="folderIds">除外した状態からその他の状態に通知すべきフォルダIDのリスト</param>
		protected virtual void IncludeFolder(ISourceFolderMapper folderDb, DbSourceFolder folder, bool recursive, IList<int> folderIds)
		{
			// すでに除外されていなければ、とくに何も操作しない。
			if (folder.ScanType != FolderScanType.Excluded)
			{
				// This also stops recursion: with A excluded, child B on Auto and B's child C
				// excluded, a recursive include changes only A and never reaches C.
				return;
			}

			// Each changed folder is set to Auto and recorded by SysId, so the result lists
			// exactly the folders that left the excluded state.
			folder.UpdateScanType(folderDb, FolderScanType.Auto);
			folderIds.Add(folder.SysId);
			SyncUtil.SyncDebug("FolderInclude", folder, "included.");

			if (!recursive)
			{
				return;
			}

			// Children are read from the database by parent SysId rather than from the in-memory
			// tree.
			foreach (var childFolder in folderDb.GetSourceFoldersByParentId(folder.SysId))
			{
				IncludeFolder(folderDb, childFolder, recursive, folderIds);
			}
		}
		#endregion
		#endregion
	}
}
