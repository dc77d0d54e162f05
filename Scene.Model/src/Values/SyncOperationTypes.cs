/*
 * Sync operation kinds, grouped by target and action, and their status, Queued (0) or Sending (7).
 */
namespace Scene.Model.Values
{

    public enum SyncOperationType
    {

        ImportSourceUpdate  = 10,

        SourceFolderDelete  = 15,
        SourceFolderUpdate  = 20,

        SourcePhotoDelete   = 30,

    }

    public enum SyncOperationStatus
    {

        Queued      = 0,
        Sending     = 7

    }
}
