/*
 * Folder scan modes: Auto, alias NotScanned, at 0, and Excluded, alias Exclude, at 9.
 */
namespace Scene.Model.Values
{

    public enum FolderScanType
    {

        Auto        = 0,

        Excluded    = 9,

        NotScanned  = Auto,
        Exclude     = Excluded

    }
}
