/*
 * Identifies a site folder by its relative path and its device path.
 */
namespace Scene.Model.Site
{

    public interface ISiteFolderRef
    {

        string RelativePath { get; }

        string DevicePath { get; }

    }
}
