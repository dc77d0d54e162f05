using System;
using Scene.Model.Values;

namespace Scene.Model.Site.Plugins.Util {
    /// <summary>
    /// Properties read from a photo file by SiteUtil.CreateBasicProperties; every value is set by
    /// the reader, and an unset one keeps its default.
    /// </summary>
    public class PhotoFileBaseProperties : IPhotoFileBaseProperties {
        public DateTime? FileDate { get; set; }
        public string DateTaken { get; set; }
        public long FileSize { get; set; }
        public bool IsMovie { get; set; }
        public byte Orientation { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public IPhotoFileScanData ScanData { get; set; }
    }

    /// <summary>
    /// Adds the digest and the camera details that SiteUtil.CreateFullProperties reads.
    /// </summary>
    public class PhotoFileFullProperties : PhotoFileBaseProperties, IPhotoFileFullProperties {
        public string Digest { get; set; }
        public Geotag Geotag { get; set; }
        public long MovieLength { get; set; }
        public int? IsoSensitivity { get; set; }
        public string ExposureTime { get; set; }
        public int? FNumber { get; set; }
        public byte? Flash { get; set; }
        public bool? AutoWhiteBalance { get; set; }
        public string ExposureBiasValue { get; set; }
        public string CameraMakerName { get; set; }
        public string CameraModel { get; set; }
        public string FocalLength { get; set; }
    }
}
