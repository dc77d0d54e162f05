/*
 * Photo sync logic results hold a processed count and statistics; scan results add a deleted
 * count.
 */
namespace Scene.Model.Core.Logic.Sync.Photo {
    public interface IPhotoSyncLogicResult {
        int Processed { get; }
        Entities.IPhotoUploadStatistics Statistics { get; }
    }

    public interface IPhotoScanLogicResult : IPhotoSyncLogicResult {
        int Deleted { get; }
    }
}
