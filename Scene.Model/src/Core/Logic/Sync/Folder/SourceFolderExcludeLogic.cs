/*
 * Excludes a non-root folder from auto import and returns the IDs of folders whose state changed.
 * A folder that is already excluded returns an empty list without writing. A folder linked to the
 * server is first deleted on the server, and the local change happens only after that call
 * succeeds. The local change is a queued write. It reloads the folder, checks again whether it is
 * missing or already excluded, and drops server properties for it and its subtree.
 */
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync.Photo;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Values;
using Scene.Resources;

namespace Scene.Model.Core.Logic.Sync.Folder
{
	/// <summary>
	/// 同期対象から外す（自動取込みからの除外）。
	/// </summary>
	public class SourceFolderExcludeLogic : ModelLogicBase<IList<int>, ISyncLogicHost>
	{
		//========================================================================================
		#region Privates
		//=================================================
		#region フィールド
		private readonly IModelServerSyncAccessor _server;
		private readonly CSourceFolder _folder;
		#endregion

		//=================================================
		#region コンストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="host"></param>
		/// <param name="server"></param>
		/// <param name="folder"></param>
		/// <param name="priority">オペレーションの優先順位</param>
		public SourceFolderExcludeLogic(ISyncLogicHost host, IModelServerSyncAccessor server, CSourceFolder folder, TaskPriority priority)
		: base(host, priority)
		{
			_server = server;
			_folder = folder;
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
				Failed(new ModelException(ModelTexts.Model_Source_RootFolderNoExclude));
				return;
			}

			// すでに除外されていれば、とくに処理の必要なし。
			// ...というか処理しない方が良い。Modifiedが1回増えてしまい、UIの更新が1回分無駄に行われてしまう。
			if (_folder.ScanType == FolderScanType.Excluded)
			{
				// An empty result tells callers that no folder changed.
				Succeeded(EmptyArrays<int>.Instance);
				return;
			}

			if (!_folder.IsInServer)
			{
				// サーバー側の処理をする必要がないなら、そのままローカルのみ変更。
				BeginUpdateModel();
				return;
			}

			var acct = CurrentAccount;
			// If the server delete fails or is canceled, the chain stops and the local folder
			// stays as it was.
			var op = _server.DeleteSourceFolder(acct, acct.ClientServerId, _folder.Source.ServerId, _folder.ServerId, Priority);

			SetCurrentOperation(op);
			op.Completed += () =>
			{
				// 状態が成功なら、更新・エラーなら正常終了。
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					BeginUpdateModel();
				}
			};
		}

		/// <summary>
		/// フォルダを除外状態になるよう、Modelを修正する。
		/// </summary>
		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel()
		{
			IList<int> folderIds;
			using (var tx = BeginTransaction())
			{
				var folderDb = Host.SourceFolder;
				// Reloaded inside the write, because the folder may have been deleted or excluded
				// between queueing and running.
				var folderOther = folderDb.GetSourceFolderById(_folder.Id);
				if (folderOther == null)
				{
					// 処理中に削除された。
					Failed(new ModelDeletedException());
					return;
				}

				if (folderOther.ScanType == FolderScanType.Excluded)
				{
					// 別のスレッドで除外処理された。処理をキャンセル。
					// すでに他のスレッドで除外されていれば、変更通知を行わない。
					Succeeded(EmptyArrays<int>.Instance);
					return;
				}

				// 除外状態へ更新するのと同時に、配下の情報をドロップする。
				folderIds = SyncUtil.DropFolderServerPropsRecursively(folderDb, Host.Photo, Host.SyncData, folderOther, true);

				tx.Commit();
			}

			// 除外状態に変更されたフォルダIDを取得する。
			Succeeded(folderIds);
		}
		#endregion
		#endregion
	}
}
