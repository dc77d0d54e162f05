/*
 * Sync group kinds: import source (10) and source folder (15).
 */
namespace Scene.Model.Values
{

    public enum SyncGroupType
    {

        ImportSource    = 10,
        SourceFolder    = 15

    }
}
