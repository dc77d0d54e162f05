/*
 * Works through pixnails marked CheckDelete in batches, with one write transaction per batch, and
 * decides what happens to each. A pixnail that no photo references is deleted, and a delayed task
 * is queued to remove its local file. A pixnail whose photos all have valid server ids keeps its
 * row, but its local fields are reset and the same delayed task is queued. Any other pixnail only
 * has its action cleared. Batches are re-queued with a shared cursor until one comes back short,
 * and a busy host can stop the run with CanceledByBusyException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Util;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Photo {
/// <summary>
/// Processes pixnails that have DelayedAction <c>PixnailAction.CheckDelete</c>.
/// </summary>
public class PixnailDelayedActionLogic : ModelIdleLogicBase<int,ISyncLogicHost> {
    /// <summary>
    /// Properties written by the UpdatePixnail call in the delayed-delete branch; the array is
    /// passed as both property lists of that call.
    /// </summary>
    private static readonly string[] PixnailResetProps = {
        "LocalId", "LocalAvailability", "DelayedAction"
    };

    private readonly int _batchSize;
    private readonly IDelayedTaskMapper _taskDb;
    /// <summary>
    /// Counts every pixnail examined across all batches of the run and becomes the success result.
    /// </summary>
    private int _processed;
    /// <summary>
    /// Paging cursor passed by ref to GetPixnailRefsByDelayedAction; reset to null in BeginExecute
    /// so a run starts from the first page, then carried from batch to batch.
    /// </summary>
    private object _cursor;

    public PixnailDelayedActionLogic(ISyncLogicHost host, IDelayedTaskMapper taskDb, bool abortIfBusy, int batchSize,
        TaskPriority priority) : base(host, abortIfBusy, priority)
    {
        // A zero or negative batch size is rejected up front.
        if (batchSize <= 0) {
            throw new ArgumentException("batchSize <= 0");
        }
        _taskDb = taskDb;
        _batchSize = batchSize;
    }

    protected override void BeginExecute() {
        _cursor = null;
        BeginUpdateModel();
    }

    protected void BeginUpdateModel() {
        QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
    }

    protected virtual void UpdateModel() {
        // Checked before every batch; when it is false the method returns without calling
        // Succeeded or Failed.
        if (!CanContinue()) {
            return;
        }

        var aborted = false;
        IList<IPixnailRef> pixnails;
        using(var tx = BeginTransaction()) {
            var pixnailDb = Host.Pixnail;
            var photoDb = Host.Photo;

            // Fetches at most _batchSize pixnails and advances _cursor for the next batch.
            pixnails = pixnailDb.GetPixnailRefsByDelayedAction(PixnailAction.CheckDelete, _batchSize, ref _cursor);
            foreach (var pin in pixnails) {
                // Checked per pixnail; the pixnails handled before the break keep their changes,
                // because the transaction below is still committed.
                if (AbortIfBusy && IsBusy) {
                    aborted = true;
                    break;
                }

                _processed++;
                var photos = photoDb.GetPhotoRefsByPixnailId(pin.Id);
                if (photos.Count == 0) {
                    // No photo references this pixnail, so removal of its local file is queued and
                    // the row is dropped.
                    queueDeleteLocalPixnail(_taskDb, pin);
                    pixnailDb.DeletePixnail(pin.Id);
                } else {
                    var delayedDelete = true;
                    foreach (var photo in photos) {
                        // A single photo without a valid server id cancels the delayed delete for
                        // the whole pixnail.
                        if (!ModelConstants.IsValidServerId(photo.ServerId)) {
                            delayedDelete = false;
                            break;
                        }
                    }

                    if (delayedDelete) {
                        // Clear only local file path to prevent this pixnail from being uploaded again.
                        // Created temp ID to be used instead of ID because local ID cannot be null.
                        var dpin = pixnailDb.GetPixnailById(pin.Id);
                        dpin.LocalId = ModelUtil.NewId();
                        dpin.LocalAvailability = 0;
                        dpin.DelayedAction = PixnailAction.None;
                        pixnailDb.UpdatePixnail(dpin, PixnailResetProps, PixnailResetProps);
                        queueDeleteLocalPixnail(_taskDb, pin);
                    } else {
                        // At least one photo is not yet on the server, so the pixnail stays as it
                        // is and only loses CheckDelete, which keeps it out of later batches.
                        pixnailDb.UpdatePixnailAction(pin.Id, PixnailAction.None);
                    }
                }
            }
            tx.Commit();
        }

        if (aborted) {
            Failed(new CanceledByBusyException());
            return;
        }
        // A short batch means the cursor reached the end, while a full batch queues another
        // UpdateModel. Example: with a batch size of 50 and 120 pending pixnails, the batches hold
        // 50, 50 and 20, and the run succeeds after the third with 120.
        if (pixnails.Count < _batchSize) {
            Succeeded(_processed);
        } else {
            BeginUpdateModel();
        }
    }

    /// <summary>
    /// Queues a LocalPixnailDelete task keyed by the pixnail id in invariant culture, with the
    /// local id in Data1. It returns early if a task with that key already exists, so a second call
    /// for the same pixnail adds nothing.
    /// </summary>
    private void queueDeleteLocalPixnail(IDelayedTaskMapper taskDb, ILocalPixnailRef pixnail) {
        var key = pixnail.Id.ToString(CultureInfo.InvariantCulture);

        if (taskDb.GetDelayedTaskBySearchKey(DelayedTaskType.LocalPixnailDelete, key).Count > 0) {
            return;
        }

        var task = new DbDelayedTask();
        task.Type = DelayedTaskType.LocalPixnailDelete;
        task.SearchKey = key;
        task.Data1 = pixnail.LocalId;
        task.Data2 = null;
        taskDb.CreateDelayedTask(task);
    }
}
}
