/*
 * Names of the Pixnail table and its columns as string constants used to build SQL. Each value
 * must match the stored schema, since it goes into SQL text as is.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class PixnailTable {
        public const string Table = "Pixnail";
        /// <summary>
        /// Each column value is the constant name with only its first letter lowercased, for
        /// example FileSize is "fileSize".
        /// </summary>
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string LocalId = "localId";
        public const string ServerId = "serverId";
        public const string InfoLevel = "infoLevel";
        public const string LocalAvailability = "localAvailability";
        public const string UploadStatus = "uploadStatus";
        public const string DelayedAction = "delayedAction";
        public const string OwnerId = "ownerId";
        public const string OwnerServerId = "ownerServerId";
        public const string DateTaken = "dateTaken";
        public const string FileName = "fileName";
        public const string Digest = "digest";
        public const string Movie = "movie";
        public const string Width = "width";
        public const string Height = "height";
        public const string FileSize = "fileSize";
        public const string MovieLength = "movieLength";
        public const string Geotag = "geotag";
        /// <summary>
        /// Acronyms inside a name keep their case: ExifISOSensitivity is "exifISOSensitivity" and
        /// ExifFNumber is "exifFNumber".
        /// </summary>
        public const string ExifISOSensitivity = "exifISOSensitivity";
        public const string ExifExposureTime = "exifExposureTime";
        public const string ExifFNumber = "exifFNumber";
        public const string ExifFlash = "exifFlash";
        public const string ExifAutoWhiteBalance = "exifAutoWhiteBalance";
        public const string ExifExposureBiasValue = "exifExposureBiasValue";
        public const string ExifCameraMakerName = "exifCameraMakerName";
        public const string ExifCameraModel = "exifCameraModel";
        public const string ExifFocalLength = "exifFocalLength";
        public const string CreatedAt = "createdAt";
        public const string ServerImportedAt = "serverImportedAt";
        public const string ImportClientType = "importClientType";
        public const string ImportClientName = "importClientName";
        public const string ImportSourceType = "importSourceType";
        public const string ImportSourceName = "importSourceName";
        public const string ImportSourcePath = "importSourcePath";
        public const string ClientProperty = "clientProperty";
    }
}
