/*
 * Maps one row of the Client table: each DbColumn-tagged property wraps a private field, and the
 * Properties constants name those properties. UpdateName passes a one-entry list of them to
 * IClientMapper.UpdateClient, so only the name column is written.
 */
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;


namespace Scene.Model.Core.Db.Entities
{
    [DbTable("Client")]
    public class DbClient
    {
        public static class Properties
        {
            public const string SysId = "SysId";
            public const string AccountId = "AccountId";
            public const string ServerId = "ServerId";
            public const string Type = "Type";
            public const string Name = "Name";
            public const string Model = "Model";
            public const string UniqueDeviceId = "UniqueDeviceId";
        }

        /// <summary>
        /// Static, so every instance shares this one array; it lists the only property that
        /// UpdateName writes.
        /// </summary>
        private static readonly string[] NameProps = new[] { Properties.Name };

        /// <summary>
        /// Starts as ModelConstants.NullSysId; the column is auto-increment, so the database
        /// generates the stored value.
        /// </summary>
        private int _sysId = ModelConstants.NullSysId;
        private int _accountId;
        private string _serverId;
        private string _type;
        private string _name;
        private string _model;
        private string _uniqueDeviceId;


        [DbColumn("sysId", DataType = DataType.Int32, AutoIncrement = true, Nullable = false, Unique = true)]
        public int SysId
        {
            get { return _sysId; }
            set { _sysId = value; }
        }

        [DbColumn("accountId", DataType = DataType.Int32, Nullable = false)]
        public int AccountId
        {
            get { return _accountId; }
            set { _accountId = value; }
        }

        [DbColumn("serverId", DataType = DataType.String, Nullable = true)]
        public string ServerId
        {
            get { return _serverId; }
            set { _serverId = value; }
        }

        [DbColumn("type", DataType = DataType.String, Nullable = false)]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DbColumn("name", DataType = DataType.String, Nullable = true)]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DbColumn("model", DataType = DataType.String, Nullable=true)]
        public string Model
        {
            get { return _model; }
            set { _model = value; }
        }

        [DbColumn("uniqueDeviceId", DataType = DataType.String, Nullable=true)]
        public string UniqueDeviceId
        {
            get { return _uniqueDeviceId; }
            set { _uniqueDeviceId = value; }
        }

        /// <summary>
        /// Shallow copy; all fields are ints or immutable strings.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        #region Entity Logic
        /// <summary>
        /// Depends only on ServerId being non-null: an empty string still counts as in server, and
        /// a client with no serverId counts as not.
        /// </summary>
        public bool IsInServer
        {
            get { return ServerId != null; }
        }

        /// <summary>
        /// Assigns through the Name property and then writes only the name column; the in-memory
        /// name stays changed if UpdateClient throws.
        /// </summary>
        internal void UpdateName(IClientMapper clientDb, string name)
        {
            Name = name;
            clientDb.UpdateClient(this, NameProps, NameProps);
        }
        #endregion
    }
}
