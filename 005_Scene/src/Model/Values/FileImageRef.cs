using System;
using System.Windows.Media.Imaging;
using Scene.Model.Image;

namespace Scene.Model.Values
{
    /// <summary>
    /// An image file on disk. GetBitmap decodes it fully into a frozen BitmapSource, so the file is
    /// not kept open and the bitmap can be used from any thread.
    /// </summary>
    public class FileImageRef : IImageRef
    {
        private readonly string _path;

        public FileImageRef(string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            _path = path;
        }

        public string Path
        {
            get { return _path; }
        }

        public object GetBitmap()
        {
            return ImageUtil.LoadBitmap(_path, BitmapCacheOption.OnLoad);
        }

        public void Dispose()
        {
        }

        public override string ToString()
        {
            return "FileImageRef[" + _path + "]";
        }
    }
}
