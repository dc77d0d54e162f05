using System;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;

namespace Scene.Model.Core.Db.Entities {
/// <summary>
/// Invalid file in list.
/// </summary>
[DbTable("InvalidFile")]
public class DbInvalidFile {
    //=========================================================================
    // public static final members
    //

    public static class Properties {

        /// <summary>
        /// Property names match the C# property names, not the lower-case column names, and are the
        /// strings passed to the mapper to choose columns.
        /// </summary>
        public const String SysId           = "SysId";
        public const String AccountId       = "AccountId";
        public const String SourceId        = "SourceId";
        public const String Uri             = "Uri";
        public const String FileDate        = "FileDate";
        public const String Retry           = "Retry";
        public const String LastCheck       = "LastCheck";
    }

    //=========================================================================
    // fields
    //

    private int         _sysId      = -1;
    private int         _accountId;
    private int         _sourceId;
    private String      _uri;       // Nonnull
    /// <summary>
    /// NullDate marks a file date that has not been set; the column is non-null, so an
    /// unset date is kept as this marker value.
    /// </summary>
    private DateTime    _fileDate   = ModelConstants.NullDate;
    /// <summary>
    /// The column is non-null with no default, so a new record starts at zero retries.
    /// </summary>
    private int         _retry;     // Nonnegative.
    /// <summary>
    /// Left at default(DateTime) until set; the column is non-null, so a value is always written.
    /// </summary>
    private DateTime    _lastCheck;

    //=========================================================================
    // constructors
    //

    public DbInvalidFile() {
    }

    //=========================================================================
    // public properties
    //

    /// <summary>
    /// DB ID, primary key, auto-increment, non-null.
    /// </summary>
    [DbColumn(
        "sysId",
        DataType = DataType.Int,
        Nullable = false,
        Unique = true,
        AutoIncrement = true
    )]
    public int SysId {
        get {
            return _sysId;
        }
        set {
            _sysId = value;
        }
    }

    /// <summary>
    /// Account ID, non-null.
    /// </summary>
    [DbColumn(
        "accountId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int AccountId {
        get {
            return _accountId;
        }
        set {
            _accountId = value;
        }
    }

    /// <summary>
    /// Source ID, non-null.
    /// </summary>
    [DbColumn(
        "sourceId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int SourceId {
        get {
            return _sourceId;
        }
        set {
            _sourceId = value;
        }
    }

    /// <summary>
    /// URI. Nonnull.
    /// </summary>
    [DbColumn(
        "uri",
        DataType = DataType.String,
        Nullable = false
    )]
    public String Uri {
        get {
            return _uri;
        }
        set {
            _uri = value;
        }
    }

    /// <summary>
    /// File date, nonnull.
    /// </summary>
    [DbColumn(
        "fileDate",
        DataType = DataType.DateTime2,
        Nullable = false
    )]
    public DateTime FileDate {
        get {
            return _fileDate;
        }
        set {
            _fileDate = value;
        }
    }

    /// <summary>
    /// Number of retry to process the file. Nonnegative.
    /// </summary>
    [DbColumn(
        "retry",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int Retry {
        get {
            return _retry;
        }
        set {
            _retry = value;
        }
    }

    /// <summary>
    /// Last check date, nonnull.
    /// </summary>
    [DbColumn(
        "lastCheck",
        DataType = DataType.DateTime2,
        Nullable = false
    )]
    public DateTime LastCheck {
        get {
            return _lastCheck;
        }
        set {
            _lastCheck = value;
        }
    }

    //=========================================================================
    // public methods
    //

    public virtual Object Clone() {
        // Shallow copy: fields are value types or immutable strings, so the copy shares no mutable
        // state with this record.
        return this.MemberwiseClone();
    }
}
}
