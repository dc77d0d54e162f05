/*
 * Represents one queued sync operation in the SyncData table: the group it belongs to, the kind of
 * operation, its status and its retry history. Static Create methods build Queued entries for
 * folder and photo deletes and for folder and import-source updates. They return null when the
 * item has no valid server-side id. Update payloads implement IData and are stored in the Data
 * column as the prefix "0:" plus JSON; they can be merged field by field and turned into server
 * request objects. Internal methods change status, data or retry counters and then pass the
 * entity, with the changed names, to an ISyncDataMapper.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Util;
using Scene.Model.Server.Values;
using Scene.Model.Util;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Entities
{
    [DbTable("SyncData")]
    public class DbSyncData
    {
        /// <summary>
        /// Names of the mapped properties, used in the lists passed to
        /// ISyncDataMapper.UpdateSyncData. Each matches the C# property name, not the lower-case
        /// column name.
        /// </summary>
        public static class Properties
        {
            public const string SysId = "SysId";
            public const string AccountId = "AccountId";
            public const string GroupType = "GroupType";
            public const string GroupId = "GroupId";
            public const string OpType = "OpType";
            public const string Status = "Status";
            public const string DataId = "DataId";
            public const string NumExec = "NumExec";
            public const string FirstExec = "FirstExec";
            public const string LastExec = "LastExec";
            public const string Data = "Data";
        }

        /// <summary>
        /// A 64-bit key, unlike the 32-bit SysId of DbSourceFolder; a new instance starts at
        /// ModelConstants.NullSysId.
        /// </summary>
        [DbColumn("sysId", DataType = DataType.Int64, Nullable = false, Unique = true, AutoIncrement = true)] // [PK]
        public long SysId
        {
            get { return _sysId; }
            set { _sysId = value; }
        }
        private long _sysId = ModelConstants.NullSysId;

        [DbColumn("accountId", DataType = DataType.Int32, Nullable = false)]
        public int AccountId {
            get { return _accountId; }
            set { _accountId = value; }
        }
        private int _accountId;

        [DbColumn("groupType", DataType = DataType.Int8, Nullable = false)]
        public SyncGroupType GroupType {
            get { return _groupType; }
            set { _groupType = value; }
        }
        private SyncGroupType _groupType;

        [DbColumn("groupId", DataType = DataType.Int32, Nullable = false)]
        public int GroupId {
            get { return _groupId; }
            set { _groupId = value; }
        }
        /// <summary>
        /// Defaults to -1 until a factory or caller assigns a group.
        /// </summary>
        private int _groupId = -1;

        [DbColumn("opType", DataType = DataType.Int16, Nullable = false)]
        public SyncOperationType OpType {
            get { return _opType; }
            set { _opType = value; }
        }
        private SyncOperationType _opType;

        [DbColumn("status", DataType = DataType.Int8, Nullable = false)]
        public SyncOperationStatus Status {
            get { return _status; }
            set { _status = value; }
        }
        private SyncOperationStatus _status;

        [DbColumn("dataId", DataType = DataType.Int64, Nullable = false)]
        public long DataId {
            get { return _dataId; }
            set { _dataId = value; }
        }
        /// <summary>
        /// Defaults to -1. The delete factories store a server id here, and the update factories
        /// store the local SysId.
        /// </summary>
        private long _dataId = -1;

        [DbColumn("numExec", DataType = DataType.Int32, Nullable = false)]
        public int NumExec {
            get { return _numExec; }
            set { _numExec = value; }
        }
        /// <summary>
        /// Counts failed sends recorded by SendFailed. A value of 0 means no failure has been
        /// recorded yet, and FirstExec stays at NullDate until the first failure.
        /// </summary>
        private int _numExec;

        [DbColumn("firstExec", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime FirstExec {
            get { return _firstExec; }
            set { _firstExec = value; }
        }
        private DateTime _firstExec = ModelConstants.NullDate;

        [DbColumn("lastExec", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime LastExec {
            get { return _lastExec; }
            set { _lastExec = value; }
        }
        private DateTime _lastExec = ModelConstants.NullDate;

        [DbColumn("data", DataType = DataType.String, Nullable = true)]
        public string Data {
            get { return _data; }
            set { _data = value; }
        }
        private string _data;

        /// <summary>
        /// Shallow copy through MemberwiseClone. Every field is a value type or a string, so
        /// reassigning a field on the copy does not affect the original.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Uses the folder's ServerId as DataId and files the delete under the folder's import
        /// source, SourceId. Returns null when ServerId is not valid.
        /// </summary>
        public static DbSyncData CreateSourceFolderDelete(DbSourceFolder folder)
        {
            if (!ModelConstants.IsValidServerId(folder.ServerId))
            {
                return null;
            }
            return new DbSyncData {
                GroupType = SyncGroupType.ImportSource,
                GroupId = folder.SourceId,
                OpType = SyncOperationType.SourceFolderDelete,
                Status = SyncOperationStatus.Queued,
                DataId = folder.ServerId,
            };
        }

        /// <summary>
        /// The server id check runs first, so a non-source photo without a valid server id returns
        /// null instead of throwing. RefId1 becomes the group id under SyncGroupType.SourceFolder.
        /// </summary>
        public static DbSyncData CreateSourcePhotoDelete(IPhotoRef photo)
        {
            if (!ModelConstants.IsValidServerId(photo.ServerId))
            {
                return null;
            }
            if (photo.Type != PhotoType.Source)
            {
                throw new InvalidOperationException("Not source photo. type=" + photo.Type);
            }
            return new DbSyncData {
                GroupType = SyncGroupType.SourceFolder,
                GroupId = photo.RefId1,
                OpType = SyncOperationType.SourcePhotoDelete,
                Status = SyncOperationStatus.Queued,
                DataId = photo.ServerId,
            };
        }

        /// <summary>
        /// Unlike the delete factories, both the group id and the data id are the local SysId, and
        /// the payload is serialized into Data. A folder that fails IsInServer yields null.
        /// </summary>
        public static DbSyncData CreateSourceFolderUpdate(DbSourceFolder folder, SourceFolderUpdateData data)
        {
            if (!folder.IsInServer)
            {
                return null;
            }
            return new DbSyncData {
                GroupType = SyncGroupType.SourceFolder,
                GroupId = folder.SysId,
                OpType = SyncOperationType.SourceFolderUpdate,
                Status = SyncOperationStatus.Queued,
                DataId = folder.SysId,
                Data = data.Serialize()
            };
        }

        /// <summary>
        /// Same shape as CreateSourceFolderUpdate, keyed by the import source's SysId under
        /// SyncGroupType.ImportSource.
        /// </summary>
        public static DbSyncData CreateImportSourceUpdate(DbImportSource source, ImportSourceUpdateData data)
        {
            if (!source.IsInServer)
            {
                return null;
            }
            return new DbSyncData {
                GroupType = SyncGroupType.ImportSource,
                GroupId = source.SysId,
                OpType = SyncOperationType.ImportSourceUpdate,
                Status = SyncOperationStatus.Queued,
                DataId = source.SysId,
                Data = data.Serialize()
            };
        }

        //------------------------------------------------------------------
        // 内部メソッド
        //------------------------------------------------------------------

        private readonly string[] FailedProps = {
            Properties.Status, Properties.NumExec, Properties.FirstExec, Properties.LastExec,
        };

        /// <summary>
        /// Acts only on an entry in Sending state; any other status returns with no change. It puts
        /// the entry back in the queue and counts the attempt. With NumExec 0, NumExec becomes 1
        /// and FirstExec is set to now. With NumExec 3, NumExec becomes 4 and FirstExec is kept.
        /// LastExec is always set to now in UTC.
        /// </summary>
        internal void SendFailed(ISyncDataMapper syncDb)
        {
            if (Status != SyncOperationStatus.Sending)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            Status = SyncOperationStatus.Queued;
            if (NumExec <= 0)
            {
                NumExec = 1;
                FirstExec = now;
            }
            else
            {
                ++NumExec;
            }
            LastExec = now;
            // Passes the four names in FailedProps, which cover every field changed above.
            syncDb.UpdateSyncData(this, FailedProps, FailedProps);
        }

        private readonly string[] DataAndStatusProps = { Properties.Status, Properties.Data };

        /// <summary>
        /// A null payload clears Data to null. Status and data are handed to the mapper in a single
        /// call.
        /// </summary>
        internal void UpdateData(ISyncDataMapper syncDb, IData data, SyncOperationStatus status)
        {
            Data = data != null ? data.Serialize() : null;
            Status = status;
            syncDb.UpdateSyncData(this, DataAndStatusProps, DataAndStatusProps);
        }

        private readonly string[] StatusProps = { Properties.Status, Properties.Data };

        /// <summary>
        /// Returns early when the status is unchanged, so a repeated status makes no mapper call.
        /// </summary>
        internal void UpdateStatus(ISyncDataMapper syncDb, SyncOperationStatus status)
        {
            if (Status == status)
            {
                return;
            }
            Status = status;
            syncDb.UpdateSyncData(this, StatusProps, StatusProps);
        }

        /// <summary>
        /// A payload stored in the Data column. Serialize produces text with a "0:" prefix that the
        /// matching static Deserialize accepts.
        /// </summary>
        public interface IData
        {
            string Serialize();
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class ImportSourceUpdateData : IData
        {
            private const string Prefix = "0:";

            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("path")]
            public string Path { get; set; }
            [JsonProperty("sort_key")]
            public string SortKey { get; set; }
            [JsonProperty("client_property")]
            public string ClientProperty { get; set; }

            /// <summary>
            /// Writes "0:" followed by the JSON of the members marked with JsonProperty.
            /// </summary>
            public string Serialize()
            {
                using (StringWriter writer = new StringWriter()) {
                    writer.Write(Prefix);
                    ModelUtil.WriteJson(writer, this);
                    writer.Flush();
                    return writer.ToString();
                }
            }
            /// <summary>
            /// True when no field is set, meaning the payload carries no change.
            /// </summary>
            public bool IsEmpty
            {
                get { return Name == null && Path == null && SortKey == null && ClientProperty == null; }
            }

            /// <summary>
            /// Null, empty or unprefixed input is reported through OnModelVersionInvalid and
            /// returns null instead of throwing, so callers must check the result.
            /// </summary>
            public static ImportSourceUpdateData Deserialize(string serialized)
            {
                if (string.IsNullOrEmpty(serialized) || !serialized.StartsWith(Prefix, StringComparison.Ordinal)) {
                    ModelUtil.OnModelVersionInvalid("ImportSourceUpdateData:" + serialized);
                    return null;
                }
                return ModelUtil.FromJson<ImportSourceUpdateData>(serialized.Substring(Prefix.Length));
            }

            /// <summary>
            /// Newer values win field by field, and null means no change. Example: with Name="A"
            /// and SortKey="x" here, and Name="B" and SortKey=null in newValues, the result is
            /// Name="B" and SortKey="x". newValues itself must not be null.
            /// </summary>
            public void Merge(ImportSourceUpdateData newValues)
            {
                if (newValues.Name != null) {
                    Name = newValues.Name;
                }
                if (newValues.Path != null) {
                    Path = newValues.Path;
                }
                if (newValues.SortKey != null) {
                    SortKey = newValues.SortKey;
                }
                if (newValues.ClientProperty != null) {
                    ClientProperty = newValues.ClientProperty;
                }
            }

            /// <summary>
            /// Copies only the fields that are set, so request members for unset fields keep their
            /// defaults.
            /// </summary>
            public RnImportSourceUpdateRequest CreateRequest()
            {
                RnImportSourceUpdateRequest req = new RnImportSourceUpdateRequest();
                if (Name != null) {
                    req.Name = Name;
                }
                if (Path != null) {
                    req.Path = Path;
                }
                if (SortKey != null) {
                    req.SortKey = SortKey;
                }
                if (ClientProperty != null) {
                    req.ClientProperty = ClientProperty;
                }
                return req;
            }
        }

        /// <summary>
        /// Same format, prefix and rules as ImportSourceUpdateData, but without a path field.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class SourceFolderUpdateData : IData
        {
            private const string Prefix = "0:";

            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("sort_key")]
            public string SortKey { get; set; }
            [JsonProperty("client_property")]
            public string ClientProperty { get; set; }

            public string Serialize()
            {
                using (StringWriter writer = new StringWriter()) {
                    writer.Write(Prefix);
                    ModelUtil.WriteJson(writer, this);
                    writer.Flush();
                    return writer.ToString();
                }
            }
            public bool IsEmpty
            {
                get { return Name == null && SortKey == null && ClientProperty == null; }
            }

            public static SourceFolderUpdateData Deserialize(string serialized)
            {
                if (string.IsNullOrEmpty(serialized) || !serialized.StartsWith(Prefix, StringComparison.Ordinal)) {
                    ModelUtil.OnModelVersionInvalid("SourceFolderUpdateData:" + serialized);
                    return null;
                }
                return ModelUtil.FromJson<SourceFolderUpdateData>(serialized.Substring(Prefix.Length));
            }

            public void Merge(SourceFolderUpdateData newValues)
            {
                if (newValues.Name != null) {
                    Name = newValues.Name;
                }
                if (newValues.SortKey != null) {
                    SortKey = newValues.SortKey;
                }
                if (newValues.ClientProperty != null) {
                    ClientProperty = newValues.ClientProperty;
                }
            }

            /// <summary>
            /// Name is sent as the request's Caption; SortKey and ClientProperty map to members
            /// with the same names.
            /// </summary>
            public RnSourceFolderUpdateRequest CreateRequest()
            {
                RnSourceFolderUpdateRequest req = new RnSourceFolderUpdateRequest();
                if (Name != null) {
                    req.Caption = Name;
                }
                if (SortKey != null) {
                    req.SortKey = SortKey;
                }
                if (ClientProperty != null) {
                    req.ClientProperty = ClientProperty;
                }
                return req;
            }
        }

        /// <summary>
        /// Constant true: every entry is reported as retryable.
        /// </summary>
        public bool CanRetry
        {
            get { return true; }
        }
    }
}
