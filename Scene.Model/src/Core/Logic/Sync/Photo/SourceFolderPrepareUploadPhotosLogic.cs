/*
 * Gets a source folder ready for upload and then runs server-side photo deletion for it. A folder
 * not yet on the server with no photos waiting succeeds at once with 0. A folder not on the server
 * with waiting photos is created through the host, and a folder already on the server is updated
 * through SourceFolderUpdateServerLogic. After either succeeds, SourcePhotoDeleteServerLogic runs
 * and its result becomes this logic's result; each step starts the next only on success.
 */
using Zalritia.Common;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync.Folder;
using Scene.Model.Server;

namespace Scene.Model.Core.Logic.Sync.Photo {
/// <summary>
/// Prepares photo folder for upload. If folder is not in server and has photos waiting for upload, it creates
/// folder in server; if folder is in server, it updates it. Then it runs photo deletion in server for the folder.
/// </summary>
public class SourceFolderPrepareUploadPhotosLogic : ModelLogicBase<int, ISyncLogicHost> {
    private readonly IModelServerSyncAccessor _server;
    private readonly CSourceFolder _folder;

    /// <summary>
    /// The host contract adds folder creation; the constructor requires this type, which lets
    /// BeginCreateFolder cast Host back to it.
    /// </summary>
    public interface IHost : ISyncLogicHost, IBasicLogicHost, IAsyncCompositeLogicHost {
        IRxAsyncOperation CreateSourceFolderInServer(CSourceFolder folder, TaskPriority priority);
    }

    public SourceFolderPrepareUploadPhotosLogic(IHost host, IModelServerSyncAccessor server, CSourceFolder folder,
            TaskPriority priority) : base(host, priority) {
        _server = server;
        _folder = folder;
    }

    protected override void BeginExecute() {
        if (!_folder.IsInServer) {
            // With nothing waiting for upload, no server work is done and the deletion step is
            // skipped as well.
            if (_folder.PhotoStatistics.WaitUpload == 0) {
                Succeeded(0);
            } else {
                BeginCreateFolder();
            }
        } else {
            BeginUpdateFolder();
        }
    }

    protected virtual void BeginCreateFolder() {
        var op = ((IHost)Host).CreateSourceFolderInServer(_folder, Priority);
        SetCurrentOperation(op);
        op.Completed += () => {
            if (op.Status == AsyncOperationStatus.Succeeded) {
                BeginDeletePhotos();
            }
        };
    }

    protected virtual void BeginUpdateFolder() {
        // Runs the folder update as a child logic whose operation becomes the current one.
        var updateOp = new SourceFolderUpdateServerLogic(Host, _server, _folder, Priority).ExecuteAsync();
        SetCurrentOperation(updateOp);
        updateOp.Completed += () => {
            if (updateOp.Status == AsyncOperationStatus.Succeeded) {
                BeginDeletePhotos();
            }
        };
    }

    protected virtual void BeginDeletePhotos() {
        var deleteOp = new SourcePhotoDeleteServerLogic(Host, _server, _folder, Priority).ExecuteAsync();
        SetCurrentOperation(deleteOp);
        deleteOp.Completed += () => {
            if (deleteOp.Status == AsyncOperationStatus.Succeeded) {
                // The deletion logic's result is passed through unchanged.
                Succeeded(deleteOp.Result);
            }
        };
    }
}
}
