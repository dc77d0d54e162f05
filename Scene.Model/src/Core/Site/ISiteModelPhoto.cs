/*
 * File facts for a site photo: name, date and size as longs, digest, taken date as a string, width
 * and height, and scan data.
 */
using System;

namespace Scene.Model.Core.Site {
    public interface ISiteModelPhoto {
        String FileName { get; }
        long FileDate { get; }
        long FileSize { get; }
        String Digest { get; }
        String DateTaken { get; }
        int Width { get; }
        int Height { get; }
        String ScanData { get; }
    }
}
