/*
 * Runs the due delayed tasks one at a time as an idle logic, and finishes with the time of the
 * next scheduled task. NextTask runs as a queued read: it takes the first global task, or once
 * none are left the first ordinary task, and builds a directory-delete or local pixnail-delete
 * logic for it. The child logic's outcome decides the model update: success removes the task,
 * another failure reschedules it through GetNextSchedule or removes it once retries run out, and a
 * busy or cancel result leaves it in place and ends the loop. UpdateModel runs as a queued write
 * in its own transaction and then queues NextTask again, so tasks go through a read, execute and
 * write cycle until none are returned.
 */
using System;
using System.Linq;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Image;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sys.DelayedTasks
{
    public class DelayedTaskExecuteLogic : ModelIdleLogicBase<DateTime?, IBasicLogicHost>
    {
        /// <summary>
        /// Set to true in BeginExecute and turned false the first time no global task is returned;
        /// after that only ordinary tasks are queried in this run.
        /// </summary>
        private bool _global;
        /// <summary>
        /// The task and logic being run, set under lock(this) in NextTask and read again by the
        /// completion handler and by UpdateModel.
        /// </summary>
        private DbDelayedTask _currentTask;
        private DelayedTaskLogicBase _currentLogic;

        /// <summary>
        /// アプリケーション側が実装すべきホストインタフェース
        /// </summary>
        public interface IHost :
            IBasicLogicHost,
            IAsyncCompositeLogicHost,
            LocalPixnailDeleteLogic.IHost,
            DirectoryDeleteLogic.IHost
        {
            /// <summary>
            /// Gives access to the delayed-task table; because IHost also extends both child
            /// logics' host interfaces, NextTask can pass the same object to either of them.
            /// </summary>
            IDelayedTaskMapper DelayedTask { get; }
        }

        public DelayedTaskExecuteLogic(IHost host, TaskPriority priority)
            : base(host, true, priority)
        {
        }

        protected override void BeginExecute()
        {
            // Each run checks global tasks before ordinary ones.
            _global = true;
            BeginNextTask();
        }

        #region NextTask
        protected void BeginNextTask()
        {
            QueueReadVoid(NextTask, "NextTask", Priority);
        }

        protected virtual void NextTask()
        {
            // Returns without completing this logic when CanContinue is false.
            if (!CanContinue())
            {
                return;
            }
            // The constructor accepts only IHost, so this cast matches what was passed in.
            var host = (IHost)Host;
            var db = host.DelayedTask;

            var now = DateTime.UtcNow;

            lock (this)
            {
                _currentTask = null;
                _currentLogic = null;
                if (_global)
                {
                    // Each cycle fetches at most one task, passing the current UTC time and a
                    // limit of 1.
                    _currentTask = db.GetGlobalScheduledDelayedTask(now, 1).FirstOrDefault();
                    if (_currentTask == null)
                    {
                        _global = false;
                    }
                }
                if (_currentTask == null)
                {
                    _currentTask = db.GetScheduledDelayedTask(now, 1).FirstOrDefault();
                }

                if (_currentTask != null)
                {
                    switch (_currentTask.Type)
                    {
                        case DelayedTaskType.DirectoryDelete:
                            _currentLogic = new DirectoryDeleteLogic(host, _currentTask, true, Priority);
                            break;
                        case DelayedTaskType.LocalPixnailDelete:
                            _currentLogic = new LocalPixnailDeleteLogic(host, _currentTask, true, Priority);
                            break;
                        // An unknown type leaves _currentLogic null, which leads to
                        // BeginUpdateModel(null) below and so to the task being deleted.
                        default:
                            Log.Warn("Unknown taskType={0}", _currentTask.Type);
                            break;
                    }
                }
            }

            if (_currentTask == null)
            {
                // With no task left, this logic succeeds with the next schedule the mapper
                // reports, which may be null since the result type is DateTime?.
                Succeeded(db.GetNextSchedule());
            }
            else if (_currentLogic != null)
            {
                // 実行
                var retOp = new DelegatingAsyncOperation<object>();
                // retOp is the current operation while the child logic runs, and the handler below
                // settles it according to the child's status.
                SetCurrentOperation(retOp);
                retOp.AttachCompleted(_currentLogic.ExecuteAsync(), op =>
                {
                    switch (op.Status)
                    {
                        case AsyncOperationStatus.Succeeded:
                            retOp.Succeeded(null);
                            BeginUpdateModel(null);
                            break;
                        case AsyncOperationStatus.Failed:
                            // A busy cancellation fails retOp and skips BeginUpdateModel, so the
                            // task keeps its schedule and retry count and no further task starts
                            // in this run.
                            if(op.Error is CanceledByBusyException)
                            {
                                Log.Debug(
                                    "The task {0} canceled by busy.IsBusy={1}", _currentTask.Type, IsBusy
                                );
                                retOp.Failed(op.Error);
                            }
                            else
                            {
                                if (op.Error is UserException)
                                {
                                    Log.Info("The task {0} failed. cause={1}", _currentTask.Type, op.Error.Message);
                                }
                                else
                                {
                                    Log.Info(op.Error, "The task {0} failed.", _currentTask.Type);
                                }
                                // Any other failure is treated as handled: retOp succeeds and the
                                // error is passed on, so UpdateModel reschedules or drops the
                                // task.
                                retOp.Succeeded(null);
                                BeginUpdateModel(op.Error);
                            }
                            break;
                        default:
                            Log.Info(
                                "The task {0} canceled. IsBusy={1}",
                                _currentTask.Type, IsBusy
                            );
                            // A cancel also skips the model update and the next cycle.
                            retOp.Canceled();
                            break;
                    }
                });
            }
            else
            {
                BeginUpdateModel(null);
            }
        }

        protected void BeginUpdateModel(Exception error)
        {
            QueueWriteVoid(() => UpdateModel(error), "UpdateModel", Priority);
        }

        protected virtual void UpdateModel(Exception error)
        {
            // Runs on the write queue, so the delete or the retry update is done in a write task
            // under one transaction.
            var db = ((IHost)Host).DelayedTask;
            using (var tx = BeginTransaction())
            {
                if (error == null)
                {
                    db.DeleteDelayedTask(_currentTask.SysId);
                }
                else
                {
                    // Example: a task with Retry 0 asks for retry 1, which GetNextSchedule maps to
                    // one minute from now; a Retry of 19 asks for 20, which is past the table and
                    // returns null, so the task is deleted.
                    var next = _currentLogic.GetNextSchedule(_currentTask.Retry + 1);
                    if (!next.HasValue)
                    {
                        Log.Warn(error, "The task {0} failed, and retry exceeded.", _currentTask.Type);
                        db.DeleteDelayedTask(_currentTask.SysId);
                    }
                    else
                    {
                        _currentTask.UpdateRetry(db, next.Value);
                    }
                }
                tx.Commit();
            }
            // Queued after the commit, which keeps the loop going with the next task.
            BeginNextTask();
        }
        #endregion
    }

    /// <summary>
    /// Base for the child logics run by DelayedTaskExecuteLogic, supplying the retry back-off they
    /// share.
    /// </summary>
    public abstract class DelayedTaskLogicBase : ModelIdleLogicBase<object, IBasicLogicHost>
    {
        /// <summary>
        /// Back-off per retry in milliseconds: 1, 5, 10 and 30 minutes, then 1, 3 and 6 hours, then
        /// twelve entries of 12 hours, 19 entries in all.
        /// </summary>
        private static readonly long[] NextExecDelays = new long[]
        {
            (long)TimeSpan.FromMinutes(1).TotalMilliseconds,
            (long)TimeSpan.FromMinutes(5).TotalMilliseconds,
            (long)TimeSpan.FromMinutes(10).TotalMilliseconds,
            (long)TimeSpan.FromMinutes(30).TotalMilliseconds,
            (long)TimeSpan.FromHours(1).TotalMilliseconds,
            (long)TimeSpan.FromHours(3).TotalMilliseconds,
            (long)TimeSpan.FromHours(6).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds,
            (long)TimeSpan.FromHours(12).TotalMilliseconds
        };

        public DelayedTaskLogicBase(IBasicLogicHost host, bool abortIfBusy, TaskPriority priority)
            : base(host, abortIfBusy, priority)
        {
        }

        /// <summary>
        /// リトライ回数から次回実行日時を求める。リトライ上限を超えた場合はnull
        /// </summary>
        public virtual DateTime? GetNextSchedule(int retry)
        {
            // Retries 0 and 1 both use the first entry and retry n uses entry n-1, so retry 2
            // gives 5 minutes and retry 8 gives the first 12-hour entry.
            retry = Math.Max(retry - 1, 0);
            if (retry >= NextExecDelays.Length)
            {
                return null;
            }
            return DateTime.UtcNow.AddMilliseconds(NextExecDelays[retry]);
        }
    }

    /// <summary>
    /// 一時的なローカルピクセイル削除処理。
    /// </summary>
    public class LocalPixnailDeleteLogic : DelayedTaskLogicBase
    {
        public interface IHost :
            IBasicLogicHost,
            IAsyncCompositeLogicHost
        {
            IModelImageAccessor ImageAccessor { get; }
        }

        private readonly DbDelayedTask _task;

        public LocalPixnailDeleteLogic(IHost host, DbDelayedTask task, bool abortIfBusy, TaskPriority priority)
            : base(host, abortIfBusy, priority)
        {
            // Tasks of any other type are rejected at construction, before anything is queued.
            if (task.Type != DelayedTaskType.LocalPixnailDelete)
            {
                throw new ArgumentException("Invalid TaskType=" + task.Type);
            }
            _task = task;
        }

        protected override void BeginExecute()
        {
            var photoRef = new PixnailRef();
            // SearchKey must parse as an integer, since Int32.Parse throws on anything else; Data1
            // supplies the local id.
            photoRef.Id = Int32.Parse(_task.SearchKey); // SysPhotoId
            photoRef.LocalId = _task.Data1;
            var op = ((IHost)Host).ImageAccessor.DeletePixnail(photoRef, Priority);
            SetCurrentOperation(op);
            op.Completed += () =>
            {
                // Only success completes this logic here; the delete op itself is the current
                // operation.
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    Succeeded(null);
                }
            };
        }

        /// <summary>
        /// Minimal ILocalPixnailRef that carries the two values read from the task.
        /// </summary>
        private class PixnailRef : ILocalPixnailRef
        {
            public int Id { get; set; }

            public string LocalId { get; set; }
        }
    }

    /// <summary>
    /// 一時的な物理フォルダ削除の処理。
    /// </summary>
    public class DirectoryDeleteLogic : DelayedTaskLogicBase
    {
        public interface IHost :
            IBasicLogicHost,
            IAsyncCompositeLogicHost
        {
            IRxAsyncOperation<bool> DeleteDirectory(string path, TaskPriority priority);
        }

        private readonly DbDelayedTask _task;

        public DirectoryDeleteLogic(IHost host, DbDelayedTask task, bool abortIfBusy, TaskPriority priority)
            : base(host, abortIfBusy, priority)
        {
            if (task.Type != DelayedTaskType.DirectoryDelete)
            {
                throw new ArgumentException("Invalid TaskType=" + task.Type);
            }
            _task = task;
        }

        protected override void OnBusyChanged()
        {
            base.OnBusyChanged();
            // When the host becomes busy, whatever operation is current is cancelled through
            // SafeCancel; during BeginExecute that is retOp.
            if (IsBusy)
            {
                RxTypeUtil.SafeCancel(CurrentOperation);
            }
        }

        protected override void BeginExecute()
        {
            // A task without a path fails at once with ArgumentNullException, before the host is
            // called.
            if (_task.Data1 == null)
            {
                throw new ArgumentNullException("Data1");
            }

            var retOp = new DelegatingAsyncOperation<object>();
            SetCurrentOperation(retOp);
            // retOp is settled as soon as the host reports, and this logic's own result then
            // follows the flag: false is reported as a CanceledByBusyException, which the executor
            // handles by keeping the task, and true completes it.
            retOp.AttachSucceeded(((IHost)Host).DeleteDirectory(_task.Data1, Priority), deleted =>
            {
                retOp.Succeeded(null);
                if (!deleted)
                {
                    Failed(new CanceledByBusyException());
                    return;
                }
                Succeeded(null);
            });
        }
    }
}
