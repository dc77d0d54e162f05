/*
 * Maps one row of the DelayedTask table: a task type, a schedule time, a search key, two string
 * payloads and a retry counter. CreateDeleteDirectory builds a DirectoryDelete task in memory.
 * UpdateRetry raises the retry count, moves the schedule and writes just those two columns through
 * IDelayedTaskMapper.
 */
using System;

using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Values;


namespace Scene.Model.Core.Db.Entities
{
    [DbTable("DelayedTask")]
    public class DbDelayedTask
    {
        public static class Properties
        {
            public const string SysId = "SysId";
            public const string AccountId = "AccountId";
            public const string Type = "Type";
            public const string Schedule = "Schedule";
            public const string SearchKey = "SearchKey";
            public const string Data1 = "Data1";
            public const string Data2 = "Data2";
            public const string Retry = "Retry";
        }

        /// <summary>
        /// Columns written by UpdateRetry; Retry and Schedule are always changed together there.
        /// </summary>
        private readonly string[] RetryProps = new[] { Properties.Retry, Properties.Schedule };

        /// <summary>
        /// This key is 64-bit, unlike SysId in DbAccount and DbClient, but it still starts as
        /// ModelConstants.NullSysId widened to long.
        /// </summary>
        private long _sysId = ModelConstants.NullSysId;
        /// <summary>
        /// Stays -1 until an account is set; CreateDeleteDirectory leaves it at -1.
        /// </summary>
        private int _accountId = -1;
        private DelayedTaskType _type;
        /// <summary>
        /// Defaults to NullDate because the schedule column is non-nullable.
        /// </summary>
        private DateTime _schedule = ModelConstants.NullDate;
        private string _searchKey;
        private string _data1;
        private string _data2;
        private int _retry;


        [DbColumn("sysId", DataType = DataType.Int64, AutoIncrement = true, Nullable = false, Unique = true)]
        public long SysId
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

        [DbColumn("type", DataType = DataType.Byte, Nullable = false)]
        public DelayedTaskType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DbColumn("schedule", DataType = DataType.DateTime2, Nullable = false)]
        public DateTime Schedule
        {
            get { return _schedule; }
            set { _schedule = value; }
        }

        [DbColumn("searchKey", DataType = DataType.String, Nullable = true)]
        public string SearchKey
        {
            get { return _searchKey; }
            set { _searchKey = value; }
        }

        [DbColumn("data1", DataType = DataType.String, Nullable = true)]
        public string Data1
        {
            get { return _data1; }
            set { _data1 = value; }
        }

        [DbColumn("data2", DataType = DataType.String, Nullable = true)]
        public string Data2
        {
            get { return _data2; }
            set { _data2 = value; }
        }

        [DbColumn("retry", DataType = DataType.Int32, Nullable = false)]
        public int Retry
        {
            get { return _retry; }
            set { _retry = value; }
        }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Sets only the type and the path: the path goes in Data1, and SearchKey and Data2 stay
        /// null. AccountId -1, Schedule NullDate, Retry 0 and SysId NullSysId keep their field
        /// defaults. Nothing is written to the database here.
        /// </summary>
        public static DbDelayedTask CreateDeleteDirectory(string path)
        {
            return new DbDelayedTask {
                Type = DelayedTaskType.DirectoryDelete,
                SearchKey = null,
                Data1 = path,
                Data2 = null
            };
        }

        #region Entity Logic
        /// <summary>
        /// Increments the count before writing: a task with Retry 2 becomes 3 with the given
        /// schedule, and both columns go out in one UpdateDelayedTask call.
        /// </summary>
        internal void UpdateRetry(IDelayedTaskMapper taskDb, DateTime schedule)
        {
            _retry++;
            _schedule = schedule;
            taskDb.UpdateDelayedTask(this, RetryProps, RetryProps);
        }
        #endregion
    }
}
