/*
 * Six per-state photo counts, returned by the photo mapper's statistics queries.
 */
namespace Scene.Model.Core.Entities {
    public interface IPhotoUploadStatistics {
        int Unknown { get; }
        int Preparing { get; }
        int Unavailable { get; }
        int WaitUpload { get; }
        int Uploading { get; }
        int Uploaded { get; }
    }
}
