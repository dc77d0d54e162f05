/*
 * Finds or creates the local source folder record for a file-system folder under a given parent,
 * then attaches it to the parent's in-memory children and gives it a site object. The lookup and
 * creation run as a queued write in one transaction, keyed by the folder's relative path within
 * the parent's import source. A record found at that path under a different parent is rejected
 * with an exception rather than reused.
 */
using System;
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Site;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Folder
{
	/// <summary>
	/// フォルダの作成ロジック。
	/// </summary>
	public class SourceFolderCreateLogic : ModelLogicBase<CSourceFolder, ISyncLogicHost>
	{
		//========================================================================================
		#region Privates
		//=================================================
		#region フィールド
		private readonly CSourceFolder _parent;
		/// <summary>
		/// Supplies the relative path used for the lookup, the creation request, and the site
		/// object built for the new child.
		/// </summary>
		private readonly ISiteFolderTree _siteFolder;
		#endregion

		//=================================================
		#region コンストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="host"></param>
		/// <param name="parent"></param>
		/// <param name="child">ファイル システムが持っているフォルダを設定する</param>
		/// <param name="priority">オペレーション優先度</param>
		public SourceFolderCreateLogic(ISyncLogicHost host, CSourceFolder parent, ISiteFolderTree child, TaskPriority priority)
		: base(host, priority)
		{
			_parent = parent;
			_siteFolder = child;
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
			BeginUpdateModel();
		}

		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel()
		{
			DbSourceFolder df;
			CSourceFolder cdf;

			using (var tx = BeginTransaction())
			{
				var folderDb = Host.SourceFolder;

				df = folderDb.GetSourceFolderByRelativePath(_parent.SourceId, _siteFolder.RelativePath);

				// An existing record is reused, so calling this twice for the same path does not
				// create a second row.
				if (df != null)
				{
					// 取込み対象は既にフォルダがあるのでダブったらダメ。
					if (df.ParentId != _parent.Id)
					{
						// 呼び出しがおかしいのでアウト。
						Log.Warn("Parent unmatch. parameter={0}, found={1}, relativePath={2}",
							_parent.Id,
							df.ParentId,
							_siteFolder.RelativePath);
						// Throwing inside the using block leaves the transaction uncommitted.
						throw new InvalidOperationException("Parent unmatch");
					}
				}
				else
				{
					// 存在しなければ、リクエストからフォルダを作成する。
					df = SyncUtil.CreateSourceFolderByRequest(folderDb, _parent.SourceId, _parent.ToDb(), _siteFolder.CreateRequest(false), null);
				}

				tx.Commit();
			}

			// Runs after Commit, so the in-memory tree only gains a folder once its row is
			// committed.
			cdf = _parent.AddChild(df);
			// サイトIDもここで作っておく。
			cdf.SetSite(_siteFolder.Create(cdf), true);

			Succeeded(cdf);
		}
		#endregion
		#endregion
	}
}
