/*
 * Checks whether a folder still exists on the server and records the answer locally. A folder with
 * no server properties returns false without a server call. Otherwise the server is asked for the
 * folder, and a null result counts as missing. A queued write then reloads the folder. If it
 * exists and is still linked, its LastFetch is stamped; if missing, server properties are dropped
 * for it and its subtree.
 */
using System;
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync.Photo;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Folder
{
	/// <summary>
	/// サーバーにフォルダが存在するかどうかを調べる。<br/>
	/// 存在しなかった場合、サーバー側のプロパティを除去(ドロップ)する。
	/// </summary>
	public class SourceFolderQueryExistsInServerLogic : ModelLogicBase<bool, ISyncLogicHost>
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
		public SourceFolderQueryExistsInServerLogic(ISyncLogicHost host, IModelServerSyncAccessor server, CSourceFolder folder, TaskPriority priority)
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
		protected override void BeginExecute()
		{
			if (!_folder.IsInServer)
			{
				// サーバー側プロパティを持っていない場合は、存在しない。
				Succeeded(false);
				return;
			}

			var acct = CurrentAccount;
			var op = _server.GetSourceFolder(acct, acct.ClientServerId, _folder.Source.ServerId, _folder.ServerId, Priority);

			SetCurrentOperation(op);
			op.Completed += () =>
			{
				// 状態が成功なら、更新・エラーなら正常終了。
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					// A failed or canceled request ends the chain, so nothing local changes and no
					// result is set here.
					BeginUpdateModel(op.Result != null);
				}
			};
		}

		/// <summary>
		/// フォルダを存在状態を反映する。
		/// </summary>
		/// <param name="exists">フォルダが存在すればtrue</param>
		protected void BeginUpdateModel(bool exists)
		{
			QueueWriteVoid(delegate { UpdateModel(exists); }, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel(bool exists)
		{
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

				if (exists)
				{
					// 存在したら最終取得日時を更新。
					// サーバー側プロパティを持っていないと、更新されない。
					if (folderOther.IsInServer)
					{
						folderOther.UpdateLastFetch(folderDb, DateTime.UtcNow);
					}
				}
				else
				{
					// サーバー側プロパティ(ServerId など)をドロップする。
					SyncUtil.DropFolderServerPropsRecursively(folderDb, Host.Photo, Host.SyncData, folderOther, true);
				}

				tx.Commit();
			}

			Succeeded(exists);
		}
		#endregion
		#endregion
	}
}
