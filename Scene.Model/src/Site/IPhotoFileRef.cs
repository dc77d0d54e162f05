/*
 * A source-folder file reference that also records its folder's relative path and device path.
 */
namespace Scene.Model.Site
{

    public interface IPhotoFileRef : ISourceFolderFileRef
    {

        string FolderRelativePath { get; }

        string FolderDevicePath { get; }

    }
}
