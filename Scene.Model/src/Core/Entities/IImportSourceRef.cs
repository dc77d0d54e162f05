/*
 * A lightweight import source handle: local id and integer server id.
 */
namespace Scene.Model.Core.Entities {
    public interface IImportSourceRef {
        int Id { get; }
        int ServerId { get; }
    }
}
