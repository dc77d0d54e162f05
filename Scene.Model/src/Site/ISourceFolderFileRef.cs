/*
 * A file in a source folder, named by its file name and a separate query name.
 */
namespace Scene.Model.Site
{

    public interface ISourceFolderFileRef
    {

        string FileName { get; }

        string QueryName { get; }

    }
}
