/*
 * String constants naming import source server types: iOS camera roll, Android media store, local
 * folder and iPhoto.
 */
namespace Scene.Model.Values
{

    public static class SourceServerType
    {

        public const string iOSCameraRoll       = "iOSCameraRoll";
        public const string AndroidMediaStore   = "AndroidMediaStore";

        public const string LocalFolder         = "LocalFolder";
        public const string iPhoto              = "iPhoto";

    }
}
