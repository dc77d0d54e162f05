/*
 * Names of the Profile table and its columns as string constants for SQL; each column value is the
 * constant name with a lowercase first letter.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class ProfileTable {
        public const string Table = "Profile";
        public const string SysId = "sysId";
        public const string AccountId = "accountId";
        public const string UserServerId = "userServerId";
        public const string Name = "name";
        public const string Nickname = "nickname";
        public const string SortKey = "sortKey";
        public const string Blocked = "blocked";
        public const string Friend = "friend";
        public const string ImageId = "imageId";
        public const string Color = "color";
        public const string LocalId = "localId";
        public const string LastFetch = "lastFetch";
    }
}
