/*
 * A pixnail ref with an info level, local availability as an int, and an upload status.
 */
using Scene.Model.Values;

namespace Scene.Model.Core.Entities {
    public interface IPixnailView : IPixnailRef, ILocalPixnailRef {
        PhotoInfoLevel InfoLevel { get; }
        int LocalAvailability { get; }
        PixnailUploadStatus UploadStatus { get; }
    }
}
