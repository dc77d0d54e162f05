/*
 * Applies an update request to one import source and then pushes the change to the server. A
 * queued write re-reads the source by id and fails with ModelDeletedException if it is gone. Each
 * non-null request field is then validated, applied to the row and, where relevant, recorded in a
 * sync update. The result is stored as sync data in the same transaction. Sync data goes to the
 * server through ImportSourceUpdateServerFunc; when none is produced, the logic succeeds at once.
 * A server failure is only logged, and the logic still succeeds with the locally committed source.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Server;
using Scene.Model.Values;
using Scene.Model.Values.Requests;
using Scene.Model.Validations;

namespace Scene.Model.Core.Logic.Sync.Source {
	/// <summary>
	/// get, update, and updateServer。
	/// </summary>
	public class ImportSourceUpdateBackgroundLogic : ModelLogicBase<DbImportSource, ISyncLogicHost> {
		private readonly int _sourceId;
		private readonly IModelServerSyncAccessor _server;
		private readonly ImportSourceUpdateRequest _request;

		/// <summary>
		/// Sync record produced by UpdateModel; null means there is nothing to push to the server.
		/// </summary>
		private DbSyncData _syncData;
		private DbImportSource _source;

		public ImportSourceUpdateBackgroundLogic(ISyncLogicHost host, IModelServerSyncAccessor server, int sourceId, ImportSourceUpdateRequest request, TaskPriority priority)
			: base(host, priority) {
			_server = server;
			_request = request;
			_sourceId = sourceId;
		}

		//----------------------------------------------------------------------
		// LogicBase
		//----------------------------------------------------------------------
		protected override void BeginExecute() {
			BeginUpdateModel();
		}

		/// <summary>
		/// カメラフォルダの更新を開始。DB からカメラフォルダを取得し、SyncData を更新する。
		/// </summary>
		protected void BeginUpdateModel() {
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel() {
			using (var tx = BeginTransaction()) {
				var source = Host.ImportSource;
				var syncDb = Host.SyncData;

				_source = source.GetImportSourceById(_sourceId);
				// Fails and returns before Commit, so nothing is written for a missing source.
				if (_source == null) {
					Failed(new ModelDeletedException());
					return;
				}

				// Client properties from the request take priority; they are loaded from the row
				// only when DefaultScan changes and the request carries none.
				var clientProps = _request.ClientProperties;
				var syncUpdate = new DbSyncData.ImportSourceUpdateData();
				if (_request.Caption != null) {
					var caption = (string)ImportSourceValidation.Model.Caption.Validate(_request.Caption);
					// The caption goes to the sync record as Name, while the request's Name below
					// is applied locally only and is not added to the sync update.
					syncUpdate.Name = caption;
					_source.UpdateCaption(source, caption);
				}
				if (_request.Name != null) {
					var name = (string)ImportSourceValidation.Model.Name.Validate(_request.Name);
					_source.UpdateName(source, name);
				}
				if (_request.Path != null) {
					var path = (string)ImportSourceValidation.Model.Path.Validate(_request.Path);
					syncUpdate.Path = path;
					_source.UpdatePath(source, path);
				}
				if (_request.IsDefaultScan.HasValue) {
					_source.UpdateDefaultScan(source, _request.IsDefaultScan.Value);
					// Loaded after UpdateDefaultScan, so the client property is rewritten from the
					// updated row even when the request has no client properties.
					if (clientProps == null) {
						clientProps = _source.LoadClientProperties();
					}
				}
				if (_request.LocalProperties != null) {
					_source.UpdateLocalProperties(source, _request.LocalProperties);
				}
				if (clientProps != null) {
					_source.UpdateClientProperties(source, clientProps);
					// The sync record takes the stored ClientProperty after the update rather than
					// the request object.
					syncUpdate.ClientProperty = _source.ClientProperty;
				}
				// A null result skips the server step below.
				_syncData = SyncUtil.UpdateSyncData(source, syncDb, _source, syncUpdate, true);

				tx.Commit();
			}
			if (_syncData != null) {
				BeginUpdateServer();
			} else {
				Succeeded(_source);
			}
		}

		/// <summary>
		/// updateServer。
		/// </summary>
		protected virtual void BeginUpdateServer() {
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			retOp.AttachCompleted(
				new ImportSourceUpdateServerFunc(
					Host, _server, _source, new DbSyncData[] { _syncData },
					Priority).ExecuteAsync(),
				op => {
					switch (op.Status) {
					case AsyncOperationStatus.Succeeded:
						retOp.Succeeded(op.Result);
						Succeeded(op.Result);
						break;
					// A server fault is logged, yet the logic still succeeds with the source whose
					// local changes are already committed.
					case AsyncOperationStatus.Faulted:
						LogUtil.Info(Log, op.Error, "Failed to update server. source={0}", _source.Caption);
						retOp.Succeeded(null);
						Succeeded(_source);
						break;
					default:
						retOp.Canceled();
						break;
					}
				});
		}
	}
}
