/*
 * Names of the ImportSource table and its columns as string constants for SQL text. Each column
 * constant's value is the constant name with its first letter lowercased.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class ImportSourceTable {
        public const string Table = "ImportSource";
        /// <summary>
        /// A column renamed here must be renamed in the stored schema as well, or statements using
        /// it will fail.
        /// </summary>
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string ServerId = "serverId";
        public const string SiteType = "siteType";
        public const string ServerType = "serverType";
        public const string DeviceId = "deviceId";
        public const string Path = "path";
        public const string Name = "name";
        public const string Caption = "caption";
        public const string LocalProperty = "localProperty";
        public const string ClientProperty = "clientProperty";
        public const string ClientId = "clientId";
        public const string SortKey = "sortKey";
        public const string DefaultScan = "defaultScan";
        public const string LastScanDate = "lastScanDate";
        public const string LastFetch = "lastFetch";
    }
}
