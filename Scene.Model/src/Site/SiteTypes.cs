/*
 * Site kinds and site statuses.
 */
namespace Scene.Model.Site
{

    public enum SiteType
    {

        Unknown     = 0,
        External    = 1,
        LocalFolder = 2,
        /// <summary>
        /// Local is an alias of LocalFolder, so both are 2.
        /// </summary>
        Local       = LocalFolder

    }

    public enum SiteStatus
    {

        Unsupported = 0,
        Detached    = 1,
        Offline     = 2,
        Deleted     = 3,
        Ready       = 4,
        Unknown     = 5,

        // Names the callers use for the statuses above.
        LastTry     = Unknown,
        NotFound    = Deleted,
        Unavailable = Offline,
        Normal      = Ready,
        Connected   = Ready,
        Activated   = Ready

    }
}
