namespace Scene.Model.Values
{

    public enum PhotoType
    {

        Source = 10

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
        Uploaded    = 8

    }

    public enum PixnailAction
    {

        None        = 0,

        CheckDelete = 1

    }

    public enum PixnailUploadStatus
    {

        None        = 0,

        Preparing   = 2,

        WaitUpload  = 5,
        Uploading   = 7,
        Uploaded    = 8

    }

    public enum RnPixnailIncludeUrlType
    {

        ALL             = 0,

        ORIGINAL        = 1,
        PIXNAIL         = 2,
        THUMBNAIL       = 3,
        SQUAREDTHUMB    = 4

    }
}
