/*
 * Reconciles the current client's import sources with the server's list. After the client is
 * checked against the current account, the server list is fetched. A queued write then matches
 * local rows to server sources by ServerId: matched rows get a new LastFetch, and local
 * server-backed sources missing on the server are queued for local deletion. Server sources with
 * no local match are created locally, unless their properties are unreadable or their device id is
 * already taken; those are queued for server deletion. Three chains then run in order: server
 * deletions, local deletions, and a folder sync for each new source. Every chain pops one item at
 * a time from a shared list and goes on past ordinary errors, but stops when the service is
 * unavailable.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync.Folder;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Site;
using Scene.Model.Values;
using Scene.Model.Values.Requests;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scene.Model.Core.Logic.Sync.Source {
	public class ImportSourceSyncServerLogic : ModelLogicBase<object, ISyncLogicHost> {
		private readonly IModelServerSyncAccessor _server;
		private readonly ISiteManager _site;
		private readonly CClient _client;
		/// <summary>
		/// Server sources fetched by BeginFetchSources; read only by UpdateModel.
		/// </summary>
		private IList<RnImportSource> _serverSouces;
		/// <summary>
		/// Runtime sources whose server counterpart no longer exists; consumed by
		/// BeginDeleteLocalSources.
		/// </summary>
		private IList<CImportSource> _localDelete = new List<CImportSource>();
		/// <summary>
		/// Server ids to delete, filled by UpdateModel and createRootFolder and consumed by
		/// BeginDeleteServerSources.
		/// </summary>
		private IList<int> _serverDelete = new List<int>();
		/// <summary>
		/// Runtime sources created in this pass; reversed after creation and consumed by
		/// BeginSyncAddedSources.
		/// </summary>
		private List<CImportSource> _addedSources = new List<CImportSource>();

		public ImportSourceSyncServerLogic(ISyncLogicHost host, IModelServerSyncAccessor server, ISiteManager site, CClient client, TaskPriority priority)
			: base(host, priority) {
			_server = server;
			_site = site;
			_client = client;
		}

		//----------------------------------------------------------------------
		// LogicBase
		//----------------------------------------------------------------------
		protected override void BeginExecute() {
			// The logic only works on the account's own client; any other client fails
			// immediately, before any server call.
			if (_client.Id != CurrentAccount.ClientId) {
				Log.Warn("Not this client. current={0}, input={1}", CurrentAccount.ClientId, _client.Id);
				Failed(new InvalidOperationException("Not this client."));
				return;
			}
			BeginFetchSources();
		}

		protected void BeginFetchSources() {
			var account = CurrentAccount;
			var op = _server.GetImportSources(account, account.ClientServerId, Priority);
			SetCurrentOperation(op);
			// Only a successful fetch continues to the model update; a fault leads only to the
			// client-deleted check.
			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.Succeeded) {
					_serverSouces = op.Result;
					BeginUpdateModel();
				} else if (op.Status == AsyncOperationStatus.Faulted) {
					SyncUtil.TryCheckClientDeleted(CurrentAccount, op.Error);
				}
			};
		}

		protected void BeginUpdateModel() {
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel() {
			var now = DateTime.UtcNow;

			var source = Host.ImportSource;
			var sourceFolder = Host.SourceFolder;
			using (var tx = BeginTransaction()) {
				// Index of server sources by id; if an id repeats, the later entry wins. Entries
				// still here after the local loop are server sources unknown locally.
				var serverIdToSource = new Dictionary<int, RnImportSource>();
				foreach (var src in _serverSouces) {
					serverIdToSource[src.Id] = src;
				}

				var dbSources = source.GetImportSourcesByClientId(_client.Id);
				// Every local source is indexed by device id, including sources not yet on the
				// server, so later server sources can be checked for device collisions.
				var existDevices = new Dictionary<string, DbImportSource>();
				foreach (var dbsrc in dbSources) {
					existDevices[dbsrc.DeviceId] = dbsrc;
					// Sources never registered on the server take no part in id matching but still
					// count for device collisions.
					if (!dbsrc.IsInServer) {
						continue;
					}
					RnImportSource serverSrc;
					if (serverIdToSource.TryGetValue(dbsrc.ServerId, out serverSrc)) {
						serverIdToSource.Remove(dbsrc.ServerId);
						dbsrc.UpdateLastFetch(source, now);
					} else {
						// A local row with no runtime object is left as it is and not queued for
						// deletion.
						var runtimeSource = _client.GetSourceById(dbsrc.SysId);
						if (runtimeSource != null) {
							_localDelete.Add(runtimeSource);
						}
					}
				}
				// New server sources are created in server SortKey order, so _addedSources follows
				// that order.
				foreach (var serverSource in serverIdToSource.Values.OrderBy(s => s.SortKey)) {
					DbImportSource.ClientProperties clientProps = null;
					// A parse exception is ignored and treated like missing properties, so the
					// server source is queued for deletion.
					try {
						clientProps = DbImportSource.LoadClientProperties(serverSource.ClientProperty);
					} catch {
					}
					if (clientProps == null || string.IsNullOrEmpty(clientProps.DeviceId)) {
						Log.Warn("Unsupported clientProperty(source) and delete. serverId={0}, clientProperty={1}", serverSource.Id, serverSource.ClientProperty);
						_serverDelete.Add(serverSource.Id);
						continue;
					}
					// A site type that cannot be parsed becomes SiteType.Unknown and then goes
					// through the IsSupported check like any other type.
					var siteType = RxTypeUtil.ToEnum<SiteType>(clientProps.SiteType, true, SiteType.Unknown);
					// Unsupported site types are skipped without deleting the server copy.
					if (!_site.IsSupported(siteType)) {
						Log.Warn("Unsupported siteType and skip. serverId={0}, clientProperty={1}", serverSource.Id, serverSource.ClientProperty);
						continue;
					}
					DbImportSource exiDb;
					// A server source whose device id is already used locally is treated as a
					// duplicate, and the server copy is deleted.
					if (existDevices.TryGetValue(clientProps.DeviceId, out exiDb)) {
						Log.Warn("ImportSource exists, delete. serverId={0}, deviceId={1}", serverSource.Id, clientProps.DeviceId);
						_serverDelete.Add(serverSource.Id);
						continue;
					}

					var dbSource = new DbImportSource();
					dbSource.ServerId = serverSource.Id;
					dbSource.SiteType = siteType;
					dbSource.ServerType = serverSource.Type;
					dbSource.DeviceId = clientProps.DeviceId;
					dbSource.Path = serverSource.Path;
					dbSource.Caption = serverSource.Name;
					// Caption takes the server's name, while Name is derived from the path by the
					// site manager.
					dbSource.Name = _site.GetNameByPath(siteType, serverSource.Path);
					dbSource.ClientProperty = serverSource.ClientProperty;
					dbSource.ClientId = _client.Id;
					dbSource.SortKey = serverSource.SortKey;
					dbSource.DefaultScan = clientProps.DefaultScan;
					dbSource.LastFetch = now;
					source.CreateImportSource(dbSource);

					var rootFolder = serverSource.RootFolder;
					// When the root folder cannot be built, the new row is removed in the same
					// transaction; createRootFolder has already queued the server id for deletion.
					var dbRootFolder = createRootFolder(sourceFolder, rootFolder, dbSource, now);
					if (dbRootFolder == null) {
						source.DeleteImportSource(dbSource.SysId);
						continue;
					}

					_addedSources.Add(Host.ToRuntime(dbSource, dbRootFolder));
				}
				tx.Commit();
			}

			// Runtime registration happens only after commit, so the client never holds sources
			// whose rows were rolled back.
			foreach (var addedSource in _addedSources) {
				_client.AddSource(addedSource, true);
			}
			// BeginSyncAddedSources pops from the end, so reversing keeps the SortKey order. For
			// example, [A, B, C] becomes [C, B, A], and A is processed first.
			_addedSources.Reverse();

			BeginDeleteServerSources();
		}

		/// <summary>
		/// Builds and inserts the root folder from the server folder. It returns null, and queues
		/// the owning server source for deletion, when the folder's client properties cannot be
		/// parsed. The root has ParentId -1 and "/" for both its relative and device paths.
		/// </summary>
		private DbSourceFolder createRootFolder(ISourceFolderMapper folderDb, RnSourceFolder srvFolder, DbImportSource source, DateTime now) {
			DbSourceFolder.ClientProperties clientProps = null;
			try {
				clientProps = DbSourceFolder.LoadClientProperties(srvFolder.ClientProperty);
			} catch {
			}
			if (clientProps == null) {
				Log.Warn("Unsupported clientProperty(folder) and delete. serverId={0}, clientProperty={1}", source.ServerId, srvFolder.ClientProperty);
				_serverDelete.Add(source.ServerId);
				return null;
			}

			var folder = new DbSourceFolder();
			folder.ScanType = FolderScanType.Auto;
			folder.ServerType = srvFolder.Type;
			folder.SourceId = source.SysId;
			folder.ParentId = -1;
			folder.ServerId = srvFolder.Id;
			folder.RelativePath = "/";
			folder.DevicePath = "/";
			folder.ServerName = srvFolder.FileName;
			folder.Name = srvFolder.Caption;
			folder.SortKey = srvFolder.SortKey;
			folder.ClientProperty = srvFolder.ClientProperty;
			folder.ServerPhotoCount = srvFolder.PhotoCount;
			folder.LastSyncDate = ModelConstants.NullDate;
			folder.LastFetch = now;
			folderDb.CreateSourceFolder(folder);
			return folder;
		}

		protected virtual void BeginDeleteServerSources() {
			// -1 means the list is empty. Ids are taken from the end, so deletions run in reverse
			// of the order they were queued.
			int sourceId = -1;
			lock (_serverDelete) {
				if (_serverDelete.Count > 0) {
					sourceId = _serverDelete[_serverDelete.Count - 1];
					_serverDelete.RemoveAt(_serverDelete.Count - 1);
				}
			}
			if (sourceId == -1) {
				BeginDeleteLocalSources();
				return;
			}

			var account = CurrentAccount;

			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			var op = _server.DeleteImportSource(account, account.ClientServerId, sourceId, Priority);
			retOp.AttachCompleted(op, _ => {
				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					retOp.Succeeded(null);
					Log.Info("ImportSource deleted. serverId={0}", sourceId);
					BeginDeleteServerSources();
					break;
				case AsyncOperationStatus.Faulted:
					// A service-unavailable error fails the wrapper and ends the chain; any other
					// error is logged and the next id is tried.
					if (LogicUtil.IsServiceUnavailable(op.Error, false)) {
						retOp.Failed(op.Error);
						break;
					}
					retOp.Succeeded(null);
					LogUtil.Info(Log, op.Error, "Failed to delete server ImportSource. id={0}", sourceId);
					BeginDeleteServerSources();
					break;
				default:
					retOp.Canceled();
					break;
				}
			});
		}

		protected virtual void BeginDeleteLocalSources() {
			CImportSource source = null;
			lock (_localDelete) {
				if (_localDelete.Count > 0) {
					source = _localDelete[_localDelete.Count - 1];
					_localDelete.RemoveAt(_localDelete.Count - 1);
				}
			}
			if (source == null) {
				BeginSyncAddedSources();
				return;
			}

			var account = CurrentAccount;

			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			// Each local deletion is delegated to ImportSourceDeleteLogic; the same rule applies:
			// stop on service-unavailable, otherwise continue.
			var op = (new ImportSourceDeleteLogic(Host, _server, _site, source, Priority)).ExecuteAsync();
			retOp.AttachCompleted(op, _ => {
				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					retOp.Succeeded(null);
					Log.Info("ImportSource deleted. source={0}", source);
					BeginDeleteLocalSources();
					break;
				case AsyncOperationStatus.Faulted:
					if (LogicUtil.IsServiceUnavailable(op.Error, false)) {
						retOp.Failed(op.Error);
						break;
					}
					retOp.Succeeded(null);
					LogUtil.Info(Log, op.Error, "Failed to delete ImportSource. source={0}", source);
					BeginDeleteLocalSources();
					break;
				default:
					retOp.Canceled();
					break;
				}
			});
		}

		protected virtual void BeginSyncAddedSources() {
			CImportSource source = null;
			lock (_addedSources) {
				if (_addedSources.Count > 0) {
					source = _addedSources[_addedSources.Count - 1];
					_addedSources.RemoveAt(_addedSources.Count - 1);
				}
			}
			// This is the last stage: when the list is empty, the whole sync logic succeeds with a
			// null result.
			if (source == null) {
				Succeeded(null);
				return;
			}

			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			// Applies the server's folder tree to each newly created source, one source at a time,
			// with the same stop-or-continue rule.
			retOp.AttachCompletedVoid(new SourceFolderApplyServerFoldersLogic(Host, _server, _site, source, true, Priority).ExecuteAsync(), op => {
				switch (op.Status) {
				case AsyncOperationStatus.Succeeded:
					retOp.Succeeded(null);
					Log.Info("ImportSource synchronized. source={0}", source);
					BeginSyncAddedSources();
					break;
				case AsyncOperationStatus.Faulted:
					if (LogicUtil.IsServiceUnavailable(op.Error, false)) {
						retOp.Failed(op.Error);
						break;
					}
					retOp.Succeeded(null);
					LogUtil.Info(Log, op.Error, "Failed to synchronize ImportSource. source={0}", source);
					BeginSyncAddedSources();
					break;
				default:
					retOp.Canceled();
					break;
				}
			});
		}
	}
}
