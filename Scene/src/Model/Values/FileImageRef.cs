using System;
using System.Windows.Media.Imaging;
using Scene.Model.Image;

namespace Scene.Model.Values
{
    /// <summary>
    /// An image file on disk. GetBitmap decodes it fully into a frozen BitmapSource, so the file is
    /// not kept open and the bitmap can be used from any thread.
    /// </summary>
    public class FileImageRef : FileRefBase, IImageRef
    {
        public FileImageRef(string path)
            : base(path, false)
        {
        }

        public object GetBitmap()
        {
            return ImageUtil.LoadBitmap(Path, BitmapCacheOption.OnLoad);
        }
    }
}
