/*
 * Names of the Account table and its columns as string constants, so SQL text built elsewhere
 * spells them one way. Each value must equal the name in the database schema.
 */
namespace Scene.Model.Core.Db.Tables {
    public static class AccountTable {
        /// <summary>
        /// Const strings are copied into calling assemblies at compile time, so a changed value
        /// needs those assemblies rebuilt.
        /// </summary>
        public const string Table = "Account";
        public const string SysId = "sysId";
        public const string LocalId = "localId";
        public const string ServerId = "serverId";
        public const string ProfileId = "profileId";
        public const string Status = "status";
        public const string ClientId = "clientId";
        public const string Lang = "lang";
        public const string TimeZoneOffset = "timeZoneOffset";
        public const string Email = "email";
        public const string Birthday = "birthday";
        public const string Gender = "gender";
        public const string Advertisable = "advertisable";
        public const string RegisteredAt = "registeredAt";
        public const string AuthToken = "authToken";
        public const string LastFetch = "lastFetch";
        public const string SyncPhotoCount = "syncPhotoCount";
        public const string SyncPhotoLimit = "syncPhotoLimit";
    }
}
