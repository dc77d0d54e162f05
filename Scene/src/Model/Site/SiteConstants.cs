/*
 * String constants shared by site code: the config file name, digest prefixes and whether scans
 * follow shortcuts. It also holds a local folder's device id prefixes, with helpers that build ids
 * and tell a file id from a temp id by prefix.
 */
using System;

namespace Scene.Model.Site {
    public static class SiteConstants {
        public const string ConfigFile = ".scene";
        public const string DigestThumb16kPrefix = "md5-t16k:";
        public const string DigestAllPrefix = "md5:";

        public const bool ScanFolderFollowShortcut = false;

        public static class LocalFolder {
            public static class DeviceId {
                public const string FilePrefix = "local.id:";
                public const string TempPrefix = "tmp:";

                /// <summary>
                /// Example: id "abc" gives "local.id:abc".
                /// </summary>
                public static string NewFileId(string id) {
                    return FilePrefix + id;
                }

                public static string NewTempId(string id) {
                    return TempPrefix + Model.Util.ModelUtil.NewId();
                }

                /// <summary>
                /// Ordinal prefix test; a null or empty id is neither a file id nor a temp id.
                /// </summary>
                public static bool IsFile(string deviceId) {
                    if (String.IsNullOrEmpty(deviceId)) return false;
                    return deviceId.StartsWith(FilePrefix, StringComparison.Ordinal);
                }

                public static bool IsTemp(string deviceId) {
                    if (String.IsNullOrEmpty(deviceId)) return false;
                    return deviceId.StartsWith(TempPrefix, StringComparison.Ordinal);
                }
            }

            public static class File {
                public const string Id = "id";
            }

            public static class Server {
                public const string DriveType = "type";
                public const string DriveLabel = "label";
                public const string LastModified = "lastModified";
            }
        }
    }
}
