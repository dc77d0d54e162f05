/*
 * A folder handle: local id, integer server id and source id.
 */
namespace Scene.Model.Core.Entities {
    public interface ISourceFolderRef {
        int Id { get; }
        int ServerId { get; }
        int SourceId { get; }
    }
}
