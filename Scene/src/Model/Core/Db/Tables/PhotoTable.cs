/*
 * Names of the Photo table and its columns as string constants used to build SQL. A value here
 * must equal the column name in the database.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class PhotoTable {
        public const string Table = "Photo";
        /// <summary>
        /// Each column value is its constant's name with the first letter lowercased, for example
        /// DateTaken is "dateTaken" and IdxN1 is "idxN1". New columns should follow the same rule.
        /// </summary>
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string Type = "type";
        public const string ContainerId = "containerId";
        public const string ServerId = "serverId";
        public const string RefId1 = "refId1";
        public const string DateTaken = "dateTaken";
        public const string CreatedAt = "createdAt";
        public const string SortKey = "sortKey";
        public const string Movie = "movie";
        public const string UniqueKey = "uniqueKey";
        public const string OrientationAdjust = "orientationAdjust";
        public const string OwnerId = "ownerId";
        public const string OwnerServerId = "ownerServerId";
        public const string PixnailId = "pixnailId";
        public const string UploadStatus = "uploadStatus";
        public const string UploadDate = "uploadDate";
        public const string ServerRev = "serverRev";
        public const string Geotag = "geotag";
        public const string FileName = "fileName";
        public const string ClientProperty = "clientProperty";
        public const string IdxN1 = "idxN1";
        public const string IdxS1 = "idxS1";
        public const string OptionS1 = "optionS1";
    }
}
