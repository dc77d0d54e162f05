/*
 * Sends a batch of queued import-source updates to the server as a single request, then settles
 * the queued rows. The rows are deserialized in list order and merged into one update, the first
 * acting as the base. On success the rows are deleted and the source's last-fetch time is stamped.
 * On failure each row still in the database is either marked for another try or dropped, and the
 * logic fails with the server error.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Source {
	public class ImportSourceUpdateServerFunc : ModelLogicBase<DbImportSource, ISyncLogicHost> {
		private readonly IImportSourceRef _source;
		private readonly Server.IModelServerSyncAccessor _server;
		private IList<DbSyncData> _syncDatas;
		public ImportSourceUpdateServerFunc(
			ISyncLogicHost host,
			Server.IModelServerSyncAccessor server,
			IImportSourceRef source,
			IList<DbSyncData> sortedList,
			TaskPriority priority )
				: base( host, priority ) {
			// An empty list is rejected here, because `BeginUpdateServer` needs at least one row
			// to seed `sync`.
			if ( sortedList.IsNullOrEmpty() ) {
				throw new ArgumentException( "IList<DbSyncData> is empty." );
			}
			_server = server;
			_source = source;
			_syncDatas = sortedList;
		}
		protected override void BeginExecute() {
			BeginUpdateServer();
		}
		protected virtual void BeginUpdateServer() {
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation( retOp );

			var a = CurrentAccount;

			var datas = _syncDatas;
			DbSyncData.ImportSourceUpdateData sync = null;
			foreach ( var s in datas ) {
				var d = DbSyncData.ImportSourceUpdateData.Deserialize( s.Data );
				// Later entries are merged onto the first, so the list order passed in decides how
				// overlapping changes combine.
				if ( sync == null ) {
					sync = d;
				}
				else {
					sync.Merge( d );
				}
			}

			retOp.AttachCompleted(
				_server.UpdateImportSource( a, a.ClientServerId, _source.ServerId, sync.CreateRequest(), Priority ),
				op => {
					switch ( op.Status ) {
						case AsyncOperationStatus.Succeeded:
							retOp.Succeeded( null );

							BeginUpdateServerSucceeded( op.Result );
							break;
						case AsyncOperationStatus.Failed:
							// `retOp` is marked succeeded even on failure. The error is reported
							// through `Failed` inside `UpdateServerFailed` after the rows are
							// settled.
							retOp.Succeeded( null );

							if ( LogicUtil.IsServiceUnavailable( op.Error, false ) ) {
								Log.Info( "UpdateImportSource to server failed. Id={0}-{1}, {2}", _source.Id, _source.ServerId, op.Error );
							}
							else {
								LogUtil.Info( Log, op.Error, "UpdateImportSource to server failed. Id={0}-{1}", _source.Id, _source.ServerId );
							}

							BeginUpdateServerFailed( op.Error );
							break;
						default:
							retOp.Canceled();
							break;
					}
				} );
		}

		protected void BeginUpdateServerSucceeded( RnImportSource result ) {
			QueueWriteVoid( () => UpdateServerSucceeded( result ), "UpdateServerSucceeded", Priority );
		}
		protected virtual void UpdateServerSucceeded( RnImportSource result ) {
			DbImportSource dbSource;
			using ( var tran = BeginTransaction() ) {
				var dataMapper = Host.SyncData;

				var datas = _syncDatas;
				// Sent rows are deleted before the source is re-read, inside the same transaction.
				foreach ( var s in datas ) {
					dataMapper.DeleteSyncData( s.SysId );
				}

				var mapper = Host.ImportSource;

				dbSource = mapper.GetImportSourceById( _source.Id );
				if ( dbSource == null ) {
					Failed( new ModelDeletedException() );
					return;
				}


				dbSource.UpdateLastFetch( mapper, DateTime.UtcNow );

				tran.Commit();
			}

			Succeeded( dbSource );
		}

		protected void BeginUpdateServerFailed( Exception error ) {
			QueueWriteVoid( () => UpdateServerFailed( error ), "UpdateServerFailed", Priority );
		}
		protected virtual void UpdateServerFailed( Exception error ) {
			using ( var tran = BeginTransaction() ) {
				var dataMapper = Host.SyncData;

				var datas = _syncDatas;
				foreach ( var s in datas ) {
					var dbSync = dataMapper.GetSyncDataById( s.SysId );
					// Rows removed since this batch was loaded are skipped.
					if ( dbSync == null ) {
						continue;
					}

					// A row is kept for retry only when both the error kind and the row itself
					// allow it. Otherwise a warning is logged and the row is deleted.
					if ( LogicUtil.CanRetryServer( error ) && dbSync.CanRetry ) {
						dbSync.SendFailed( dataMapper );
					}
					else {
						LogUtil.Warn( Log, error, "UpdateServer failed and retry exceeded. id={0}-{1}", _source.Id, _source.ServerId );
						dataMapper.DeleteSyncData( dbSync.SysId );
					}
				}

				tran.Commit();
			}
			Failed( error );
		}
	}
}
