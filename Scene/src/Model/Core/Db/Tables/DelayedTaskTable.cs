/*
 * Names of the DelayedTask table and its columns as constants for SQL text; changing a value
 * renames nothing in an existing database.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class DelayedTaskTable {
        public const string Table = "DelayedTask";
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string Type = "type";
        public const string Schedule = "schedule";
        public const string SearchKey = "searchKey";
        public const string Data1 = "data1";
        public const string Data2 = "data2";
        public const string Retry = "retry";
    }
}
