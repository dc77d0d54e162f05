/*
 * Names of the SourceFolder table and its columns as string constants used in SQL text. Each value
 * must match the name in the stored schema.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class SourceFolderTable {
        public const string Table = "SourceFolder";
        /// <summary>
        /// Each column value is the constant name with its first letter lowercased, for example
        /// LastScanDate is "lastScanDate".
        /// </summary>
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string ScanType = "scanType";
        public const string ServerType = "serverType";
        public const string SourceId = "sourceId";
        public const string ParentId = "parentId";
        public const string ServerId = "serverId";
        public const string RelativePath = "relativePath";
        public const string DevicePath = "devicePath";
        public const string ServerName = "serverName";
        public const string Name = "name";
        public const string SortKey = "sortKey";
        public const string LocalProperty = "localProperty";
        public const string ClientProperty = "clientProperty";
        public const string ServerPhotoCount = "serverPhotoCount";
        public const string LastScanDate = "lastScanDate";
        public const string LastSyncDate = "lastSyncDate";
        public const string LastFetch = "lastFetch";
    }
}
