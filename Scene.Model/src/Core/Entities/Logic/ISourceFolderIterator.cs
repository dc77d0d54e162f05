/*
 * Yields source folders, one per call to Next.
 */
namespace Scene.Model.Core.Entities.Logic {
    public interface ISourceFolderIterator {
        CSourceFolder Next();
    }
}
