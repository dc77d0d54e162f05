/*
 * Collects every pending update queued for one import source and pushes them to the server through
 * `ImportSourceUpdateServerFunc`. In a write transaction it honours cancellation, fails if the
 * source was disposed, loads the queued update rows, and marks them `Sending`. With no rows it
 * succeeds immediately. Otherwise it completes with the source once the delegated function
 * succeeds.
 */
using System.Collections.Generic;
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Source {
	/// <summary>
	/// Update server for all pending unfinished update.
	/// </summary>
	public class ImportSourceUpdateServerLogic : ModelLogicBase<CImportSource, ISyncLogicHost> {
		private readonly Server.IModelServerSyncAccessor _server;
		private readonly CImportSource _source;
		private IList<DbSyncData> _targets;
		public ImportSourceUpdateServerLogic(
			ISyncLogicHost host,
			Server.IModelServerSyncAccessor server,
			CImportSource source,
			TaskPriority priority )
				: base( host, priority ) {
			_server = server;
			_source = source;
		}
		protected override void BeginExecute() {
			BeginGetTarget();
		}

		protected void BeginGetTarget() {
			QueueWriteVoid( GetTarget, "GetTarget", Priority );
		}
		protected virtual void GetTarget() {
			using ( var tran = BeginTransaction() ) {
				if ( IsCanceling ) {
					Canceled();
					return;
				}

				if ( _source.IsDisposed ) {
					Failed( new ModelDeletedException() );
					return;
				}

				var mapper = Host.SyncData;
				// The source id is passed both as the group key and as the operation data id.
				var syncs = mapper.GetSyncDataByOperationDataId( SyncGroupType.ImportSource, _source.Id, SyncOperationType.ImportSourceUpdate, _source.Id );
				_targets = syncs;

				if ( syncs.Count == 0 ) {
					Succeeded( _source );
					return;
				}

				foreach ( var s in syncs ) {
					// Marking rows `Sending` inside the transaction tags them as part of this
					// batch before the server call begins.
					s.UpdateStatus( mapper, SyncOperationStatus.Sending );
				}

				tran.Commit();
			}


			BeginUpdateServer();
		}

		protected virtual void BeginUpdateServer() {
			// The delegated function fails on an empty list, which the zero-count return above
			// prevents.
			var op = new ImportSourceUpdateServerFunc( Host, _server, _source, _targets, Priority ).ExecuteAsync();
			SetCurrentOperation( op );
			op.Completed += () => {
				if ( op.IsSucceeded ) {
					Succeeded( _source );
				}
			};
		}
	}
}
