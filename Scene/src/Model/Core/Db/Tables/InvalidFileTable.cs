/*
 * Names of the InvalidFile table and its columns as constants; values must match the schema's
 * names exactly.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class InvalidFileTable {
        public const string Table = "InvalidFile";
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string SourceId = "sourceId";
        public const string Uri = "uri";
        public const string FileDate = "fileDate";
        public const string Retry = "retry";
        public const string LastCheck = "lastCheck";
    }
}
