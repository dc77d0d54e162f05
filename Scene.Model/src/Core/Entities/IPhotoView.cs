/*
 * A photo ref extended with its upload status, as returned by GetPhotoViewById.
 */
using Scene.Model.Values;

namespace Scene.Model.Core.Entities {
    public interface IPhotoView : IPhotoRef {
        PhotoUploadStatus UploadStatus { get; }
    }
}
