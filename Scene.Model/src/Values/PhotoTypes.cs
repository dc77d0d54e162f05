namespace Scene.Model.Values
{

    public enum PhotoType
    {

        Source = 10,
        ImportSource = Source,
        FolderPhoto = Source

    }

    /// <summary>
    /// The gaps between values leave room for later states; keep the existing numbers.
    /// </summary>
    public enum PhotoUploadStatus
    {

        None        = 0,
        Preparing   = 2,

        Unavailable = 3,

        WaitUpload  = 5,
        Uploading   = 7,
        Uploaded    = 8,

        // Names the sync logic uses: a photo before InUpload may still change; a new photo
        // waits for its pixnail (UploadedWithPixnail) unless the pixnail is already on the
        // server (UploadedComplete), when it waits for upload.
        InUpload            = Uploading,
        UploadedWithPixnail = Preparing,
        UploadedComplete    = WaitUpload

    }

    public enum PixnailAction
    {

        None        = 0,

        CheckDelete = 1,

        CancelChange = 2,

        // A deleted photo's pixnail is checked for deletion.
        Delete      = CheckDelete

    }

    public enum PixnailUploadStatus
    {

        None        = 0,

        Preparing   = 2,

        WaitUpload  = 5,
        Uploading   = 7,
        Uploaded    = 8,

        Failed      = 9,

        // Names the sync logic uses: LocalOnly and above has its pixnail made locally;
        // below Completed it may still change.
        LocalOnly        = WaitUpload,
        Completed        = Uploaded,
        UploadedComplete = Uploaded

    }

    public enum RnPixnailIncludeUrlType
    {

        ALL             = 0,

        ORIGINAL        = 1,
        PIXNAIL         = 2,
        THUMBNAIL       = 3,
        SQUAREDTHUMB    = 4,

        Available       = 5

    }
}
