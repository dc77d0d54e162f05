/*
 * Reads basic and full photo properties from image files with WPF imaging, and rewrites a single
 * metadata value in JPEG or TIFF files. CreateBasicProperties and CreateFullProperties share one
 * loop that reads file size and write time, decodes the image, and extracts date taken and
 * orientation. For full properties it also pulls camera, exposure and geotag values through small
 * query helpers, then sets an MD5 digest. Open or read failures are retried with growing sleeps,
 * except for missing or empty files. The query helpers reduce array results to their first element
 * and turn most read errors into null with a log entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Media.Imaging;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Image;
using Scene.Model.Util;
using Scene.Model.Values;

namespace Scene.Model.Site.Plugins.Util {
    public static class SiteUtil {
        /// <summary>
        /// Size of the file prefix hashed when the image has an embedded thumbnail: 16 × 1024 =
        /// 16384 bytes, which matches the "t16k" tag written into the digest.
        /// </summary>
        const int ThumbDigestBytes = 16 * 1024;
        /// <summary>
        /// Extensions the decoder path accepts, stored with a leading dot. Comparison ignores case,
        /// so ".JPG" matches ".jpg".
        /// </summary>
        private static readonly HashSet<string> _supportedExtensions;
        /// <summary>
        /// Extensions whose files are treated as having no Exif block. When orientation cannot be
        /// read, files with these extensions skip the rest of the metadata extraction.
        /// </summary>
        private static readonly HashSet<string> _exifUnsupportedExtensions;
        /// <summary>
        /// Maps MIME types to one chosen extension per format, so several aliases collapse to one
        /// value; for example "image/jpg" and "image/jpe" both give ".jpeg".
        /// </summary>
        private static readonly IDictionary<string, string> _mimeTypeToExtensions;

        /// <summary>
        /// Fills all three tables once per process. After the constructor ends the tables are only
        /// read, never written.
        /// </summary>
        static SiteUtil() {
            _supportedExtensions =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            _exifUnsupportedExtensions =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            _mimeTypeToExtensions =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // JPEG

            _mimeTypeToExtensions["image/jpeg"] = ".jpeg";
            _mimeTypeToExtensions["image/jpe"] = ".jpeg";
            _mimeTypeToExtensions["image/jpg"] = ".jpeg";

            _supportedExtensions.Add(".jpeg");
            _supportedExtensions.Add(".jpg");
            _supportedExtensions.Add(".jpe");

            // PNG

            _mimeTypeToExtensions["image/png"] = ".png";
            _supportedExtensions.Add(".png");
            // PNG is added to both sets: it is decodable, but orientation and camera tags are not
            // expected from it.
            _exifUnsupportedExtensions.Add(".png");

            // GIF

            _mimeTypeToExtensions["image/gif"] = ".gif";
            _supportedExtensions.Add(".gif");
            _exifUnsupportedExtensions.Add(".gif");

            // BMP

            _mimeTypeToExtensions["image/bmp"] = ".bmp";
            _supportedExtensions.Add(".bmp");
            _supportedExtensions.Add(".dib");
            _exifUnsupportedExtensions.Add(".bmp");
            _exifUnsupportedExtensions.Add(".dib");

            // WDP/HDP/JXR

            _mimeTypeToExtensions["image/vnd.ms-photo"] = ".wdp";
            _supportedExtensions.Add(".wdp");
            _supportedExtensions.Add(".hdp");
            _supportedExtensions.Add(".jxr");

            // TIFF

            _mimeTypeToExtensions["image/tiff"] = ".tiff";
            _mimeTypeToExtensions["image/tif"] = ".tiff";
            _supportedExtensions.Add(".tiff");
            _supportedExtensions.Add(".tif");

            // Trim

            _supportedExtensions.TrimExcess();
            _exifUnsupportedExtensions.TrimExcess();
        }

        /// <summary>
        /// Path.GetExtension returns the extension including its dot, or an empty string when there
        /// is none. An empty string is in neither set, so extensionless paths give false; only a
        /// null path reaches the null check.
        /// </summary>
        public static bool IsSupportedImageByExtension(string path) {
            var ext = Path.GetExtension(path);
            if (ext == null) return false;
            return _supportedExtensions.Contains(ext);
        }

        /// <summary>
        /// Uses the same extension lookup as the support check, but against the no-Exif set, so
        /// ".bmp" gives true and ".jpg" gives false.
        /// </summary>
        public static bool isExifUnsupportedByExtension(string path) {
            var ext = Path.GetExtension(path);
            if (ext == null) return false;
            return _exifUnsupportedExtensions.Contains(ext);
        }

        /// <summary>
        /// Highest retry index allowed by tryRetry. Indices 0 through 60 sleep and retry, so at
        /// most 61 retries follow the first attempt.
        /// </summary>
        const int MaxRetry = 60;

        /// <summary>
        /// Creates the basic photo properties.
        /// </summary>
        public static PhotoFileBaseProperties CreateBasicProperties(string path) {
            return createPropertiesImpl(path, new PhotoFileBaseProperties());
        }

        /// <summary>
        /// The cast cannot fail, because createPropertiesImpl returns the same instance it was
        /// given.
        /// </summary>
        public static PhotoFileFullProperties CreateFullProperties(string path) {
            return (PhotoFileFullProperties)createPropertiesImpl(path, new PhotoFileFullProperties());
        }

        /// <summary>
        /// Creates the photo properties. Full properties also get the md5 digest.
        /// </summary>
        private static PhotoFileBaseProperties createPropertiesImpl(string path, PhotoFileBaseProperties props) {
            // Non-null only when full properties were requested. It decides whether the camera,
            // geotag and digest steps run.
            var full_props = props as PhotoFileFullProperties;

            // Counts failed attempts across loop passes. Each retrying catch passes the current
            // value to tryRetry and then increments it, so the sleep grows per failure.
            int retry = 0;
            while (true) {
                // Recorded before any failure, so the generic catch can tell whether the file
                // changed between the read and the failure. If FileInfo fails before these are
                // set, the -1 length makes a later successful size check report a change.
                long length = -1;
                DateTime last_write = DateTime.MinValue;
                try {
                    // Set properties of FileInfo.
                    var fileInfo = new FileInfo(path);
                    length = fileInfo.Length;
                    // An empty file is reported as unavailable rather than retried, and the
                    // exception is rethrown without waiting.
                    if (length <= 0) throw new ImageUnavailableException(new FileNotFoundException("0 byte file."), false);
                    last_write = fileInfo.LastWriteTimeUtc;
                    props.FileDate = last_write;
                    props.FileSize = length;
                    props.IsMovie = false;

                    // Open the file.
                    using (var file = new ReadOnlyStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), false)) {
                        // Decodes from the shared stream and waits for the decode to finish. The
                        // same stream is later rewound for hashing, so it must stay open until the
                        // digest is set.
                        var bm = CreateBitmap(file, true);

                        props.Width = bm.PixelWidth;
                        props.Height = bm.PixelHeight;

                        // Accessing Metadata throws NotSupportedException for formats without
                        // metadata support. That case is treated the same as a null result.
                        BitmapMetadata meta = null;
                        try {
                            meta = bm.Metadata as BitmapMetadata;
                        } catch (NotSupportedException) {
                        }
                        // Without metadata, orientation is set to Normal and the digest always
                        // covers the whole file, because no thumbnail check is made.
                        if (meta == null) {
                            props.Orientation = PhotoOrientation.Normal;
                            if (full_props != null) setMD5FullDigest(full_props, file, true);
                            return props;
                        }

                        // Only checks whether a thumbnail exists. The result later decides between
                        // hashing the 16 KiB prefix and hashing the whole file.
                        bool isThumbAvailable = false;
                        try {
                            if (bm.Thumbnail != null) {
                                isThumbAvailable = true;
                            }

                            DateTime dt;
                            if (tryGetDateTaken(meta, out dt, path)) {
                                props.DateTaken = ModelUtil.FormatLongDateLocal(dt);
                            }

                            // Becomes false only when orientation could not be read and the
                            // extension is in the no-Exif set. That skips camera and geotag
                            // queries on formats that lack them.
                            bool useMetaData = true;
                            int? orientationValue;
                            // tryInt32 returns false only for NotSupportedException. A present but
                            // unreadable value returns true with null, which falls to the else
                            // branch, as does a missing value.
                            if (tryInt32(meta, OrientationQuery, path, out orientationValue) && orientationValue != null) {
                                props.Orientation = PhotoOrientation.Normalize(orientationValue.Value);
                            } else {
                                if (isExifUnsupportedByExtension(path)) {
                                    useMetaData = false;
                                }
                            }
                            // Basic properties end here, before any digest is computed.
                            if (full_props == null) return props;
                            if (useMetaData) {
                                full_props.Geotag = getGeotag(meta, path);
                                full_props.IsoSensitivity = getInt32(meta, "System.Photo.ISOSpeed", path);
                                full_props.ExposureTime = getRationalString(meta, "System.Photo.ExposureTimeNumerator", "System.Photo.ExposureTimeDenominator", path);
                                full_props.FocalLength = getRationalString(meta, "System.Photo.FocalLengthNumerator", "System.Photo.FocalLengthDenominator", path);
                                double? fn = getRationalValue(meta, "System.Photo.FNumberNumerator", "System.Photo.FNumberDenominator", path);
                                // Stores the f-number times ten, truncated. For example, 11/2
                                // gives 5.5 and becomes 55, and 4/1 gives 40.
                                if (fn != null) full_props.FNumber = (int)(fn.Value * 10d);
                                var fl = getInt32(meta, "System.Photo.Flash", path);
                                if (fl != null) {
                                    // Keeps only the low byte of the flash value, so 0x0119
                                    // becomes 0x19.
                                    full_props.Flash = (byte)(fl.Value & 0xff);
                                }
                                var awb = getInt32(meta, "System.Photo.WhiteBalance", path);
                                if (awb != null) {
                                    bool? autoWhiteBalance = null;
                                    // Only 0 and 1 are mapped. Any other white-balance value sets
                                    // the property to null instead of leaving it unset.
                                    switch (awb.Value) {
                                        case 0: // Auto
                                            autoWhiteBalance = true;
                                            break;
                                        case 1: // Manual
                                            autoWhiteBalance = false;
                                            break;
                                    }
                                    full_props.AutoWhiteBalance = autoWhiteBalance;
                                }

                                // Queries the exposure bias tag 37380 directly as a packed signed
                                // rational, rather than through a named property.
                                full_props.ExposureBiasValue = getSRational32String(meta, "/app1/ifd/exif/subifd:{long=37380}", path);

                                full_props.CameraMakerName = getString(meta, "System.Photo.CameraManufacturer", true, path);
                                full_props.CameraModel = getString(meta, "System.Photo.CameraModel", true, path);
                            }
                        } catch (NotSupportedException) {
                        }

                        // Reached after a NotSupportedException inside the metadata block as well,
                        // so full properties always get a digest on this path.
                        if (full_props != null) {
                            if (isThumbAvailable) {
                                setMD5ThumbDigest(full_props, file, true);
                            } else {
                                setMD5FullDigest(full_props, file, true);
                            }
                        }

                        return props;
                    }
                } catch (ImageUnavailableException) {
                    // Empty-file errors leave the loop at once and never reach the retry branches
                    // below.
                    throw;
                } catch (IOException e) {
                    // A missing file, missing directory, or a device that is not ready is rethrown
                    // without waiting. Any other IOException is retried until tryRetry refuses.
                    if (IsNotFound(e)) { // NOTE: FileNotFoundException: 0xC0000034 (STATUS_OBJECT_NAME_NOT_FOUND)
                        throw;
                    } else {
                        if (!tryRetry(e, retry++)) throw;
                    }
                } catch (UnauthorizedAccessException e) {
                    // Access denied is retried, since another process may briefly hold the file.
                    if (!tryRetry(e, retry++)) throw;
                } catch (Exception e) {
                    // Any other failure, such as a decode error, is retried only if the file size
                    // or write time changed since it was read. That covers a file still being
                    // written; an unchanged file fails at once.
                    if (isFileModified(path, length, last_write)) {
                        if (tryRetry(e, retry++)) continue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false when the file can no longer be inspected, so a vanished file is not
        /// retried through this path.
        /// </summary>
        private static bool isFileModified(string path, long length, DateTime lastWrite) {
            try {
                var fi = new FileInfo(path);
                return fi.Length != length || fi.LastWriteTimeUtc != lastWrite;
            } catch {
                return false;
            }
        }

        private static void setMD5ThumbDigest(PhotoFileFullProperties props, Stream stm, bool seekBegin) {
            var buf = new byte[ThumbDigestBytes];
            if (seekBegin) {
                stm.Seek(0, SeekOrigin.Begin);
            }
            // A single Read call is made, and the hash covers exactly the n bytes it returned,
            // which is at most 16384. A file shorter than that is hashed in full.
            var n = stm.Read(buf, 0, buf.Length);
            var s = ComputeMD5Hash(buf, 0, n);
            props.Digest = "md5-t16k:" + s; // MD5-THUMB-16384
        }
        /// <summary>
        /// Rewinds first because decoding has already moved the stream position. Without the seek,
        /// only the unread remainder would be hashed.
        /// </summary>
        private static void setMD5FullDigest(PhotoFileFullProperties props, Stream stm, bool seekBegin) {
            if (seekBegin) {
                stm.Seek(0, SeekOrigin.Begin);
            }
            var s = ComputeMD5Hash(stm);
            props.Digest = "md5:" + s;
        }

        /// <summary>
        /// Returns false once the index passes MaxRetry. Otherwise it sleeps and returns true. For
        /// example, index 0 sleeps 100 ms, index 4 sleeps 500 ms, and index 9 or later sleeps the
        /// 1000 ms cap; 61 retries total 56.5 seconds of waiting.
        /// </summary>
        private static bool tryRetry(Exception error, int i) {
            if (i > MaxRetry) return false;

            var wait = Math.Min((i + 1) * 100, 1000);
            Log.Debug("Open file failed. retry after {0} msec, cause={1}", wait,
                error.Message);
            Thread.Sleep(wait);
            return true;
        }

        const string OrientationQuery = "System.Photo.Orientation";
        const string DateTakenOriginal = "/app1/ifd/exif/subifd:{ushort=36867}"; // Exif:DateTimeOriginal (36867)
        const string DateTakenDigitized = "/app1/ifd/exif/subifd:{ushort=36868}"; // Exif:DateTimeDigitized (36868)
        const string DateTakenTiff = "/ifd/{ushort=306}"; // DateTaken(TIFF:DateTime:306)
        const string ExifDateFormat = "yyyy:MM:dd HH:mm:ss";

        /// <summary>
        /// Tries the Exif original time, then the digitized time, then the TIFF DateTime, stopping
        /// at the first that parses. After that it falls back to the decoder's DateTaken string,
        /// parsed with the current culture and then the invariant culture. Any exception in the
        /// fallback is ignored and gives false.
        /// </summary>
        private static bool tryGetDateTaken(BitmapMetadata meta, out DateTime dateTime, string debugHint) {
            dateTime = DateTime.MinValue;
            if (tryGetDateTaken(meta, DateTakenOriginal, ref dateTime, debugHint) ||
                tryGetDateTaken(meta, DateTakenDigitized, ref dateTime, debugHint) ||
                tryGetDateTaken(meta, DateTakenTiff, ref dateTime, debugHint)) {
                return true;
            }
            try {
                var s = meta.DateTaken;
                if (!string.IsNullOrEmpty(s)) {
                    if (DateTime.TryParse(s, out dateTime) ||
                        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime)) {
                        return true;
                    }
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Reads with logging off, because a missing date tag is common. Parsing requires the exact
        /// colon-separated Exif form, and AssumeLocal marks the result as local time.
        /// </summary>
        private static bool tryGetDateTaken(BitmapMetadata meta, string query, ref DateTime dateTime, string debugHint) {
            var s = getString(meta, query, true, debugHint, false);
            if (s == null) return false;
            return DateTime.TryParseExact(s, ExifDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dateTime);
        }
        /// <summary>
        /// The tag arrives as one 64-bit value holding two 32-bit halves. Each half is cast to int,
        /// so a half above 0x7FFFFFFF becomes negative, which carries the sign.
        /// </summary>
        private static string getSRational32String(BitmapMetadata meta, string name, string debugHint) {
            try {
                var v = getQuery(meta, name);
                if (v == null) return null;
                ulong v2 = RxTypeUtil.Convert<ulong>(v);
                var d1 = (int)(0xffffffff & v2 >> 32);
                var d2 = (int)(0xffffffff & v2);
                // On little-endian hosts the low half is treated as the first value passed on, and
                // the high half as the second.
                if (BitConverter.IsLittleEndian) {
                    var e = d1;
                    d1 = d2;
                    d2 = e;
                }
                return PhotoPropertiesUtil.ToRational32String(d1, d2);
            } catch (Exception e) {
                if (e is NotSupportedException) {
                    Log.Debug(e, "Failed to get rationalS32 from {0}, path={1}", name, debugHint);
                } else {
                    Log.Warn(e, "Failed to get rationalS32 from {0}, path={1}", name, debugHint);
                }
                return null;
            }
        }

        /// <summary>
        /// Both parts are read as separate named properties and converted to long. If either is
        /// missing, the result is null and nothing is logged.
        /// </summary>
        private static string getRationalString(BitmapMetadata meta, string numerator, string denominator, string debugHint) {
            try {
                var n = getQuery(meta, numerator);
                if (n == null) return null;
                var d = getQuery(meta, denominator);
                if (d == null) return null;
                var n1 = RxTypeUtil.Convert<long>(n);
                var d1 = RxTypeUtil.Convert<long>(d);
                return PhotoPropertiesUtil.ToRational64String(n1, d1);
            } catch (Exception e) {
                if (e is NotSupportedException) {
                    Log.Debug(e, "Failed to get rational32 from {0}/{1}, path={2}", numerator, denominator, debugHint);
                } else {
                    Log.Warn(e, "Failed to get rational32 from {0}/{1}, path={2}", numerator, denominator, debugHint);
                }
                return null;
            }
        }

        private static double? getRationalValue(BitmapMetadata meta, string numerator, string denominator, string debugHint) {
            try {
                var n = getQuery(meta, numerator);
                if (n == null) return default(double?);
                var d = getQuery(meta, denominator);
                if (d == null) return default(double?);
                var n1 = RxTypeUtil.Convert<double>(n);
                var d1 = RxTypeUtil.Convert<double>(d);
                // The division is done in double, so a zero denominator gives infinity or NaN
                // rather than an exception.
                return n1 / d1;
            } catch (Exception e) {
                if (e is NotSupportedException) {
                    Log.Debug(e, "Failed to get rational32 from {0}/{1}, path={2}", numerator, denominator, debugHint);
                } else {
                    Log.Warn(e, "Failed to get rational32 from {0}/{1}, path={2}", numerator, denominator, debugHint);
                }
                return default(double?);
            }
        }

        private static string getString(BitmapMetadata meta, string query, bool trim, string debugHint) {
            return getString(meta, query, trim, debugHint, true);
        }
        /// <summary>
        /// Converts the first value to a string, trims it when asked, and returns null for missing,
        /// null or blank results, so callers need only a null check. Failures log at Debug for
        /// NotSupportedException and at Warn otherwise, unless logError is false.
        /// </summary>
        private static string getString(BitmapMetadata meta, string query, bool trim, string debugHint, bool logError) {
            try {
                var v = getQuery(meta, query);
                if (v == null) return null;
                var s = RxTypeUtil.Convert<string>(v);
                if (s == null) return null;
                if (trim) s = s.Trim();
                if (s.Length == 0) return null;
                return s;
            } catch (Exception e) {
                if (logError) {
                    if (e is NotSupportedException) {
                        Log.Debug(e, "Failed to get string. name={0}, path={1}", query, debugHint);
                    } else {
                        Log.Warn(e, "Failed to get string. name={0}, path={1}", query, debugHint);
                    }
                }
                return default(string);
            }

        }

        /// <summary>
        /// Metadata queries may return arrays. Only the first element is kept, and an empty array
        /// counts as missing.
        /// </summary>
        static object getQuery(BitmapMetadata meta, string query) {
            var v = meta.GetQuery(query);
            if (v == null) return null;
            if (v.GetType().IsArray) {
                var na = (Array)v;
                if (na.Length == 0) {
                    return null;
                }
                v = na.GetValue(0);
            }
            return v;
        }

        /// <summary>
        /// Reads a packed unsigned rational and divides its halves with toRational. It returns null
        /// when missing or on error.
        /// </summary>
        private static double? getDouble(BitmapMetadata meta, string query, string debugHint) {
            try {
                var a = getQuery(meta, query);
                if (a == null) return default(double?);
                return toRational(a);
            } catch (Exception e) {
                if (e is NotSupportedException) {
                    Log.Debug(e, "Failed to get double. name={0}, path={1}", query, debugHint);
                } else {
                    Log.Warn(e, "Failed to get double. name={0}, path={1}", query, debugHint);
                }
                return default(double?);
            }
        }

        /// <summary>
        /// Unlike getInt32, this reports whether the query is supported. It returns false only on
        /// NotSupportedException, and then writes no log. A missing value returns true with null; a
        /// conversion failure is logged and also returns true with null.
        /// </summary>
        private static bool tryInt32(BitmapMetadata meta, string query, string debugHint, out int? value) {
            value = default(int?);
            try {
                var v = getQuery(meta, query);
                if (v != null) value = RxTypeUtil.Convert<int>(v);
                return true;
            } catch (NotSupportedException) {
                // NOTE: must not write to logs.
                return false;
            } catch (Exception e) {
                Log.Warn(e, "Failed to get int32. name={0}, path={1}", query, debugHint);
                return true;
            }
        }

        /// <summary>
        /// Returns null for a missing value and for any failure, logging the same way as the other
        /// getters.
        /// </summary>
        private static int? getInt32(BitmapMetadata meta, string query, string debugHint) {
            try {
                var v = getQuery(meta, query);
                if (v == null) return default(int?);
                return RxTypeUtil.Convert<int>(v);
            } catch (Exception e) {
                if (e is NotSupportedException) {
                    Log.Debug(e, "Failed to get int32. name={0}, path={1}", query, debugHint);
                } else {
                    Log.Warn(e, "Failed to get int32. name={0}, path={1}", query, debugHint);
                }
                return default(int?);
            }
        }

        /// <summary>
        /// Splits a 64-bit packed rational into its 32-bit halves. On little-endian hosts the low
        /// half is the numerator; for example, (10 &lt;&lt; 32) | 355 gives 355 / 10 = 35.5.
        /// </summary>
        static double toRational(object v) {
            var v1 = RxTypeUtil.Convert<ulong>(v);
            var v_down = v1 >> 32;
            var v_up = v1 & 0xffffffff;
            if (BitConverter.IsLittleEndian) {
                return (double)(v_up) / (double)(v_down);
            }
            return (double)(v_down) / (double)(v_up);
        }

        const string GPSLat = "/app1/ifd/gps/subifd:{ulong=2}";
        const string GPSLng = "/app1/ifd/gps/subifd:{ulong=4}";
        const string GPSNS = "/app1/ifd/gps/subifd:{short=1}";
        const string GPSEW = "/app1/ifd/gps/subifd:{short=3}";
        const string GPSAltitude = "/app1/ifd/gps/subifd:{ulong=6}";
        const string GPSAltitudeRef = "/app1/ifd/gps/subifd:{char=5}";
        const string GPSDirection = "/app1/ifd/gps/subifd:{ulong=17}";
        /// <summary>
        /// Expects an array of three rationals: degrees, minutes and seconds. A non-array result
        /// gives null, while a shorter array throws and is logged.
        /// </summary>
        private static int? getGeotagValue(BitmapMetadata meta, string query, string debugHint) {
            try {
                var vd = meta.GetQuery(query);

                if (!(vd is Array)) return default(int?);
                var arr = (Array)vd;
                var d = toRational(arr.GetValue(0));
                var m = toRational(arr.GetValue(1));
                var s = toRational(arr.GetValue(2));
                // Combines the parts into degrees times one million. For example, 35°, 30', 36"
                // gives 35 + 0.5 + 0.01 = 35.51, stored as 35510000.
                return (int)((d + (m / 60) + (s / 3600)) * 1 * 1000 * 1000);
            } catch (Exception e) {
                if (e is NotSupportedException) {
                    Log.Debug(e, "Failed to get geotag value. name={0}, path={1}", query, debugHint);
                } else {
                    Log.Warn(e, "Failed to get geotag value. name={0}, path={1}", query, debugHint);
                }
                return default(int?);
            }
        }

        /// <summary>
        /// Returns null when altitude is absent. A missing reference tag keeps the value positive.
        /// </summary>
        private static double? getAltitude(BitmapMetadata meta, string debugHint) {
            try {
                var altObj = getQuery(meta, GPSAltitude);
                if (altObj == null) return default(double?);

                double alt = toRational(altObj);

                var altRo = getQuery(meta, GPSAltitudeRef);
                if (altRo == null) return alt;
                // In the Exif GPS standard, an altitude reference of 1 means below sea level, so
                // the value is negated.
                return RxTypeUtil.Convert<byte>(altRo) == 0x01 ? -alt : alt;
            } catch (Exception e) {
                if (e is NotSupportedException) {
                    Log.Debug(e, "Failed to get altidude, path={0}", debugHint);
                } else {
                    Log.Warn(e, "Failed to get altidude, path={0}", debugHint);
                }
                return default(double?);
            }
        }

        /// <summary>
        /// Latitude, longitude and both hemisphere letters are all required, and a missing one
        /// gives no geotag at all. A letter other than N/S or E/W leaves the sign unchanged.
        /// </summary>
        private static Geotag getGeotag(BitmapMetadata meta, string debugHint) {
            var lat = getGeotagValue(meta, GPSLat, debugHint);
            var lng = getGeotagValue(meta, GPSLng, debugHint);
            if (lat == null || lng == null) return null;

            var sns = getString(meta, GPSNS, true, debugHint);
            if (sns == null) return null;
            switch (sns.ToUpperInvariant()) {
                case "N": break;
                case "S": lat = -lat; break;
            }
            var sew = getString(meta, GPSEW, true, debugHint);
            if (sew == null) return null;
            switch (sew.ToUpperInvariant()) {
                case "E": break;
                case "W": lng = -lng; break;
            }

            var geotag = new Geotag();

            geotag.Latitude = lat.Value;
            geotag.Longitude = lng.Value;

            var alt = getAltitude(meta, debugHint);
            // Altitude is truncated to whole units, so 12.9 becomes 12.
            if (alt != null) geotag.Altitude = (int?)alt.Value;

            var direction = getDouble(meta, GPSDirection, debugHint);
            // Direction is stored times 100 and truncated, so 90.5 becomes 9050.
            if (direction != null) geotag.Direction = (int?)(direction.Value * 100);
            // The final check is delegated to Geotag.Normalize, and a false result discards the
            // whole tag.
            if (!geotag.Normalize()) return null;
            return geotag;
        }

        /// <summary>
        /// Gives Unspecified when metadata is unsupported, when orientation is absent, or when
        /// reading fails. Otherwise it returns the normalized value.
        /// </summary>
        internal static byte GetOrientation(BitmapFrame bm) {
            BitmapMetadata meta = null;
            try {
                meta = bm.Metadata as BitmapMetadata;
            } catch (NotSupportedException) {
                return PhotoOrientation.Unspecified;
            }
            try {
                var value = getInt32(meta, OrientationQuery, "GetOrientation");
                return value != null ? PhotoOrientation.Normalize(value.Value) : PhotoOrientation.Unspecified;
            } catch (Exception e) {
                Log.Debug(e, "Failed to get orientation.");
                return PhotoOrientation.Unspecified;
            }
        }

        /// <summary>
        /// Decodes the stream fully before reading orientation. The caller keeps ownership of the
        /// stream.
        /// </summary>
        public static byte GetOrientation(Stream stream) {
            return GetOrientation(CreateBitmap(stream, true));
        }

        /// <summary>
        /// Orientation is written as a 16-bit unsigned value, the type the metadata writer is given
        /// for this query.
        /// </summary>
        public static bool SetOrientation(string path, int orientation) {
            return UpdateImageMetaData(path, OrientationQuery, (UInt16)orientation);
        }

        /// <summary>
        /// Returns true after an in-place save or a full re-encode, and false for other formats,
        /// missing metadata, or any exception. A null value removes the query instead of setting
        /// it.
        /// </summary>
        public static bool UpdateImageMetaData(string path, string name, object value) {
            // 1) Try to update JPEG/TIFF metadata in place.
            // 2) If failed, save the new image with the new metadata.

            string newPath = null;

            try {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
                    // BitmapCacheOption.None makes the decoder read from the open file on demand.
                    // That is why the re-encode and save must happen inside this using block.
                    const BitmapCreateOptions bco = (BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile);

                    var bd = BitmapDecoder.Create(file, bco, BitmapCacheOption.None);

                    var ci = bd.CodecInfo;
                    if (ci == null || ci.FileExtensions == null) return false;

                    var isJpeg = false;
                    // The format is chosen from the codec's extension list. Codecs listing "jpeg"
                    // are JPEG, those listing "tiff" are TIFF, and every other codec returns
                    // false.
                    if (ci.FileExtensions.IndexOf("jpeg", 0, StringComparison.OrdinalIgnoreCase) >= 0) {
                        isJpeg = true;
                    } else if (ci.FileExtensions.IndexOf("tiff", 0, StringComparison.OrdinalIgnoreCase) < 0) {
                        return false;
                    }

                    var frame = bd.Frames[0];

                    // The meta data for the first frame.
                    var md = frame.Metadata as BitmapMetadata;
                    if (md == null) return false;

                    // The in-place writer can only succeed when the new value fits the space
                    // already reserved in the file.
                    var writer = frame.CreateInPlaceBitmapMetadataWriter();

                    setQueryValue(writer, name, value);

                    if (writer.TrySave()) {
                        return true;
                    }
                    // When in-place saving fails, a copy of the metadata gets 4096 bytes of
                    // padding so later edits can fit in place. The value is then set on the copy.
                    var md1 = md.Clone();
                    md1.SetQuery("/app1/ifd/PaddingSchema:Padding", 4096U);
                    setQueryValue(md1, name, value);
                    // Re-encodes with the codec matching the source, keeping the first frame's
                    // pixels, thumbnail and color contexts. Only the first frame is written.
                    var outEnc = (!isJpeg) ? (BitmapEncoder)(new TiffBitmapEncoder()) : new JpegBitmapEncoder();

                    outEnc.Frames.Add(BitmapFrame.Create(frame, frame.Thumbnail, md1, frame.ColorContexts));
                    newPath = Path.GetTempFileName();
                    using (var file2 = new FileStream(newPath, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                        outEnc.Save(file2);
                    }
                }

                // The copy runs after the source stream is closed, because the original is still
                // held open while decoding.
                File.Copy(newPath, path, true);

                return true;
            } catch (Exception e) {
                Log.Warn(e, "Failed to update image meta data. name={0}, value={1}, path={2}", name, value, path);
                return false;
            } finally {
                // Removes the temporary file whether the copy succeeded or not. A failure to
                // delete it is only logged.
                if (newPath != null) {
                    try {
                        RxIOUtil.ForceDeleteFile(newPath);
                    } catch (Exception e) {
                        Log.Warn(e, "Failed to delete temporary file.path={0}", path);
                    }
                }
            }
        }

        /// <summary>
        /// A null value means deleting the query rather than writing null.
        /// </summary>
        private static void setQueryValue(BitmapMetadata meta, string name, object value) {
            if (value != null) {
                meta.SetQuery(name, value);
            } else {
                meta.RemoveQuery(name);
            }
        }

        internal static bool IsDeviceNotReady(this Exception e) {
            if (e is DriveNotFoundException) return true;

            var hr = Win32Util.GetHResult(e);
            if (hr == null) return false;

            // The comparison is done on the signed int form of the HRESULT, so both constants are
            // cast with unchecked.
            var v = (int)hr.Value;
            if (v == unchecked((int)0x80070015) || // HRESULT_FROM_WIN32(ERROR_NOT_READY)
                v == unchecked((int)0x8007001F)) { // HRESULT_FROM_WIN32(ERROR_GEN_FAILURE)
                return true;
            }
            return false;
        }

        internal static bool IsNotFound(this Exception e) {
            // Treats a device that is not ready the same as a missing file or directory, so
            // callers fail at once instead of retrying.
            if (e is FileNotFoundException || e is DirectoryNotFoundException) {
                return true;
            }
            return IsDeviceNotReady(e);
        }

        /// <summary>
        /// Computes the MD5 hash of bytes.
        /// </summary>
        public static string ComputeMD5Hash(byte[] bin) {
            using (var shaM = System.Security.Cryptography.MD5.Create()) {
                return RxStringUtil.ToHexString(shaM.ComputeHash(bin), false);
            }
        }

        /// <summary>
        /// Computes the MD5 hash of stream.
        /// </summary>
        public static string ComputeMD5Hash(Stream stream) {
            using (var shaM = System.Security.Cryptography.MD5.Create()) {
                return RxStringUtil.ToHexString(shaM.ComputeHash(stream), false);
            }
        }

        /// <summary>
        /// Computes the MD5 hash of a range of bytes.
        /// </summary>
        public static string ComputeMD5Hash(byte[] bin, int offset, int count) {
            using (var shaM = System.Security.Cryptography.MD5.Create()) {
                return RxStringUtil.ToHexString(shaM.ComputeHash(bin, offset, count), false);
            }
        }

        private static ILogger _log;
        internal static ILogger Log {
            get {
                // Lazy creation without a lock. CompareExchange publishes only the first logger
                // stored, so concurrent first calls all get the same instance.
                if (_log == null) Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(SiteUtil)), null);
                return _log;
            }
        }

        /// <summary>
        /// 指定したStreamから BitmapFrame を作る。
        /// </summary>
        internal static BitmapFrame CreateBitmap(Stream stream, bool completed) {
            // Decoding does not cache the image, so the returned frame may read from the stream
            // later. With completed true, it waits until any ongoing download of the frame has
            // finished.
            var bs = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
            if (completed && bs.IsDownloading) {
                ImageUtil.WaitDownloaded(bs);
            }
            return bs;
        }
    }
}
