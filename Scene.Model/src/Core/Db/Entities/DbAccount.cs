/*
 * Maps one row of the Account table to an object: each DbColumn-tagged property wraps a private
 * field, and the Properties constants name those properties so callers can choose which columns an
 * update writes. The Entity Logic methods first change fields in memory. They then hand the whole
 * object, with a fixed list of property names, to IAccountMapper.UpdateAccount, so only those
 * columns are sent. IsQuotaExceeded reads the two sync photo fields that UpdateSyncPhotoCount
 * keeps up to date.
 */
using System;

using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;

using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Entities
{
    [DbTable("Account")]
    public class DbAccount
    {
        /// <summary>
        /// These strings match the C# property names, not the lower-case column names in the
        /// DbColumn attributes; they are what the property lists given to UpdateAccount hold.
        /// </summary>
        public static class Properties
        {
            public const string SysId = "SysId";
            public const string LocalId = "LocalId";
            public const string ServerId = "ServerId";
            public const string ProfileId = "ProfileId";
            public const string Status = "Status";
            public const string ClientId = "ClientId";
            public const string Lang = "Lang";
            public const string TimeZoneOffset = "TimeZoneOffset";
            public const string Email = "Email";
            public const string Birthday = "Birthday";
            public const string Gender = "Gender";
            public const string Advertisable = "Advertisable";
            public const string RegisteredAt = "RegisteredAt";
            public const string AuthToken = "AuthToken";
            public const string LastFetch = "LastFetch";
            public const string SyncPhotoCount = "SyncPhotoCount";
            public const string SyncPhotoLimit = "SyncPhotoLimit";
        }

        /// <summary>
        /// Starts as ModelConstants.NullSysId; the column is declared auto-increment, so the
        /// database generates the stored value.
        /// </summary>
        private int _sysId = ModelConstants.NullSysId;
        private string _localId;
        private string _serverId;
        private int _profileId;
        private AccountStatus _status;
        /// <summary>
        /// Defaults to -1 rather than 0 until a client id is assigned.
        /// </summary>
        private int _clientId = -1;
        private string _lang;
        private int _timeZoneOffset;
        private string _email;
        private DateTime? _birthday;
        private Gender _gender;
        private bool _advertisable;
        private DateTime _registeredAt;
        private string _authToken;
        /// <summary>
        /// Defaults to ModelConstants.NullDate, since the column is non-nullable and a plain
        /// DateTime cannot hold null.
        /// </summary>
        private DateTime _lastFetch = ModelConstants.NullDate;
        private int _syncPhotoCount;
        /// <summary>
        /// The default of -1 means no quota: IsQuotaExceeded ignores any limit of zero or below.
        /// </summary>
        private int _syncPhotoLimit = -1;


        [DbColumn("sysId", DataType = DataType.Int32, AutoIncrement = true, Nullable = false, Unique = true)]
        public int SysId
        {
            get { return _sysId; }
            set { _sysId = value; }
        }

        [DbColumn("localId", DataType = DataType.String, Nullable = false)]
        public string LocalId
        {
            get { return _localId; }
            set { _localId = value; }
        }

        [DbColumn("serverId", DataType = DataType.String, Nullable = true)]
        public string ServerId
        {
            get { return _serverId; }
            set { _serverId = value; }
        }

        [DbColumn("profileId", DataType = DataType.Int32, Nullable = false)]
        public int ProfileId
        {
            get { return _profileId; }
            set { _profileId = value; }
        }

        /// <summary>
        /// Stored as a byte column although the property is the AccountStatus enum; Gender is
        /// handled the same way.
        /// </summary>
        [DbColumn("status", DataType = DataType.Byte, Nullable = false)]
        public AccountStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        [DbColumn("clientId", DataType = DataType.Int32, Nullable = false)]
        public int ClientId
        {
            get { return _clientId; }
            set { _clientId = value; }
        }

        [DbColumn("lang", DataType = DataType.String, Nullable = true)]
        public string Lang
        {
            get { return _lang; }
            set { _lang = value; }
        }

        [DbColumn("timeZoneOffset", DataType = DataType.Int32, Nullable = false)]
        public int TimeZoneOffset
        {
            get { return _timeZoneOffset; }
            set { _timeZoneOffset = value; }
        }

        [DbColumn("email", DataType = DataType.String, Nullable = true)]
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        [DbColumn("birthday", DataType = DataType.Date, Nullable = true)]
        public DateTime? Birthday
        {
            get { return _birthday; }
            set { _birthday = value; }
        }

        [DbColumn("gender", DataType = DataType.Byte, Nullable = false)]
        public Gender Gender
        {
            get { return _gender; }
            set { _gender = value; }
        }

        [DbColumn("advertisable", DataType = DataType.Boolean, Nullable = false)]
        public bool Advertisable
        {
            get { return _advertisable; }
            set { _advertisable = value; }
        }

        [DbColumn("registeredAt", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime RegisteredAt
        {
            get { return _registeredAt; }
            set { _registeredAt = value; }
        }

        [DbColumn("authToken", DataType = DataType.String, Nullable = true)]
        public string AuthToken
        {
            get { return _authToken; }
            set { _authToken = value; }
        }

        [DbColumn("lastFetch", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime LastFetch
        {
            get { return _lastFetch; }
            set { _lastFetch = value; }
        }

        [DbColumn("syncPhotoCount", DataType = DataType.Int32, Nullable = false)]
        public int SyncPhotoCount
        {
            get { return _syncPhotoCount; }
            set { _syncPhotoCount = value; }
        }

        [DbColumn("syncPhotoLimit", DataType = DataType.Int32, Nullable = false)]
        public int SyncPhotoLimit
        {
            get { return _syncPhotoLimit; }
            set { _syncPhotoLimit = value; }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. All fields are value types or immutable strings,
        /// and the clone shares the readonly property-name arrays with the original.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        #region Entity Logic
        /// <summary>
        /// Column selection for UpdateAuthToken: only the AuthToken property is written.
        /// </summary>
        private readonly string[] AuthTokenProps = new[] {
            Properties.AuthToken
        };

        /// <summary>
        /// UpdateSyncPhotoCount writes these two columns in a single UpdateAccount call.
        /// </summary>
        private readonly string[] SyncPhotoCountProps = new[] {
            Properties.SyncPhotoCount,
            Properties.LastFetch
        };


        /// <summary>
        /// True only when a positive limit is set and the count has reached it. A limit of 100 with
        /// a count of 100 gives true, and a count of 99 gives false. The default limit of -1, or a
        /// limit of 0, gives false for any count.
        /// </summary>
        public bool IsQuotaExceeded
        {
            get { return _syncPhotoLimit > 0 && _syncPhotoCount >= _syncPhotoLimit; }
        }


        /// <summary>
        /// Sets the field before the mapper call, so if UpdateAccount throws, the object keeps the
        /// new token even though the stored row may not have it. The same array is passed for both
        /// property-list parameters.
        /// </summary>
        public void UpdateAuthToken(IAccountMapper accountDb, string authToken)
        {
            _authToken = authToken;
            accountDb.UpdateAccount(this, AuthTokenProps, AuthTokenProps);
        }

        /// <summary>
        /// Replaces the count rather than adding to it; both values change in memory, and then
        /// UpdateAccount is asked to write just those two columns.
        /// </summary>
        public void UpdateSyncPhotoCount(
            IAccountMapper accountDb, int syncPhotoCount, DateTime lastFetch)
        {
            _syncPhotoCount = syncPhotoCount;
            _lastFetch = lastFetch;
            accountDb.UpdateAccount(this, SyncPhotoCountProps, SyncPhotoCountProps);
        }
        #endregion
    }
}
