/*
 * Sends a source folder's pending photo deletions to the server in batches of up to 100 queued
 * sync records. NextTarget reads the next batch after _lastSysId, marks it Sending and commits,
 * then BeginUpdateServer calls the server with the records' data ids. On success the records are
 * deleted and the next batch follows at once. On failure each record is either kept for a later
 * retry or dropped. The logic then stops for a deleted folder or an unavailable service, and
 * otherwise moves on. The result is the number of records removed after successful server calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Server;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Photo
{
    public class SourcePhotoDeleteServerLogic : ModelLogicBase<int, ISyncLogicHost>
    {
        private readonly IModelServerSyncAccessor _server;

        private readonly CSourceFolder _folder;

        private readonly int _batchSize = 100;

        /// <summary>
        /// SysId of the last record in the previous batch, passed to the query for the next batch;
        /// -1 before the first batch.
        /// </summary>
        private long _lastSysId = -1;

        /// <summary>
        /// Records removed after successful server calls; this is the logic's result.
        /// </summary>
        private int _deleted;

        /// <summary>
        /// Current batch, shared by the server call and both follow-up steps.
        /// </summary>
        private IList<DbSyncData> _targets;

        public SourcePhotoDeleteServerLogic(ISyncLogicHost host, IModelServerSyncAccessor server, CSourceFolder folder, TaskPriority priority) : base(host, priority)
        {
            _server = server;
            _folder = folder;
        }

        protected override void BeginExecute()
        {
            BeginNextTarget();
        }

        protected void BeginNextTarget()
        {
            QueueWriteVoid(NextTarget, "NextTarget", Priority);
        }

        /// <summary>
        /// The checks run inside the transaction, and returning there disposes it without a commit.
        /// </summary>
        protected virtual void NextTarget()
        {
            using (var t = BeginTransaction())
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

                var syncDataMapper = Host.SyncData;
                _targets = syncDataMapper.GetSyncDataByOperation(SyncGroupType.SourceFolder, _folder.Id, SyncOperationType.SourcePhotoDelete, _lastSysId, _batchSize);

                // No records are left. The count is logged at info level only when something was
                // deleted, then the logic finishes with the total.
                if (_targets.Count == 0)
                {
                    if (_deleted > 0)
                    {
                        SyncUtil.SyncInfo("DeletePhoto", _folder, "{0} deleted.", _deleted);
                    } else
                    {
                        SyncUtil.SyncDebug("DeletePhoto", _folder, "{0} deleted.", _deleted);
                    }
                    Succeeded(_deleted);
                    return;
                }

                foreach (var i in _targets)
                {
                    // Records are marked Sending and committed before the server call is made.
                    i.UpdateStatus(syncDataMapper, SyncOperationStatus.Sending);
                }
                _lastSysId = _targets[_targets.Count - 1].SysId;
                t.Commit();
            }
            BeginUpdateServer();
        }

        protected virtual void BeginUpdateServer()
        {
            // Wraps the server call as the current operation. It succeeds on both server success
            // and server failure, because the failure is handled by UpdateServerFailed; any other
            // status cancels it.
            DelegatingAsyncOperation<object> retOp = new DelegatingAsyncOperation<object>();
            SetCurrentOperation(retOp);

            // サーバー上の画像を削除
            CAccount account = CurrentAccount;
            // Each record's DataId, cast to int, is the server id sent for deletion.
            IEnumerable<int> serverIds = _targets.Select(sd => (int)sd.DataId);
            retOp.AttachCompletedVoid(
                _server.DeleteSourcePhotos(account, account.ClientServerId, _folder.Source.ServerId, _folder.ServerId, serverIds, Priority),
                op =>
                {
                    switch (op.Status)
                    {
                        case AsyncOperationStatus.Succeeded:
                            retOp.Succeeded(null);
                            BeginUpdateServerSucceeded();
                            break;
                        case AsyncOperationStatus.Failed:
                            retOp.Succeeded(null);
                            // Service-unavailable errors are logged without the list of ids.
                            if (LogicUtil.IsServiceUnavailable(op.Error, false))
                            {
                                Log.Info("DeleteSourcePhoto to server failed. {0}", op.Error);
                            } else {
                                LogUtil.Info(Log, op.Error, "DeleteSourcePhoto to server failed. ServerId={0}", (object)RxStringUtil.Join(_targets.Select(sd => (int)sd.DataId), ","));
                            }
                            BeginUpdateServerFailed(op.Error);
                            break;
                        default:
                            retOp.Canceled();
                            break;
                    }
                });
        }

        protected void BeginUpdateServerSucceeded()
        {
            QueueWriteVoid(UpdateServerSucceeded, "UpdateServerSucceeded", Priority);
        }

        protected virtual void UpdateServerSucceeded()
        {
            using (var t = BeginTransaction())
            {
                var syncDataMapper = Host.SyncData;
                foreach (var i in _targets)
                {
                    syncDataMapper.DeleteSyncData(i.SysId);
                }
                t.Commit();
            }
            _deleted += _targets.Count;
            SyncUtil.SyncDebug("DeletePhoto-Deleted", _folder, "{0} photos.", _targets.Count);
            // Called directly rather than queued, so the next batch runs within this same queued
            // write.
            NextTarget();
        }

        protected void BeginUpdateServerFailed(Exception error)
        {
            QueueWriteVoid(() => UpdateServerFailed(error), "UpdateServerFailed", Priority);
        }

        /// <summary>
        /// Reloads each record, because sync may have changed it since the batch was read.
        /// </summary>
        protected virtual void UpdateServerFailed(Exception error)
        {
            using (var t = BeginTransaction())
            {
                var syncDataMapper = Host.SyncData;
                foreach (var i in _targets)
                {
                    // _targetsをDBから再取得（同期が回されているので変更されているかもしれない）
                    var syncData = syncDataMapper.GetSyncDataById(i.SysId);
                    // A record already gone was removed by another pass and is skipped.
                    if (syncData == null)
                        continue;

                    // DBを更新
                    if (LogicUtil.CanRetryServer(error) && syncData.CanRetry)
                    {
                        // A retryable error on a record that can still retry is logged, and the
                        // record is kept through SendFailed. Otherwise the record is deleted and
                        // that deletion is not sent again.
                        LogUtil.Warn(Log, error, "UpdateServer failed and retry exceeded. folder={0}, ServerId={1}", _folder.DebugName, syncData.DataId);
                        syncData.SendFailed(syncDataMapper);
                    } else {
                        syncDataMapper.DeleteSyncData(syncData.SysId);
                    }
                }
                t.Commit();
            }
            // A NotFound server error is wrapped as a deleted source folder. That, like an
            // unavailable service, ends the logic with Failed, while any other error moves on to
            // the next batch.
            if(ServerException.GetErrorType(error) == ServerErrorType.NotFound){
                error = ServerSourceFolderDeletedException.Wrap(error);
            }
            if (error is ServerSourceFolderDeletedException || LogicUtil.IsServiceUnavailable(error, false))
            {
                Failed(error);
            } else {
                NextTarget(); // continue when failed
            }
        }
    }
}
