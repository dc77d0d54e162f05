/*
 * Turns images supplied in several forms into frozen WPF image sources for binding. Convert hands
 * non-null values to ToImageSource when the target accepts an ImageSource. ToBitmapSource then
 * dispatches on the value's type: an existing BitmapSource is returned, raw bytes are decoded, a
 * string is loaded as a file path or file URI, and a System.Drawing.Bitmap is re-encoded to bytes
 * and decoded. Loaded images are fully decoded and frozen, so no file or stream stays open
 * afterwards and the result can be shared across threads. Path and bitmap failures are logged and
 * yield null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Forms.VisualStyles;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Point = System.Windows.Point;
using gdi = System.Drawing;
using wmp = System.Windows.Media;
using wmi = System.Windows.Media.Imaging;

namespace Scene.Util.Converters {
    public class ImageSourceConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null) {
                return null;
            }

            // Assignability is checked, so targets typed as ImageSource or any subclass are
            // served; other targets get UnsetValue.
            if (typeof(ImageSource).IsAssignableFrom(targetType)) {
                return ToImageSource(value);
            }
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// ファイルからCOM/WPFイメージを読み込みます。
        /// </summary>
        /// <param name="pathOrUri"></param>
        /// <returns></returns>
        internal static BitmapSource ConvertToBitmap(string pathOrUri) {
            try {
                // Only rooted paths take the stream route; relative strings go straight to the URI
                // attempt below.
                if (Path.IsPathRooted(pathOrUri)) {
                    // Sharing Write and Delete lets other code keep writing, replacing or deleting
                    // the file while it is read here.
                    using (
                        var fs = new FileStream(pathOrUri, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete)) {
                        var ret = new BitmapImage();
                        ret.BeginInit();
                        ret.CacheOption = BitmapCacheOption.OnLoad; // Load here for changing by SaveAs.
                        ret.StreamSource = fs;
                        ret.EndInit();
                        // Frozen, so the image is immutable and usable from any thread.
                        ret.Freeze();
                        return ret;
                    }
                }
            }
            catch (Exception ex) {
                LogUtil.Warn(LoggerFactory.GetLogger(typeof (ImageSourceConverter)), ex,
                    "Failed to load resource from file." + "path={0}, cause={1}", pathOrUri, ex.Message);
            }

            // Also reached after a rooted path failed above, so such a path is tried a second time
            // as a file URI and a second warning may be logged. A relative string makes new Uri
            // throw, which is logged and gives null.
            try {
                var uri = new Uri(pathOrUri);
                // Non-file URIs, e.g. http, are refused and give null without a warning.
                if (!uri.IsFile) {
                    return null;
                }
                var ret = new BitmapImage();
                ret.BeginInit();
                ret.CacheOption = BitmapCacheOption.Default;
                ret.UriSource = uri;
                ret.EndInit();
                ret.Freeze();
                return ret;
            }
            catch (Exception ex) {
                LogUtil.Warn(LoggerFactory.GetLogger(typeof (ImageSourceConverter)), ex,
                    "Failed to load resource from file." + "uri={0}, cause={1}", pathOrUri, ex.Message);
            }

            return null;
        }

        internal static ImageSource ToImageSource(object o) {
            if (o is ImageSource) {
                return (ImageSource) o;
            }
            return ToBitmapSource(o);
        }

        /// <summary>
        /// BitmapSource is returned as is before the byte and string cases; other ImageSource kinds
        /// never reach this method from ToImageSource.
        /// </summary>
        internal static BitmapSource ToBitmapSource(object o) {
            if (o is BitmapSource) {
                return (BitmapSource) o;
            }

            // Decoding errors from the byte path are not caught here and propagate to the caller.
            if (o is byte[]) {
                return ConvertToBitmap((byte[]) o);
            }

            if (o is string) {
                return ConvertToBitmap((string) o);
            }

            // The bitmap case lives in a separate non-inlined method, so System.Drawing types are
            // only resolved when it runs inside this try, and a failure there or while re-encoding
            // is logged.
            try {
                var bs = tryHbitmap(o);
                if (bs != null) {
                    return bs;
                }
            }
            catch (Exception ex) {
                LogUtil.Warn(LoggerFactory.GetLogger(typeof (ImageSourceConverter)), ex,
                    "Failed to load resource from HBITMAP=" + "{0}, cause={1}", o, ex.Message);
            }

            // Any other type yields null, which leaves the image empty.
            return o as BitmapSource;
        }


        /// <summary>
        /// OnLoad decodes the whole image during EndInit, so the MemoryStream can be disposed on
        /// return; a null array throws from the MemoryStream constructor.
        /// </summary>
        internal static BitmapImage ConvertToBitmap(byte[] bin) {
            using (var ms = new MemoryStream(bin)) {
                var image = new BitmapImage();
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.None;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BitmapSource tryHbitmap(object o) {
            var b = o as System.Drawing.Bitmap;
            if (b == null) {
                return null;
            }
            return ConvertToBitmap(b);
        }

        internal static BitmapSource ConvertToBitmap(Bitmap bm) {
            // Support transparent for 8bit color icon.
            // Note: Tried CreateBitmapSourceFromMemorySection, Imaging.CreateBitmapSourceFromHBitmap, its transparent 
            // was still not supported.
            using (var ms = new MemoryStream()) {
                // The image is saved in its own RawFormat (PNG for in-memory bitmaps) and decoded
                // by WPF so the palette transparency of 8-bit images is kept.
                bm.Save(ms, bm.RawFormat.Guid == ImageFormat.MemoryBmp.Guid ? ImageFormat.Png : bm.RawFormat);
                ms.Seek(0, SeekOrigin.Begin);
                return ConvertToBitmap(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns the image unchanged; nothing is converted back to the source form.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return value;
        }
    }
}
