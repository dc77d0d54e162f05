/*
 * Table and column names of the Client table as constants; the values are spliced into SQL, so
 * they must match the schema exactly.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class ClientTable {
        public const string Table = "Client";
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string ServerId = "serverId";
        public const string Type = "type";
        public const string Name = "name";
        public const string Model = "model";
        public const string UniqueDeviceId = "uniqueDeviceId";
    }
}
