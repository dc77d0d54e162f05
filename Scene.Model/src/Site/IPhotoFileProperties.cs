/*
 * Photo file metadata in two tiers. Base properties cover file date, size, movie flag,
 * orientation, dimensions and scan data, which serializes to a string. Full properties add a
 * digest, geotag, movie length and camera details. Many camera values are nullable ints or
 * strings, so a missing value can be represented without falling back to a default number.
 */
using System;
using Scene.Model.Values;

namespace Scene.Model.Site
{

    public interface IPhotoFileBaseProperties
    {

        DateTime? FileDate { get; }

        string DateTaken { get; }

        long FileSize { get; }

        bool IsMovie { get; }

        byte Orientation { get; }

        int Width { get; }

        int Height { get; }

        IPhotoFileScanData ScanData { get; }

    }

    public interface IPhotoFileFullProperties : IPhotoFileBaseProperties
    {

        string Digest { get; }

        Geotag Geotag { get; }

        long MovieLength { get; }

        int? IsoSensitivity { get; }

        string ExposureTime { get; }

        int? FNumber { get; }

        byte? Flash { get; }

        bool? AutoWhiteBalance { get; }

        string ExposureBiasValue { get; }

        string CameraMakerName { get; }

        string CameraModel { get; }

        string FocalLength { get; }

    }

    public interface IPhotoFileScanData
    {

        string Serialize();

    }
}
