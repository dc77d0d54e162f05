/*
 * A photo handle: local id, type, container and server ids, a ref id and the linked pixnail id.
 */
using Scene.Model.Values;

namespace Scene.Model.Core.Entities {
    public interface IPhotoRef {
        int Id { get; }
        PhotoType Type { get; }
        int ContainerId { get; }
        int ServerId { get; }
        int RefId1 { get; }
        int PixnailId { get; }
    }
}
