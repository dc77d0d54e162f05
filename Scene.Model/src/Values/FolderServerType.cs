/*
 * String constants for folder server types: a standard folder, a pictures folder, and iPhoto
 * event, album and face groups. Each group has an entry type, and the album group also has a
 * folder type.
 */
namespace Scene.Model.Values
{

    public static class FolderServerType
    {

        public const string Standard = "Standard";

        public const string Pictures = "Pictures";

        public const string iPhotoEvents     = "iPhotoEvents";
        public const string iPhotoEventEntry = "iPhotoEventEntry";

        public const string iPhotoAlbums      = "iPhotoAlbums";
        public const string iPhotoAlbumFolder = "iPhotoAlbumFolder";
        public const string iPhotoAlbumEntry  = "iPhotoAlbumEntry";

        public const string iPhotoFaces     = "iPhotoFaces";
        public const string iPhotoFaceEntry = "iPhotoFaceEntry";

    }
}
