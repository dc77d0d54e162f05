/*
 * Maps one row of the SourceFolder table to an object through its DbColumn attributes, and keeps
 * two string columns that hold key-value properties. Local properties are stored as the prefix
 * "0:" followed by the JSON of a string dictionary. Client properties are stored as the prefix
 * "w.sf-0:" followed by the JSON of a ClientProperties wrapper. The Load methods check and strip
 * the prefix before parsing, while the Save methods only build the prefixed string in memory. The
 * internal Update methods change one value and then hand the whole entity to an
 * ISourceFolderMapper, together with the single matching name from Properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Util;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Entities
{
    [DbTable("SourceFolder")]
    public class DbSourceFolder : ISourceFolderRef
    {
        /// <summary>
        /// Names of the mapped properties, used in the lists passed to
        /// ISourceFolderMapper.UpdateSourceFolder. Each constant equals the C# property name, such
        /// as "SysId", not the lower-case column name given in DbColumn, such as "sysId".
        /// </summary>
        public static class Properties
        {
            public const string SysId = "SysId";
            public const string AccountId = "AccountId";
            public const string ScanType = "ScanType";
            public const string ServerType = "ServerType";
            public const string SourceId = "SourceId";
            public const string ParentId = "ParentId";
            public const string ServerId = "ServerId";
            public const string RelativePath = "RelativePath";
            public const string DevicePath = "DevicePath";
            public const string ServerName = "ServerName";
            public const string Name = "Name";
            public const string SortKey = "SortKey";
            public const string LocalProperty = "LocalProperty";
            public const string ClientProperty = "ClientProperty";
            public const string ServerPhotoCount = "ServerPhotoCount";
            public const string LastScanDate = "LastScanDate";
            public const string LastSyncDate = "LastSyncDate";
            public const string LastFetch = "LastFetch";
        }

        /// <summary>
        /// Version tags at the start of the stored property strings. When a stored value lacks its
        /// tag, the matching Load method reports an invalid model version and throws.
        /// </summary>
        private const string LocalPropertyPrefix = "0:";
        private const string ClientPropertyPrefix = "w.sf-0:";

        /// <summary>
        /// Auto-incremented key column; a new instance starts at ModelConstants.NullSysId.
        /// </summary>
        [DbColumn("sysId", DataType = DataType.Int32, Nullable = false, Unique = true, AutoIncrement = true)] // [PK]
        public int SysId
        {
            get { return _sysId; }
            set { _sysId = value; }
        }
        private int _sysId = ModelConstants.NullSysId;

        [DbColumn("accountId", DataType = DataType.Int32, Nullable = false)]
        public int AccountId
        {
            get { return _accountId; }
            set { _accountId = value; }
        }
        private int _accountId;

        [DbColumn("scanType", DataType = DataType.Int8, Nullable = false)]
        public FolderScanType ScanType
        {
            get { return _scanType; }
            set { _scanType = value; }
        }
        private FolderScanType _scanType;

        [DbColumn("serverType", DataType = DataType.String, Nullable = false)]
        public string ServerType
        {
            get { return _serverType; }
            set { _serverType = value; }
        }
        private string _serverType;
        
        [DbColumn("sourceId", DataType = DataType.Int32, Nullable = false)]
        public int SourceId
        {
            get { return _sourceId; }
            set { _sourceId = value; }
        }
        private int _sourceId;

        [DbColumn("parentId", DataType = DataType.Int32, Nullable = false)]
        public int ParentId
        {
            get { return _parentId; }
            set { _parentId = value; }
        }
        /// <summary>
        /// ParentId defaults to -1 for a new instance.
        /// </summary>
        private int _parentId = -1;

        [DbColumn("serverId", DataType = DataType.Int32, Nullable = false)]
        public int ServerId
        {
            get { return _serverId; }
            set { _serverId = value; }
        }
        /// <summary>
        /// Defaults to ModelConstants.NullServerId. IsInServer tests this value with
        /// ModelConstants.IsValidServerId.
        /// </summary>
        private int _serverId = ModelConstants.NullServerId;

        [DbColumn("relativePath", DataType = DataType.String, Nullable = false)]
        public string RelativePath
        {
            get { return _relativePath; }
            set { _relativePath = value; }
        }
        private string _relativePath;

        [DbColumn("devicePath", DataType = DataType.String, Nullable = false)]
        public string DevicePath
        {
            get { return _devicePath; }
            set { _devicePath = value; }
        }
        private string _devicePath;

        [DbColumn("serverName", DataType = DataType.String, Nullable = false)]
        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }
        private string _serverName;

        [DbColumn("name", DataType = DataType.String, Nullable = true)]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        private string _name;

        [DbColumn("sortKey", DataType = DataType.String, Nullable = false)]
        public string SortKey
        {
            get { return _sortKey; }
            set { _sortKey = value; }
        }
        private string _sortKey;

        /// <summary>
        /// Holds prefixed JSON text that LoadLocalProperties and SaveLocalProperties read and
        /// write; the column is nullable.
        /// </summary>
        [DbColumn("localProperty", DataType = DataType.String, Nullable = true)]
        public string LocalProperty
        {
            get { return _localProperty; }
            set { _localProperty = value; }
        }
        private string _localProperty;

        /// <summary>
        /// Holds prefixed JSON of a ClientProperties object, read and written through
        /// LoadClientProperties and SaveClientProperties.
        /// </summary>
        [DbColumn("clientProperty", DataType = DataType.String, Nullable = true)]
        public string ClientProperty
        {
            get { return _clientProperty; }
            set { _clientProperty = value; }
        }
        private string _clientProperty;

        [DbColumn("serverPhotoCount", DataType = DataType.Int32, Nullable = false)]
        public int ServerPhotoCount
        {
            get { return _serverPhotoCount; }
            set { _serverPhotoCount = value; }
        }
        private int _serverPhotoCount;

        [DbColumn("lastScanDate", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime LastScanDate
        {
            get { return _lastScanDate; }
            set { _lastScanDate = value; }
        }
        /// <summary>
        /// The three date columns are not nullable, so each starts at ModelConstants.NullDate for a
        /// new instance.
        /// </summary>
        private DateTime _lastScanDate = ModelConstants.NullDate;

        // 同期完了日時
        [DbColumn("lastSyncDate", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime LastSyncDate
        {
            get { return _lastSyncDate; }
            set { _lastSyncDate = value; }
        }
        private DateTime _lastSyncDate = ModelConstants.NullDate;

        [DbColumn("lastFetch", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime LastFetch
        {
            get { return _lastFetch; }
            set { _lastFetch = value; }
        }
        private DateTime _lastFetch = ModelConstants.NullDate;

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the clone shares the same Children list
        /// instance with the original.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Explicit interface member: code that holds an ISourceFolderRef sees the database SysId
        /// as the folder's Id.
        /// </summary>
        int ISourceFolderRef.Id
        {
            get { return SysId; }
        }

        /// <summary>
        /// Not marked with DbColumn, unlike the mapped properties above, and null unless it is
        /// assigned.
        /// </summary>
        public IList<DbSourceFolder> Children { get; set; }
        
        /// <summary>
        /// Returns a new empty dictionary when the column is null or empty. Example: "0:{"k":"v"}"
        /// loses its two-character prefix, and the remaining "{"k":"v"}" is parsed into one entry,
        /// k=v.
        /// </summary>
        public IDictionary<string, string> LoadLocalProperties()
        {
            string s = _localProperty;
            Dictionary<string, string> props = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s))
            {
                return props;
            }
            // The ordinal comparison makes this a plain character-by-character prefix test that
            // does not depend on culture. A mismatch is reported through OnModelVersionInvalid
            // before an ArgumentException that carries the raw text.
            if (!s.StartsWith(LocalPropertyPrefix, StringComparison.Ordinal))
            {
                ModelUtil.OnModelVersionInvalid(typeof(DbImportSource).Name + "-LocalProperty");
                throw new ArgumentException(s);
            }
            s = s.Substring(LocalPropertyPrefix.Length);
            return ModelUtil.FromJson<Dictionary<string, string>>(s);
        }

        /// <summary>
        /// Changes only the in-memory field; UpdateLocalProperties also sends it to the mapper. A
        /// null or empty dictionary leaves just the prefix "0:", with no JSON after it.
        /// </summary>
        public void SaveLocalProperties(IDictionary<string, string> props)
        {
            StringWriter w = new StringWriter();
            w.Write(LocalPropertyPrefix);
            if (props != null && props.Count > 0)
            {
                ModelUtil.WriteJson(w, props);
            }
            _localProperty = w.ToString();
        }

        /// <summary>
        /// Web 上で作られるフォルダに設定するプロパティ。<br/>
        /// Web との連携用オブジェクトに持たせるプロパティの互換性確保のために定義する。
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class ClientProperties
        {
            /// <summary>
            /// OptIn serialization writes only members that have JsonProperty, so the JSON holds a
            /// single "props" key.
            /// </summary>
            [JsonProperty("props")]
            public Dictionary<string, string> Props { get; set; }
        }

        /// <summary>
        /// Wraps the static overload. A missing value, or a wrapper whose Props is null, yields a
        /// fresh empty dictionary. Otherwise the deserialized dictionary itself is returned.
        /// </summary>
        public IDictionary<string, string> LoadClientProperties()
        {
            ClientProperties cp = LoadClientProperties(_clientProperty);
            if (cp != null && cp.Props != null)
            {
                return cp.Props;
            }
            else
            {
                return new Dictionary<string, string>();
            }
        }
        
        /// <summary>
        /// Returns null for null or empty input instead of throwing. A wrong prefix, by contrast,
        /// is reported and raises ArgumentException. Being public and static, it can parse a raw
        /// column string without an entity.
        /// </summary>
        public static ClientProperties LoadClientProperties(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            if (!s.StartsWith(ClientPropertyPrefix, StringComparison.Ordinal))
            {
                ModelUtil.OnModelVersionInvalid(typeof(DbImportSource).Name + "-ClientProperty");
                throw new ArgumentException(s);
            }
            s = s.Substring(ClientPropertyPrefix.Length);
            return ModelUtil.FromJson<ClientProperties>(s);
        }

        /// <summary>
        /// Always writes the prefix followed by a serialized ClientProperties object. A null or
        /// empty dictionary leaves Props unset on that object.
        /// </summary>
        public void SaveClientProperties(IDictionary<string, string> props)
        {
            StringWriter w = new StringWriter();
            w.Write(ClientPropertyPrefix);
            ClientProperties cp = new ClientProperties();
            if (!RxTypeUtil.IsNullOrEmpty(props))
            {
                // A Dictionary argument is stored as is and stays shared with the caller. Any
                // other IDictionary is copied into a new Dictionary, because Props is typed as the
                // concrete class.
                cp.Props = props as Dictionary<string, string> ?? new Dictionary<string, string>(props);
            }
            ModelUtil.WriteJson(w, cp);
            _clientProperty = w.ToString();
        }

        public bool IsInServer
        {
            // True only when ServerId passes ModelConstants.IsValidServerId.
            // DbSyncData.CreateSourceFolderUpdate checks this and returns null for folders that
            // fail it.
            get { return ModelConstants.IsValidServerId(ServerId); }
        }

        //------------------------------------------------------------------
        // 内部メソッド
        //------------------------------------------------------------------

        private static readonly string[] NameProps = { Properties.Name };
        /// <summary>
        /// One-element name lists shared by all instances, so each Update call passes the same
        /// array instead of building a new one.
        /// </summary>
        private static readonly string[] LocalPropertyProps = { Properties.LocalProperty };
        private static readonly string[] ClientPropertyProps = { Properties.ClientProperty };
        private static readonly string[] LastFetchProps = { Properties.LastFetch };
        private static readonly string[] LastSyncDateProps = { Properties.LastSyncDate };
        private static readonly string[] ScanTypeProps = { Properties.ScanType };

        /// <summary>
        /// Every Update method follows the same order: it changes the in-memory value first, then
        /// passes the entity with a one-name list to the mapper, so the mapper receives the new
        /// value.
        /// </summary>
        internal void UpdateName(ISourceFolderMapper folderDb, string name)
        {
            Name = name;
            // 更新
            folderDb.UpdateSourceFolder(this, NameProps, NameProps);
        }

        /// <summary>
        /// Serializes through SaveLocalProperties before the mapper call; a null dictionary is
        /// stored as the bare prefix.
        /// </summary>
        internal void UpdateLocalProperties(ISourceFolderMapper folderDb, IDictionary<string, string> props)
        {
            SaveLocalProperties(props);

            // 更新
            folderDb.UpdateSourceFolder(this, LocalPropertyProps, LocalPropertyProps);
        }

        /// <summary>
        /// Serializes through SaveClientProperties first, so the ClientProperty column holds the
        /// prefixed wrapper JSON when the mapper is called.
        /// </summary>
        internal void UpdateClientProperties(ISourceFolderMapper folderDb, IDictionary<string, string> props)
        {
            SaveClientProperties(props);

            // 更新
            folderDb.UpdateSourceFolder(this, ClientPropertyProps, ClientPropertyProps);
        }

        /// <summary>
        /// Only LastFetch is named in the list given to the mapper.
        /// </summary>
        internal void UpdateLastFetch(ISourceFolderMapper folderDb, DateTime lastFetch)
        {
            LastFetch = lastFetch;

            // 更新
            folderDb.UpdateSourceFolder(this, LastFetchProps, LastFetchProps);
        }

        internal void UpdateLastSyncDate(ISourceFolderMapper folderDb, DateTime lastSyncDate)
        {
            LastSyncDate = lastSyncDate;

            // 更新
            folderDb.UpdateSourceFolder(this, LastSyncDateProps, LastSyncDateProps);
        }

        /// <summary>
        /// ScanType is an enum stored as an Int8 column; only its name is passed to the mapper.
        /// </summary>
        internal void UpdateScanType(ISourceFolderMapper folderDb, FolderScanType scanType)
        {
            ScanType = scanType;

            // 更新
            folderDb.UpdateSourceFolder(this, ScanTypeProps, ScanTypeProps);
        }
    }
}
