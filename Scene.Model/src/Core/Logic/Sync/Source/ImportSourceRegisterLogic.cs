/*
 * Registers a new import source for the current client in four steps. First, a queued write
 * creates the source row and its whole folder tree in one transaction. Next, the site manager adds
 * a site for it. Then the server is asked to register the source. Finally, a second queued write
 * stores the server id returned by that call. Each step starts the next one from its completion
 * handler, and the fields _source, _site and _root carry state between them. A failure after the
 * local rows exist queues a rollback that deletes the local source and any created site, then
 * fails the logic.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Site;
using Scene.Model.Values;
using Scene.Model.Values.Requests;
using System;
using System.Collections.Generic;
using Scene.Model.Validations;
using Scene.Resources;

namespace Scene.Model.Core.Logic.Sync.Source {
	public class ImportSourceRegisterLogic : ModelLogicBase<CImportSource, ISyncLogicHost> {
		private readonly IImportSourceCreateRequest _request;
		private readonly ISiteManager _siteManager;
		private readonly IModelServerSyncAccessor _server;
		/// <summary>
		/// Built in RegisterLocal and refreshed in SaveServerImportSource; RollbackRegister deletes
		/// the local row by this object's Id.
		/// </summary>
		private CImportSource _source;
		/// <summary>
		/// Assigned only when the site manager reports success, so RollbackRegister deletes a site
		/// only when this is non-null.
		/// </summary>
		private ISiteAccessor _site;
		private DbSourceFolder _root;

		public ImportSourceRegisterLogic(ISyncLogicHost host, ISiteManager siteManager, IModelServerSyncAccessor server, IImportSourceCreateRequest request, TaskPriority priority)
			: base(host, priority) {
			_request = request;
			_siteManager = siteManager;
			_server = server;
		}

		/// <summary>
		/// The site is attached to the runtime source only after the whole chain has succeeded; on
		/// failure the rollback has already removed it from the site manager.
		/// </summary>
		protected override void OnCompleted() {
			if (Status == AsyncOperationStatus.Succeeded) {
				_source.Site = _site;
			}
			base.OnCompleted();
		}

		//----------------------------------------------------------------------
		// LogicBase
		//----------------------------------------------------------------------

		protected override void BeginExecute() {
			// The result of RegisterLocal is the new runtime source, but the logic keeps running:
			// RegisterLocal itself starts the asynchronous site step before it returns.
			QueueWrite(RegisterLocal, "RegisterLocal", Priority);
		}

		/// <summary>
		/// deviceIdduplication。
		/// </summary>
		protected virtual CImportSource RegisterLocal() {
			DbImportSource dbSource;
			// The duplicate check is scoped to the current client id, so the same device id
			// registered under another client does not block this registration.
			var clientId = CurrentAccount.ClientId;
			using (var tx = BeginTransaction()) {
				var mapper = Host.ImportSource;
				dbSource = mapper.GetImportSourceByDeviceId(clientId, _request.DeviceId);
				if (dbSource != null) {
					throw new ModelException(ModelTexts.Model_AlreadyRegistered);
				}

				dbSource = new DbImportSource();
				dbSource.SiteType = _request.SiteType;
				dbSource.ServerType = _request.ServerType;
				dbSource.DeviceId = (string)ImportSourceValidation.Model.DeviceId.Validate(_request.DeviceId);
				dbSource.Path = (string)ImportSourceValidation.Model.Path.Validate(_request.Path);
				dbSource.DefaultScan = true;
				dbSource.ClientId = clientId;
				dbSource.Name = (string)ImportSourceValidation.Model.Name.Validate(_request.Name);
				dbSource.Caption = (string)ImportSourceValidation.Model.Caption.Validate(_request.Caption);
				dbSource.SaveLocalProperties(_request.LocalProperties);
				// Client properties are built from the device id, site type and DefaultScan
				// already on the row, so those assignments must come before this call.
				dbSource.SaveClientProperties(_request.ServerProperties, dbSource.DeviceId, dbSource.SiteType, dbSource.DefaultScan);
				var sorts = mapper.GetImportSourceSortsByClientId(clientId);
				// The sort key is placed among the client's existing sort keys according to the
				// validated caption, so Caption must be set first.
				dbSource.SortKey = LogicUtil.GetSortKey(sorts, dbSource.Caption);

				mapper.CreateImportSource(dbSource);

				var srcRoot = _request.Root;
				// The root folder has no parent and a sort key generated from no neighbours; every
				// folder refers to dbSource.SysId, which is read only after CreateImportSource.
				_root = SyncUtil.CreateSourceFolderByRequest(Host.SourceFolder, dbSource.SysId, null, srcRoot, RxSortKeyUtil.GetSortKey(null, null));
				_root.Children = createChildren(dbSource, _root, srcRoot.Children);
				tx.Commit();
			}
			// The runtime object is built after commit from the row and the folder tree just
			// written.
			_source = Host.ToRuntime(dbSource, _root);

			BeginRegisterSite();

			return _source;
		}

		/// <summary>
		/// Depth-first creation of a folder subtree. Each sibling's sort key is generated after the
		/// previous sibling's key, so keys follow request order: the first child gets a key from
		/// (null, null), and the second from (first key, null). A null child list gives an empty
		/// list rather than null.
		/// </summary>
		private IList<DbSourceFolder> createChildren(DbImportSource source, DbSourceFolder parent, IList<ISourceFolderCreateRequest> children) {
			if (children == null) {
				return new List<DbSourceFolder>();
			}
			var createdChildren = new List<DbSourceFolder>(children.Count);
			string lastSortKey = null;
			var mapper = Host.SourceFolder;
			foreach (var child in children) {
				var createdChild = SyncUtil.CreateSourceFolderByRequest(mapper, source.SysId, parent, child, RxSortKeyUtil.GetSortKey(lastSortKey, (string)null));
				createdChild.Children = createChildren(source, createdChild, child.Children);
				lastSortKey = createdChild.SortKey;
				createdChildren.Add(createdChild);
			}
			return createdChildren;
		}

		/// <summary>
		/// The only columns SaveServerImportSource changes; the same array is passed for both
		/// property arguments of UpdateImportSource.
		/// </summary>
		private static readonly string[] SourceUpdateProps = new[] { "ServerId", "LastFetch" };

		/// <summary>
		/// site and group to register。
		/// </summary>
		protected void BeginRegisterSite() {
			// The site operation is wrapped in a DelegatingAsyncOperation and made the current
			// operation; the continuation then chooses the next step from the inner operation's
			// status.
			var op = _siteManager.Add(_source);

			var retOp = new DelegatingAsyncOperation<ISiteAccessor>();
			SetCurrentOperation(retOp);
			retOp.AttachCompleted(op, _ => {
				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					_site = op.Result;
					retOp.Succeeded(_site);
					// A site that is returned but not Ready still completes the wrapper
					// successfully, yet the registration is rolled back with
					// SiteUnavailableException.
					if (_site.Status != SiteStatus.Ready) {
						Log.Info("Site is not ready.");
						BeginRollbackRegister(new SiteUnavailableException());
					} else {
						BeginRegisterImportSourceInServer();
					}
					break;
				case AsyncOperationStatus.Faulted:
					retOp.Succeeded(null); // I don't know why but throw exception to Completed-callback.
					LogUtil.Info(Log, op.Error, "RegisterSite failed.");
					BeginRollbackRegister(op.Error);
					break;
				// Cancellation only marks the wrapper canceled; no rollback is queued on this
				// path.
				default:
					retOp.Canceled();
					break;
				}
			});
		}

		protected void BeginRegisterImportSourceInServer() {
			var createRequest = _source.CreateServerCreateRequest();
			var account = CurrentAccount;
			var op = _server.AddImportSource(account, account.ClientServerId, createRequest, Priority);

			var retOp = new DelegatingAsyncOperation<RnImportSource>();
			SetCurrentOperation(retOp);
			retOp.AttachCompleted(op, _ => {
				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					var src = op.Result;
					retOp.Succeeded(src);
					BeginSaveServerImportSource(src);
					break;
				case AsyncOperationStatus.Faulted:
					// The error is first checked for a deleted client, then the local registration
					// is rolled back.
					SyncUtil.TryCheckClientDeleted(CurrentAccount, op.Error);
					retOp.Succeeded(null); // I don't know why but throw exception to Completed-callback.
					LogUtil.Info(Log, op.Error, "RegisterImportSource failed.");
					BeginRollbackRegister(op.Error);
					break;
				default:
					retOp.Canceled();
					break;
				}
			});
		}

		protected void BeginSaveServerImportSource(RnImportSource src) {
			// Wraps the void save in an object-returning delegate so it can go through QueueWrite.
			QueueWrite(() => {
				SaveServerImportSource(src);
				return (object)null;
			}, "BeginSaveServerImportSource", Priority);
		}

		protected virtual void SaveServerImportSource(RnImportSource src) {
			var srcFolder = src.RootFolder;

			DbImportSource source;
			DbSourceFolder folder;
			using (var tx = BeginTransaction()) {
				var sourceDb = Host.ImportSource;
				var folderDb = Host.SourceFolder;
				// The row is re-read inside this transaction rather than reused from
				// RegisterLocal; only ServerId and LastFetch (UTC now) are written.
				source = sourceDb.GetImportSourceById(_source.Id);
				source.ServerId = src.Id;
				source.LastFetch = DateTime.UtcNow;
				sourceDb.UpdateImportSource(source, SourceUpdateProps, SourceUpdateProps);

				// The root folder is updated from the server's root folder in the same
				// transaction, so both the source and its root commit together.
				folder = folderDb.GetSourceFolderById(_source.Root.Id);
				SyncUtil.UpdateServerPropertiesAfterCreateInTx(Host.SourceFolder, folder, srcFolder);
				tx.Commit();
			}
			// Runtime objects are refreshed from the committed rows with an empty list of changed
			// names.
			_source.TryUpdate(source, (ICollection<string>)EmptyArrays<string>.Instance);
			_source.Root.TryUpdate(folder, EmptyArrays<string>.Instance);

			Succeeded(_source);
		}

		/// <summary>
		/// processif there is an error during registration。
		/// </summary>
		protected void BeginRollbackRegister(Exception error) {
			QueueWriteVoid(() => { RollbackRegister(error); }, "RollbackRegister", Priority);
		}

		/// <summary>
		/// Runs as a queued write. It deletes the local source row in its own transaction, removes
		/// the site by device id when one was created, and then fails the logic with the original
		/// error.
		/// </summary>
		protected virtual void RollbackRegister(Exception error) {
			using (var tx = BeginTransaction()) {
				Host.ImportSource.DeleteImportSource(_source.Id);
				tx.Commit();
			}

			if (_site != null) {
				_siteManager.Delete(_site.DeviceId);
			}

			Failed(error);
		}
	}
}
