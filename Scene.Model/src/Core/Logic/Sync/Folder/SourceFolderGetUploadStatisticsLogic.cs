/*
 * Reads upload statistics for the photos of one source folder, running the query as a queued write
 * step and returning the result as the operation's value.
 */
using Zalritia.Common;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync.Photo;
using Scene.Model.Values;
using Scene.Model.Site;
using Scene.Model.Server;

namespace Scene.Model.Core.Logic.Sync.Folder
{
	/// <summary>
	/// ソースフォルダのアップロード統計情報の取得。
	/// </summary>
	public class SourceFolderGetUploadStatisticsLogic : ModelLogicBase<IPhotoUploadStatistics, ISyncLogicHost>
	{
		//========================================================================================
		#region Privates
		//=================================================
		#region フィールド
		private readonly int _folderId;
		#endregion

		//=================================================
		#region コンストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="host">ModelSync</param>
		/// <param name="folderId"></param>
		/// <param name="priority">オペレーション優先度</param>
		public SourceFolderGetUploadStatisticsLogic(ISyncLogicHost host, int folderId, TaskPriority priority)
		: base(host, priority) {
			_folderId = folderId;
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
		protected override void BeginExecute() {
			BeginQuery();
		}

		protected void BeginQuery() {
			QueueWriteVoid(Query, "Query", Priority);
		}

		protected virtual void Query() {
			// Photos are looked up by type Source with the folder ID as the reference ID.
			var stat = Host.Photo.GetUploadStatisticsByRefId(PhotoType.Source, _folderId);
			Succeeded(stat);
		}

		#endregion
		#endregion
	}
}
