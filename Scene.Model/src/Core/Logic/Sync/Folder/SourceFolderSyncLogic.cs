/*
 * Keeps local source-folder rows and their queued sync rows in step with the server's folder
 * records by creating folders on the server, pushing queued property updates and pushing queued
 * deletes. Each class runs as a chain of steps queued on the host as read or write tasks, with a
 * server call between them, and every step reloads the database row because it may have changed or
 * vanished meanwhile. The Logic classes pick the queued sync rows, mark them Sending and hand them
 * to the Func classes, which make one server request each. On success the Func deletes the sync
 * rows. On failure it either marks them for retry or deletes them when no retry is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Validations;
using Scene.Model.Values;
using Scene.Model.Values.Requests;

namespace Scene.Model.Core.Logic.Sync.Folder
{
	/// <summary>
	/// Sends one queued folder delete to the server, then settles its sync row in a write step:
	/// removed on success, retried or dropped on failure.
	/// </summary>
	public class SourceFolderDeleteServerFunc : ModelLogicBase<bool, ISyncLogicHost>
	{
		private readonly IModelServerSyncAccessor _server;

		private IImportSourceRef _source;

		private DbSyncData _syncData;

		public SourceFolderDeleteServerFunc(ISyncLogicHost host, IModelServerSyncAccessor server,
			IImportSourceRef source, DbSyncData syncData, TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_source = source;
			_syncData = syncData;
		}

		protected override void BeginExecute()
		{
			BeginUpdateServer();
		}

		#region BeginUpdateServer

		/// <summary>
		/// The server folder id is taken from the sync row's DataId, narrowed to int for the call.
		/// </summary>
		protected virtual void BeginUpdateServer()
		{
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			var account = CurrentAccount;
			retOp.AttachCompleted(
				_server.DeleteSourceFolder(account, account.ClientServerId, _source.ServerId,
					(int) _syncData.DataId, Priority),
				op =>
				{
					switch (op.Status)
					{
						case AsyncOperationStatus.Succeeded:
							retOp.Succeeded();
							BeginUpdateServerSucceeded(op.Result);
							break;

						case AsyncOperationStatus.Failed:
							// The tracked operation is completed as succeeded so that the failure
							// is handled by the queued write step, which then ends this logic with
							// Failed.
							retOp.Succeeded();
							// Service-unavailable errors are logged only as a message argument;
							// other errors are passed as the exception so their details are
							// logged.
							if (LogicUtil.IsServiceUnavailable(op.Error))
							{
								Log.Info("DeleteSourceFolder to server failed. ServerId={0}, {1}", _syncData.DataId,
									op.Error);
							}
							else
							{
								Log.Info(op.Error, "DeleteSourceFolder to server failed. ServerId={0}",
									_syncData.DataId);
							}
							BeginUpdateServerFailed(op.Error);
							break;

						// Any status other than success or failure is treated as cancellation.
						default:
							retOp.Canceled();
							break;
					}
				}
				);
		}

		#endregion

		#region BeginUpdateServerSucceeded

		protected void BeginUpdateServerSucceeded(bool deleted)
		{
			QueueWriteVoid(() => UpdateServerSucceeded(deleted), "UpdateServerSucceeded", Priority);
		}

		/// <summary>
		/// The returned flag from the server is passed through as the result after the queued sync
		/// row is removed.
		/// </summary>
		protected virtual void UpdateServerSucceeded(bool deleted)
		{
			using (var tx = BeginTransaction())
			{
				Host.SyncData.DeleteSyncData(_syncData.SysId);
				tx.Commit();
			}
			Succeeded(deleted);
		}

		#endregion

		#region BeginUpdateServerFailed

		protected void BeginUpdateServerFailed(Exception error)
		{
			QueueWriteVoid(() => UpdateServerFailed(error), "UpdateServerFailed", Priority);
		}

		/// <summary>
		/// Runs as a write task, so the sync row is reread inside the transaction rather than
		/// trusting the copy held since construction.
		/// </summary>
		protected virtual void UpdateServerFailed(Exception error)
		{
			using (var tx = BeginTransaction())
			{
				ISyncDataMapper mapper = Host.SyncData;
				var target = mapper.GetSyncDataById(_syncData.SysId);
				// The row may have been removed while the request was in flight; nothing is left
				// to retry, so the transaction is left uncommitted and the error is reported
				// directly.
				if (target == null)
				{
					// Retrying is canceled by other SyncData entries copied.
					Failed(error);
					return;
				}
				// Retries only when both the error kind and the row's own retry allowance permit
				// it; otherwise the row is deleted so it is not sent again.
				if (LogicUtil.CanRetryServer(error) && target.CanRetry)
				{
					target.SendFailed(mapper);
				}
				else
				{
					Log.Warn(error, "UpdateServer failed and retry exceeded. source={0}-{1}, folderId={2}",
						_source.Id, _source.ServerId, target.DataId);
					mapper.DeleteSyncData(_syncData.SysId);
				}
				tx.Commit();
			}
			// The caller sees the original error even when a retry was scheduled.
			Failed(error);
		}

		#endregion
	}

	/// <summary>
	/// Registers a local folder on the server, creating its parent first when needed, and stores
	/// the server's identity on the local row.
	/// </summary>
	public class SourceFolderCreateServerLogic : ModelLogicBase<DbSourceFolder, ISyncLogicHost>
	{
		public interface IHost : ISyncLogicHost
		{
			IRxAsyncOperation CreateSourceFolderInServer(CSourceFolder folder, TaskPriority priority);
		}

		private readonly IModelServerSyncAccessor _server;
		private readonly CSourceFolder _folder;
		/// <summary>
		/// Server record returned by AddSourceFolder; set in the callback and read by the later
		/// UpdateModel write step.
		/// </summary>
		private RnSourceFolder _serverFolder;
		/// <summary>
		/// Forbidden error kept for reuse as the failure result if no matching server folder can be
		/// adopted.
		/// </summary>
		private Exception _folderAlreadyExistsError;

		public SourceFolderCreateServerLogic(IHost host,
			IModelServerSyncAccessor server, CSourceFolder folder, TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_folder = folder;
		}

		protected override void BeginExecute()
		{
			if (_folder.IsInServer)
			{
				// skip if folder is already registered
				Succeeded((DbSourceFolder) _folder.ToDb().Clone());
			}
			else
			{
				// create parent to create child
				if (!_folder.Parent.IsInServer)
				{
					// The host is asked to create the parent first because the server call needs
					// the parent's server id; only a successful parent creation continues this
					// chain.
					IRxAsyncOperation op = ((IHost) Host).CreateSourceFolderInServer(_folder.Parent, Priority);
					SetCurrentOperation(op);
					op.Completed += () =>
					{
						if (op.Status == AsyncOperationStatus.Succeeded)
						{
							if (IsCanceling)
							{
								Canceled();
							}
							else
							{
								BeginUpdateServer();
							}
						}
					};
					return;
				}

				BeginUpdateServer();
			}
		}

		#region BeginUpdateServer

		protected void BeginUpdateServer()
		{
			QueueReadVoid(UpdateServer, "UpdateServer", Priority);
		}

		/// <summary>
		/// Runs as a read task; the folder is reread because another run may already have
		/// registered it.
		/// </summary>
		protected virtual void UpdateServer()
		{
			ISourceFolderMapper mapper = Host.SourceFolder;
			DbSourceFolder dbFolder = mapper.GetSourceFolderById(_folder.Id);
			if (dbFolder == null)
			{
				Failed(new ModelDeletedException());
				return;
			}
			if (dbFolder.IsInServer)
			{
				// done already
				Succeeded(dbFolder);
				return;
			}
			// both of this and DB object are not serverId set
			CSourceFolder parent = _folder.Parent;
			int parentServerId;
			// After the host creates the parent, the in-memory parent may still lack its server
			// id, so the id is read from the parent's database row instead.
			if (parent.IsInServer)
			{
				parentServerId = parent.ServerId;
			}
			else
			{
				parentServerId = mapper.GetSourceFolderById(parent.Id).ServerId;
			}
			var account = CurrentAccount;
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			retOp.AttachCompleted(
				_server.AddSourceFolder(account, account.ClientServerId, _folder.Source.ServerId, parentServerId,
					_folder.CreateServerCreateRequest(), Priority),
				op =>
				{
					switch (op.Status)
					{
						case AsyncOperationStatus.Succeeded:
							retOp.Succeeded();
							_serverFolder = op.Result;
							BeginUpdateModel();
							break;

						case AsyncOperationStatus.Failed:
							// Forbidden is taken to mean the name is already registered on the
							// server, so the code looks for that existing record instead of
							// failing.
							if (ServerException.GetErrorType(op.Error) == ServerErrorType.Forbidden)
							{
								retOp.Succeeded();
								// Another run may have completed registration while this request
								// was in flight.
								if (_folder.IsInServer)
								{
									// already done (causes of conflict)
									retOp.Succeeded();
									Succeeded((DbSourceFolder) _folder.ToDb().Clone());
									break;
								}
								SyncUtil.SyncInfo("FolderCreateServer", _folder, "server return Forbidden");
								BeginHandleRegisteredByOther(op.Error);
							}
							else
							{
								// Other errors fail the tracked operation directly without a write
								// step.
								retOp.Failed(op.Error);
							}
							break;

						default:
							retOp.Canceled();
							break;
					}
				}
				);
		}

		#endregion

		#region BeginUpdateModel

		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		/// <summary>
		/// Writes the new server identity onto the reread local row and commits before reporting
		/// success with that row.
		/// </summary>
		protected virtual void UpdateModel()
		{
			DbSourceFolder syncData;
			var serverFolder = _serverFolder;
			using (ITransaction tx = BeginTransaction())
			{
				ISourceFolderMapper mapper = Host.SourceFolder;
				syncData = mapper.GetSourceFolderById(_folder.Id);
				if (syncData == null)
				{
					Failed(new ModelDeletedException());
					return;
				}
				SyncUtil.UpdateServerPropertiesAfterCreateInTx(mapper, syncData, serverFolder);
				tx.Commit();
			}
			SyncUtil.SyncInfo("FolderCreateServer", _folder, "created. id={0}.", _folder.Id);
			Succeeded(syncData);
		}

		#endregion

		#region BeginHandleRegisteredByOther

		/// <summary>
		/// Stored atomically because the error is produced in a server callback and read later by
		/// queued steps.
		/// </summary>
		protected void BeginHandleRegisteredByOther(Exception error)
		{
			Interlocked.Exchange(ref _folderAlreadyExistsError, error);
			QueueReadVoid(HandleRegisteredByOther, "HandleRegisteredByOther", Priority, 500);
		}

		/// <summary>
		/// Lists the parent's children on the server and adopts the one whose file name equals this
		/// folder's server name.
		/// </summary>
		protected virtual void HandleRegisteredByOther()
		{
			var source = Host.SourceFolder.GetSourceFolderById(_folder.Id);
			if (source == null)
			{
				Failed(new ModelDeletedException());
				return;
			}
			if (source.IsInServer)
			{
				Succeeded(source);
				return;
			}
			var account = CurrentAccount;
			var op = _server.GetSourceFolders(account, account.ClientServerId, _folder.Source.ServerId,
				_folder.Parent.ServerId, Priority);
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					foreach (RnSourceFolder server in op.Result)
					{
						// Ordinal comparison, so names differing only in case, such as "Photos"
						// and "photos", do not match.
						if (string.Equals(server.FileName, _folder.ServerName, StringComparison.Ordinal))
						{
							BeginSetCurrentServerId(server);
							return;
						}
					}
					// Builds the child-name list for the log, for example children a and b give
					// "[a],[b]".
					var existsNames = new StringBuilder();
					foreach (RnSourceFolder server in op.Result)
					{
						if (existsNames.Length > 0)
						{
							existsNames.Append(",");
						}
						existsNames.Append('[').Append(server.FileName).Append(']');
					}
					SyncUtil.SyncInfo("FolderCreateServer", _folder,
						"serverName doesn't match. id={0}, serverName={1}, children={2}.",
						_folder.Id, _folder.ServerName, existsNames);
					// No matching child, so the stored Forbidden error becomes the result.
					Failed(_folderAlreadyExistsError);
				}
			};
		}

		#endregion

		#region BeginSetCurrentServerId

		protected void BeginSetCurrentServerId(RnSourceFolder server)
		{
			QueueWriteVoid(() => SetCurrentServerId(server), "SetCurrentServerId", Priority);
		}

		/// <summary>
		/// Binds the local row to an existing server folder found by name, within a write
		/// transaction.
		/// </summary>
		protected virtual void SetCurrentServerId(RnSourceFolder server)
		{
			DbSourceFolder target;
			using (var tx = BeginTransaction())
			{
				ISourceFolderMapper mapper = Host.SourceFolder;
				target = mapper.GetSourceFolderById(_folder.Id);
				if (target == null)
				{
					Failed(new ModelDeletedException());
					return;
				}
				if (target.IsInServer)
				{
					Succeeded(target);
					return;
				}
				// If other exists in the server, throw conflict error.
				var dupliated = mapper.GetSourceFolderByServerId(_folder.Source.ServerId, server.Id);
				if (dupliated != null)
				{
					Log.Warn("Source folder with different path. local={0}, server={1}:{2}, current={3}",
						_folder.DebugName, server.Id, server.FileName, dupliated.DevicePath);
					Failed(_folderAlreadyExistsError);
					return;
				}
				SyncUtil.UpdateServerPropertiesAfterCreateInTx(mapper, target, server);
				tx.Commit();
			}
			SyncUtil.SyncInfo("FolderCreateServer", _folder, "created. id={0}.", _folder.Id);
			Succeeded(target);
		}

		#endregion
	}

	/// <summary>
	/// Sends all queued update rows of one folder as a single merged server request and then clears
	/// or retries those rows.
	/// </summary>
	public class SourceFolderUpdateServerFunc : ModelLogicBase<DbSourceFolder, ISyncLogicHost>
	{
		private readonly ISourceFolderRef _folder;
		private readonly IImportSourceRef _source;
		private readonly IModelServerSyncAccessor _server;

		private IList<DbSyncData> _syncDatas;

		public SourceFolderUpdateServerFunc(ISyncLogicHost host, IModelServerSyncAccessor server,
			IImportSourceRef source, ISourceFolderRef folder, IList<DbSyncData> sortedList, TaskPriority priority)
			: base(host, priority)
		{
			// At least one sync row is required; the merge below starts from the first entry.
			if (sortedList.IsNullOrEmpty())
			{
				throw new ArgumentException("IList<DbSyncData> is empty.");
			}
			_server = server;
			_source = source;
			_folder = folder;
			_syncDatas = sortedList;
		}

		protected override void BeginExecute()
		{
			BeginUpdateServer();
		}
		
		#region BeginUpdateServer

		protected virtual void BeginUpdateServer()
		{
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			var account = CurrentAccount;
			// Combine SyncData entries to single request
			DbSyncData.SourceFolderUpdateData requestData = null;
			// Entries are merged in list order into the first one's data, for example rows A, B
			// and C become A merged with B and then with C.
			foreach (DbSyncData target in _syncDatas)
			{
				DbSyncData.SourceFolderUpdateData data = DbSyncData.SourceFolderUpdateData.Deserialize(target.Data);
				if (requestData == null)
				{
					requestData = data;
				}
				else
				{
					requestData.Merge(data);
				}
			}
			retOp.AttachCompleted(
				_server.UpdateSourceFolder(account, account.ClientServerId, _source.ServerId,
					_folder.ServerId, requestData.CreateRequest(), Priority),
				op =>
				{
					switch (op.Status)
					{
						case AsyncOperationStatus.Succeeded:
							retOp.Succeeded();
							BeginUpdateServerSucceeded(op.Result);
							break;

						case AsyncOperationStatus.Failed:
							// As in the delete function, the failure is finished by the queued
							// write step rather than by the tracked operation.
							retOp.Succeeded();
							if (LogicUtil.IsServiceUnavailable(op.Error))
							{
								Log.Info("UpdateSourceFolder to server failed. Id={0}-{1}, {2}", _folder.Id,
									_folder.ServerId, op.Error);
							}
							else
							{
								Log.Info(op.Error, "UpdateSourceFolder to server failed. Id={0}-{1}", _folder.Id,
									_folder.ServerId);
							}
							BeginUpdateServerFailed(op.Error);
							break;

						default:
							retOp.Canceled();
							break;
					}
				}
				);
		}

		#endregion

		#region BeginUpdateServerSucceeded

		protected void BeginUpdateServerSucceeded(RnSourceFolder result)
		{
			QueueWriteVoid(() => UpdateServerSucceeded(result), "UpdateServerSucceeded", Priority);
		}

		/// <summary>
		/// All merged sync rows are deleted and the folder's last-fetch time is set to the current
		/// UTC time in the same transaction.
		/// </summary>
		protected virtual void UpdateServerSucceeded(RnSourceFolder result)
		{
			DbSourceFolder syncData;
			using (var tx = BeginTransaction())
			{
				ISyncDataMapper dataMapper = Host.SyncData;
				foreach (DbSyncData target in _syncDatas)
				{
					dataMapper.DeleteSyncData(target.SysId);
				}
				ISourceFolderMapper folderMapper = Host.SourceFolder;
				syncData = folderMapper.GetSourceFolderById(_folder.Id);
				if (syncData == null)
				{
					Failed(new ModelDeletedException());
					return;
				}
				syncData.UpdateLastFetch(folderMapper, DateTime.UtcNow);
				tx.Commit();
			}
			Succeeded(syncData);
		}

		#endregion

		#region BeginUpdateServerFailed

		protected void BeginUpdateServerFailed(Exception error)
		{
			QueueWriteVoid(() => UpdateServerFailed(error), "UpdateServerFailed", Priority);
		}

		/// <summary>
		/// Each row is reread and handled on its own, because some may already be gone or have used
		/// up their retries.
		/// </summary>
		protected virtual void UpdateServerFailed(Exception error)
		{
			using (var tx = BeginTransaction())
			{
				var dbDataMapper = Host.SyncData;
				foreach (DbSyncData target in _syncDatas)
				{
					DbSyncData data = dbDataMapper.GetSyncDataById(target.SysId);
					if (data != null)
					{
						if (LogicUtil.CanRetryServer(error) && data.CanRetry)
						{
							data.SendFailed(dbDataMapper);
						}
						else
						{
							Log.Warn(error, "UpdateServer failed and retry exceeded. id={0}-{1}", _folder.Id,
								_folder.ServerId);
							dbDataMapper.DeleteSyncData(data.SysId);
						}
					}
				}
				tx.Commit();
			}
			// A NotFound reply is wrapped as a server-side folder deletion so callers can tell
			// that case apart.
			if (ServerException.GetErrorType(error) == ServerErrorType.NotFound)
			{
				error = ServerSourceFolderDeletedException.Wrap(error);
			}
			Failed(error);
		}

		#endregion
	}

	/// <summary>
	/// Delete and update db and server.
	/// </summary>
	public class SourceFolderUpdateServerLogic : ModelLogicBase<CSourceFolder, ISyncLogicHost>
	{
		private readonly IModelServerSyncAccessor _server;

		private readonly CSourceFolder _folder;

		private IList<DbSyncData> _targets;

		public SourceFolderUpdateServerLogic(ISyncLogicHost host, IModelServerSyncAccessor server,
			CSourceFolder folder, TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_folder = folder;
		}

		/// <summary>
		/// Collects the folder's pending update rows and passes them to
		/// SourceFolderUpdateServerFunc in one request.
		/// </summary>
		protected override void BeginExecute()
		{
			BeginGetTarget();
		}

		protected void BeginGetTarget()
		{
			QueueWriteVoid(GetTarget, "GetTarget", Priority);
		}

		/// <summary>
		/// Runs as a write task, so cancellation and disposal are checked inside the transaction
		/// before any row changes.
		/// </summary>
		protected virtual void GetTarget()
		{
			using (ITransaction tx = BeginTransaction())
			{
				if (IsCanceling)
				{
					Canceled();
					return;
				}
				if (_folder.IsDisposed)
				{
					Failed(new ModelDeletedException());
					return;
				}
				ISyncDataMapper dataMapper = Host.SyncData;
				_targets = dataMapper.GetSyncDataByOperationDataId(SyncGroupType.SourceFolder, _folder.Id,
					SyncOperationType.SourceFolderUpdate, _folder.Id);
				// With nothing queued, the folder is reported as already up to date.
				if (_targets.Count == 0)
				{
					Succeeded(_folder);
					return;
				}
				// change status before sending to server
				foreach (DbSyncData target in _targets)
				{
					target.UpdateStatus(dataMapper, SyncOperationStatus.Sending);
				}
				tx.Commit();
			}
			BeginUpdateServer();
		}

		#region BeginUpdateServer

		protected virtual void BeginUpdateServer()
		{
			IRxAsyncOperation<DbSourceFolder> op =
				new SourceFolderUpdateServerFunc(Host, _server, _folder.Source, _folder, _targets, Priority).ExecuteAsync();
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				// Only success completes this logic here; failure and retry bookkeeping are left
				// to the function it runs.
				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					Succeeded(_folder);
				}
			};
		}

		#endregion
	}

	/// <summary>
	/// Sends every queued folder delete of one import source, one at a time, and returns how many
	/// the server accepted.
	/// </summary>
	public class SourceFolderDeleteServerLogic : ModelLogicBase<int, ISyncLogicHost>
	{
		private readonly IModelServerSyncAccessor _server;

		private readonly CImportSource _source;

		// Created on first call of NextTarget
		private IList<long> _targetIds;
		/// <summary>
		/// Count of deletes that succeeded, returned as the result once the id list is exhausted.
		/// </summary>
		private int _deleted;

		/// <summary>
		/// Sync row currently being sent; set by NextTarget and read by BeginUpdateServer.
		/// </summary>
		private DbSyncData _current;

		public SourceFolderDeleteServerLogic(ISyncLogicHost host, IModelServerSyncAccessor server, CImportSource source,
			TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_source = source;
		}

		protected override void BeginExecute()
		{
			BeginNextTarget();
		}

		protected void BeginNextTarget()
		{
			QueueWriteVoid(NextTarget, "NextTarget", Priority);
		}

		protected virtual void NextTarget()
		{
			using (ITransaction tx = BeginTransaction())
			{
				if (IsCanceling)
				{
					Canceled();
					return;
				}
				if (_source.IsDisposed)
				{
					Failed(new ModelDeletedException());
					return;
				}
				ISyncDataMapper dataMapper = Host.SyncData;
				// The id list is kept between steps, so each id is tried at most once per run.
				if (_targetIds == null)
				{
					_targetIds = dataMapper.GetSyncDataIdsByOperation(SyncGroupType.ImportSource, _source.Id,
						SyncOperationType.SourceFolderDelete);
				}
				do
				{
					if (_targetIds.Count == 0)
					{
						Succeeded(_deleted);
						return;
					}
					// Ids are taken from the end, so a list of 10, 11, 12 is sent as 12, then 11,
					// then 10; ids whose row no longer exists are skipped.
					int targetIndex = _targetIds.Count - 1;
					long targetId = _targetIds[targetIndex];
					_targetIds.RemoveAt(targetIndex);
					// next target maybe copied by delete&update folders logc.
					_current = dataMapper.GetSyncDataById(targetId);
				} while (_current == null);
				// change status before sending to server
				_current.UpdateStatus(dataMapper, SyncOperationStatus.Sending);
				tx.Commit();
			}
			// Called after the commit so the Sending status is stored before the request goes out.
			BeginUpdateServer();
		}

		#region BeginUpdateServer

		protected virtual void BeginUpdateServer()
		{
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);
			retOp.AttachCompleted(
				new SourceFolderDeleteServerFunc(Host, _server, _source, _current, Priority).ExecuteAsync(),
				op =>
				{
					switch (op.Status)
					{
						case AsyncOperationStatus.Succeeded:
							retOp.Succeeded();
							_deleted++;
							BeginNextTarget();
							break;

						case AsyncOperationStatus.Failed:
							// Service-unavailable stops the whole run, while other failures move
							// on to the next row, whose retry state the function has already
							// recorded.
							if (LogicUtil.IsServiceUnavailable(op.Error))
							{
								retOp.Failed(op.Error);
							}
							else
							{
								retOp.Succeeded();
								BeginNextTarget();
							}
							break;

						default:
							retOp.Canceled();
							break;
					}
				}
				);
		}

		#endregion
	}

	/// <summary>
	/// Applies a folder update locally, queues the server-facing part as a sync row and tries to
	/// send it at once.
	/// </summary>
	public class SourceFolderUpdateLogic : ModelLogicBase<DbSourceFolder, ISyncLogicHost>
	{
		private readonly int _folderId;
		private readonly IModelServerSyncAccessor _server;
		private readonly SourceFolderUpdateRequest _request;

		private DbSyncData _syncData;
		private DbSourceFolder _folder;

		public SourceFolderUpdateLogic(ISyncLogicHost host,
			IModelServerSyncAccessor server, int folderId, SourceFolderUpdateRequest request,
			TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_request = request;
			_folderId = folderId;
		}

		protected override void BeginExecute()
		{
			BeginUpdateModel();
		}

		#region BeginUpdateModel

		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		/// <summary>
		/// Local properties change only the local row; the caption and client properties are also
		/// placed in the sync data for the server.
		/// </summary>
		protected virtual void UpdateModel()
		{
			DbSyncData.SourceFolderUpdateData data;
			IImportSourceRef source = null;
			using (ITransaction tx = BeginTransaction())
			{
				ISourceFolderMapper folderMapper = Host.SourceFolder;
				ISyncDataMapper dataMapper = Host.SyncData;
				_folder = folderMapper.GetSourceFolderById(_folderId);
				if (_folder == null)
				{
					Failed(new ModelDeletedException());
					return;
				}
				data = new DbSyncData.SourceFolderUpdateData();
				if (_request.IsCaptionSet)
				{
					// update in server
					var name = (string) SourceFolderValidation.Model.Name.Validate(_request.Caption);
					// A null validated name is sent as an empty string, while the local row
					// receives the name as validated.
					data.Name = name ?? string.Empty;
					// update name only in RN (path name may not be changed)
					_folder.UpdateName(folderMapper, name);
				}
				if (_request.LocalProperties != null)
				{
					_folder.UpdateLocalProperties(folderMapper, _request.LocalProperties);
				}
				if (_request.ClientProperties != null)
				{
					_folder.UpdateClientProperties(folderMapper, _request.ClientProperties);
					data.ClientProperty = _folder.ClientProperty;
				}
				// A null result means nothing needs sending to the server.
				_syncData = SyncUtil.UpdateSyncData(folderMapper, dataMapper, _folder, data, true);
				if (_syncData != null)
				{
					// get source reference in the same transaction to avoid confliction with source updating.
					// If confliction occurs, SyncData may be copied to other source operation.
					source = Host.ImportSource.GetImportSourceRefById(_folder.SourceId);
					// Without a source record the queued row cannot be sent, so it is removed and
					// the update completes locally only.
					if (source == null)
					{
						dataMapper.DeleteSyncData(_syncData.SysId);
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
				// done
				Succeeded(_folder);
			}
		}

		#endregion

		#region BeginUpdateServer

		/// <summary>
		/// Sends just this update's sync row through SourceFolderUpdateServerFunc.
		/// </summary>
		protected virtual void BeginUpdateServer(IImportSourceRef source)
		{
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation(retOp);

			var account = CurrentAccount;
			DbSyncData.SourceFolderUpdateData data = DbSyncData.SourceFolderUpdateData.Deserialize(_syncData.Data);
			retOp.AttachCompleted(
				new SourceFolderUpdateServerFunc(Host, _server, source, _folder,
					new[] {_syncData}, Priority).ExecuteAsync(),
				op =>
				{
					// Any outcome counts as success because the local change is already committed;
					// the server's folder row is returned when the send succeeds, otherwise the
					// local row.
					retOp.Succeeded();
					Succeeded(op.Status == AsyncOperationStatus.Succeeded ? op.Result : _folder);
				});
		}

		#endregion
	}
}
