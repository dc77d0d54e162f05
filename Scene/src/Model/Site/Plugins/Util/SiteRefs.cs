namespace Scene.Model.Site.Plugins.Util {
    /// <summary>
    /// A file on a site, named by its folder's device path ("/a") and relative path (the device
    /// path in lower case); QueryName is the file name in lower case.
    /// </summary>
    public class PhotoFileRef : IPhotoFileRef {
        public string FileName { get; set; }
        public string QueryName { get; set; }
        public string FolderDevicePath { get; set; }
        public string FolderRelativePath { get; set; }

        public override string ToString() {
            return "PhotoFileRef[" + FolderDevicePath + ":" + FileName + "]";
        }
    }

    /// <summary>
    /// A folder on a site, named by its device path and relative path.
    /// </summary>
    public class SiteFolderRef : ISiteFolderRef {
        public string DevicePath { get; set; }
        public string RelativePath { get; set; }

        public override string ToString() {
            return "SiteFolderRef[" + DevicePath + "]";
        }
    }
}
