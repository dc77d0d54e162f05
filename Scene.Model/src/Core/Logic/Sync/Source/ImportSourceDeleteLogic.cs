/*
 * Deletes an import source on the server and then locally, and removes its linked site if there is
 * one. The server is queried first: a source still present there is deleted, and one already gone
 * skips straight to the local delete. The local row is removed in a write transaction. The logic
 * completes with whether the mapper reported a deletion, after any site removal.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Core.Entities;

namespace Scene.Model.Core.Logic.Sync.Source {
	public class ImportSourceDeleteLogic : ModelLogicBase<bool, ISyncLogicHost> {
		private readonly CImportSource _source;
		private readonly Server.IModelServerSyncAccessor _server;
		private readonly Scene.Model.Site.ISiteManager _site;

		public ImportSourceDeleteLogic( ISyncLogicHost host, Server.IModelServerSyncAccessor server, Scene.Model.Site.ISiteManager site, CImportSource source, TaskPriority priority )
				: base( host, priority ) {
			_server = server;
			_site = site;
			_source = source;
		}
		protected override void BeginExecute() {
			BeginFetchSource();
		}
		protected void BeginFetchSource() {
			var a = CurrentAccount;
			var op = _server.GetImportSource( a, a.ClientServerId, _source.ServerId, Priority );
			SetCurrentOperation( op );
			op.Completed += () => {
				if ( op.IsSucceeded ) {
					// A null result means the server no longer has the source, so only local
					// cleanup remains.
					if ( op.Result != null ) {
						BeginUpdateServer();
					}
					else {
						//already deleted..., remove from local
						BeginUpdateModel();
					}
				}
			};
		}
		protected void BeginUpdateServer() {
			var a = CurrentAccount;
			var op = _server.DeleteImportSource( a, a.ClientServerId, _source.ServerId, Priority );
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
			bool deleted;
			using ( var tran = BeginTransaction() ) {
				var mapper = Host.ImportSource;

				deleted = mapper.DeleteImportSource( _source.Id );

				tran.Commit();
			}

			// With no site attached, the result is reported at once. Otherwise it is reported
			// after `_site.Delete` completes and the reference has been cleared.
			if ( _source.Site == null ) {
				Succeeded( deleted );
				return;
			}

			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation( retOp );
			retOp.AttachCompletedVoid(
					_site.Delete( _source.Site.DeviceId ),
					op => {
						// The completion callback does not check the site operation's status
						// before clearing `Site` and reporting success.
						_source.Site = null;
						retOp.Succeeded( null );

						Succeeded( deleted );
					} );
		}
	}
}
