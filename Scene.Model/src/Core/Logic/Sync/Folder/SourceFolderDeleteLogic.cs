/*
 * Deletes one source folder. A queued transaction removes the row and may produce a sync record.
 * When that record survives, the server is told through SourceFolderDeleteServerFunc. A folder
 * that is already gone counts as success, and a root folder is refused.
 */
namespace Scene.Model.Core.Logic.Sync.Folder
{
	using Zalritia.Common;
	using Zalritia.Common.Logging;
	using Zalritia.Common.Async;
	using Scene.Model;
	using Scene.Model.Core;
	using Scene.Model.Core.Db;
	using Scene.Model.Core.Db.Mappers;
	using Scene.Model.Core.Db.Entities;
	using Scene.Model.Core.Entities;
	using Scene.Model.Server;


	/// <summary>
	/// SourceFolder削除Logic.
	/// </summary>
	public class SourceFolderDeleteLogic : ModelLogicBase<DbSourceFolder, ISyncLogicHost>
	{
		private readonly int _folderId;
		private readonly IModelServerSyncAccessor _server;
		private DbSyncData _syncData;
		private DbSourceFolder _folder;

		public SourceFolderDeleteLogic(ISyncLogicHost host, IModelServerSyncAccessor server, int folderId, TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_folderId = folderId;
		}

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
			IImportSourceRef source = null;
			using (var tx = BeginTransaction())
			{
				var modelFolder = Host.SourceFolder;
				var modelSync = Host.SyncData;
				_folder = modelFolder.GetSourceFolderById(_folderId);
				// The folder is already deleted, so the logic succeeds with null as its result.
				if (_folder == null)
				{
					Succeeded(_folder);
					return;
				}
				// ParentId -1 is the case that the log message reports as the root folder, and it
				// is refused.
				if (_folder.ParentId == -1)
				{
					Log.Info("Can't delete root folder. sourceId={0}, folderId={1}", _folder.SourceId, _folder.SysId);
					Failed(new ModelException(Scene.Resources.ModelTexts.Model_Source_RootFolderNoDelete));
					return;
				}

				// A null result means there is no server update to run, and the logic ends locally
				// after Commit.
				_syncData = SyncUtil.DeleteSourceFolderInTx(modelFolder, modelSync, _folder, true);
				if (_syncData != null)
				{
					source = Host.ImportSource.GetImportSourceRefById(_folder.SourceId);
					// Without its import source, the record is removed again in the same
					// transaction and no server call follows.
					if (source == null)
					{
						modelSync.DeleteSyncData(_syncData.SysId);
						_syncData = null;
					}
				}
				tx.Commit();
			}
			if (_syncData != null)
			{
				BeginUpdateServer(source);
			}
			else
			{
				Succeeded(_folder);
			}
		}

		protected virtual void BeginUpdateServer(IImportSourceRef source)
		{
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			// Whatever the status of the server call, both the wrapper and the logic succeed,
			// because the local delete is already committed.
			retOp.AttachCompleted(new SourceFolderDeleteServerFunc(Host, _server, source, _syncData, Priority).ExecuteAsync(), op =>
			{
				retOp.Succeeded(null);
				Succeeded(_folder);
			});
		}
	}
}
