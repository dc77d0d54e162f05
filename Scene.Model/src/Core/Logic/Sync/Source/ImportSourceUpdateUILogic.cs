/*
 * Applies a user edit to an import source: it validates the request, sends the server-visible
 * parts, then writes every requested field locally. The first stage runs as a queued read and
 * builds an update from caption, path and client properties. It calls the server only when that
 * update is not empty. The second stage, a queued write, re-reads the row and applies caption,
 * name, path, default-scan flag, local properties and client properties. The local write happens
 * only after a server success or when nothing needed sending.
 */
using System;
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Validations;
using Scene.Model.Values.Requests;
namespace Scene.Model.Core.Logic.Sync.Source {
	public class ImportSourceUpdateUILogic : ModelLogicBase<DbImportSource, ISyncLogicHost> {
		private readonly int _sourceId;
		private readonly Server.IModelServerSyncAccessor _server;
		private readonly ImportSourceUpdateRequest _request;
		public ImportSourceUpdateUILogic( ISyncLogicHost host, Server.IModelServerSyncAccessor server, int sourceId, ImportSourceUpdateRequest request, TaskPriority priority )
				: base( host, priority ) {
			_server = server;
			_request = request;
			_sourceId = sourceId;
		}
		protected override void BeginExecute() {
			BeginUpdateServer();
		}
		protected void BeginUpdateServer() {
			QueueReadVoid( UpdateServer, "UpdateServer", Priority );
		}
		protected virtual void UpdateServer() {
			var dbSource = Host.ImportSource.GetImportSourceById( _sourceId );

			if ( dbSource == null ) {
				Failed( new ModelDeletedException() );
				return;
			}

			var syncData = new DbSyncData.ImportSourceUpdateData();

			var clientProp = _request.ClientProperties;

			// ensure to save only valid value
			if ( _request.Caption != null ) {
				var s = (string) ImportSourceValidation.Model.Caption.Validate( _request.Caption );
				// The caption is sent to the server in the update's `Name` field. `_request.Name`
				// is passed through `Validate`, but its result is not put into the update.
				syncData.Name = s;
			}
			if ( _request.Name != null ) {
				ImportSourceValidation.Model.Name.Validate( _request.Name );
			}
			if ( _request.Path != null ) {
				var s = (string) ImportSourceValidation.Model.Path.Validate( _request.Path );
				syncData.Path = s;
			}

			if ( _request.IsDefaultScan != null ) {
				// This only changes the entity read in this stage, so the saved client properties
				// below carry the new flag. The database is written in `UpdateModel`.
				dbSource.DefaultScan = _request.IsDefaultScan.Value;
				// When only the default-scan flag changed, the stored client properties are loaded
				// so the flag is still sent to the server.
				if ( clientProp == null ) {
					clientProp = dbSource.LoadClientProperties();
				}
			}

			if ( clientProp != null ) {
				dbSource.SaveClientProperties( clientProp, dbSource.DeviceId, dbSource.SiteType, dbSource.DefaultScan );
				syncData.ClientProperty = dbSource.ClientProperty;
			}

			// Nothing server-visible changed, for example only local properties were set, so the
			// server call is skipped.
			if ( syncData.IsEmpty ) {
				BeginUpdateModel();
				return;
			}
			// send to server
			var a = CurrentAccount;
			var op = _server.UpdateImportSource( a, a.ClientServerId, dbSource.ServerId, syncData.CreateRequest(), Priority );
			SetCurrentOperation( op );
			op.Completed += () => {
				if ( op.IsSucceeded ) {
					BeginUpdateModel();
				}
			};
		}




		protected void BeginUpdateModel() {
			QueueWriteVoid( UpdateModel, "UpdateModel", Priority );
		}
		protected virtual void UpdateModel() {
			DbImportSource dbSource;
			using ( var tran = BeginTransaction() ) {
				var mapper = Host.ImportSource;


				dbSource = mapper.GetImportSourceById( _sourceId );
				if ( dbSource == null ) {
					Failed( new ModelDeletedException() );
					return;
				}

				var clientProp = _request.ClientProperties;


				// ensure to save only valid value
				if ( _request.Caption != null ) {
					// This stage uses `Convert` where the first stage used `Validate`, and it
					// re-reads the row so a deletion in between ends the logic.
					var caption = (string) ImportSourceValidation.Model.Caption.Convert( _request.Caption );
					dbSource.UpdateCaption( mapper, caption );
				}

				if ( _request.Name != null ) {
					var name = (string) ImportSourceValidation.Model.Name.Convert( _request.Name );
					dbSource.UpdateName( mapper, name );
				}
				if ( _request.Path != null ) {
					var path = (string) ImportSourceValidation.Model.Path.Convert( _request.Path );
					dbSource.UpdatePath( mapper, path );
				}

				if ( _request.IsDefaultScan != null ) {
					dbSource.UpdateDefaultScan( mapper, _request.IsDefaultScan.Value );

					// Mirrors the first stage so the stored client properties are rewritten along
					// with the new default-scan flag.
					if ( clientProp == null ) {
						clientProp = dbSource.LoadClientProperties();
					}
				}
				// Local properties are stored only here and never go into the server update.
				if ( _request.LocalProperties != null ) {
					dbSource.UpdateLocalProperties( mapper, _request.LocalProperties );
				}

				if ( clientProp != null ) {
					dbSource.UpdateClientProperties( mapper, clientProp );
				}

				tran.Commit();
			}

			Succeeded( dbSource );
		}
	}
}
