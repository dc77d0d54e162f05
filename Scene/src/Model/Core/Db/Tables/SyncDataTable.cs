/*
 * Names of the SyncData table and its columns as constants; each column value is the constant name
 * with a lowercase first letter.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class SyncDataTable {
        public const string Table = "SyncData";
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string GroupType = "groupType";
        public const string GroupId = "groupId";
        public const string OpType = "opType";
        public const string Status = "status";
        public const string DataId = "dataId";
        public const string NumExec = "numExec";
        public const string FirstExec = "firstExec";
        public const string LastExec = "lastExec";
        public const string Data = "data";
    }
}
