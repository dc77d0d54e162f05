/*
 * Import source statuses. Working states run from Initializing (0) up to Completed (45), spaced
 * mostly by fives. They are followed by states from ModelServerUnavailable (50) to Unsupported
 * (80), covering server, client, quota, detached, offline, deleted and unsupported cases.
 */
namespace Scene.Model.Values
{

    public enum SourceStatus
    {

        Initializing = 0,

        Idle                    = 10,

        Downloading             = 15,

        WaitScan                = 20,
        Scanning                = 25,

        Populating              = 30,

        Uploading               = 35,

        Completed               = 45,

        ModelServerUnavailable  = 50,

        ClientObsolete          = 52,

        QuotaExceeded           = 55,

        Detached                = 60,
        Offline                 = 62,
        Deleted                 = 70,

        Unsupported             = 80,

        // Names the callers use for the statuses above.
        FolderCreated           = Idle,
        /// <summary>
        /// Each alias shares its target's value. Idle has two aliases and Deleted has two, so
        /// ToString on 70 may print any of three names.
        /// </summary>
        Connected               = Idle,
        ScanDirectoryUntraceable = ModelServerUnavailable,
        LocalClientPatchRequired = ClientObsolete,
        LocalQuotaExceeded      = QuotaExceeded,
        ScanDirectoryMissing    = Deleted,
        DriveDeleted            = Deleted

    }
}
