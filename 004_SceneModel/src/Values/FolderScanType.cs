namespace Scene.Model.Values
{

    public enum FolderScanType
    {

        Auto        = 0,

        Excluded    = 9

    }
}
