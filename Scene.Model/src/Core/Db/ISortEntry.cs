/*
 * A read-only name and sort key pair, which the import source and folder mappers return in lists.
 */
namespace Scene.Model.Core.Db {
    public interface ISortEntry {
        string Name { get; }
        string SortKey { get; }
    }
}
