/*
 * The outcome of a photo sync: upload statistics, plus counts added and deleted by scan and by
 * server.
 */
namespace Scene.Model.Core.Entities {
    public interface IPhotoSyncResult {
        IPhotoUploadStatistics Statistics { get; }
        int ScanAdded { get; }
        int ScanDeleted { get; }
        int ServerAdded { get; }
        int ServerDeleted { get; }
    }
}
