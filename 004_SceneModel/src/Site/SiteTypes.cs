namespace Scene.Model.Site
{

    /// <summary>
    /// The numeric values are part of the contract, so do not renumber them.
    /// </summary>
    public enum SiteType
    {

        Unknown     = 0,
        External    = 1,
        LocalFolder = 2

    }

    public enum SiteStatus
    {

        Unsupported = 0,
        Detached    = 1,
        Offline     = 2,
        Deleted     = 3,
        Ready       = 4

    }
}
