/*
 * Maps one row of the Photo table to a plain object whose properties carry DbColumn attributes. It
 * builds the photo's unique key from a content digest, the date taken and the orientation flag.
 * Several fields start at sentinel values such as -1, ModelConstants.NullSysId or
 * ModelConstants.NullDate, so non-null columns can still mark an unset value. IsInServer and
 * CanUpdate derive their state from ServerId and UploadStatus. The two internal Update methods
 * each change a related group of fields together and pass the mapper the matching column list,
 * PixnailProps or ServerProps, so those fields are written as one set.
 */
using System;
using System.Text;
using Scene.Model.Values;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;

namespace Scene.Model.Core.Db.Entities {
/// <summary>
/// Photo file. Account ID, container type, and content ID are required.
/// </summary>
[DbTable("Photo")]
public class DbPhoto : Core.Entities.IPhotoView, Core.Entities.IPhotoRef {
    //=========================================================================
    // public static final members
    //

    public static class Properties {

        /// <summary>
        /// Column names matching the public property names; PixnailProps and ServerProps are built
        /// from these to name the columns a partial update touches.
        /// </summary>
        public const String SysId               = "SysId";
        public const String AccountId           = "AccountId";
        public const String Type                = "Type";
        public const String ContainerId         = "ContainerId";
        public const String ServerId            = "ServerId";
        public const String RefId1              = "RefId1";
        public const String DateTaken           = "DateTaken";
        public const String CreatedAt           = "CreatedAt";
        public const String SortKey             = "SortKey";
        public const String Movie               = "Movie";
        public const String UniqueKey           = "UniqueKey";
        public const String OrientationAdjust   = "OrientationAdjust";
        public const String OwnerId             = "OwnerId";
        public const String OwnerServerId       = "OwnerServerId";
        public const String PixnailId           = "PixnailId";
        public const String UploadStatus        = "UploadStatus";
        public const String UploadDate          = "UploadDate";
        public const String ServerRev           = "ServerRev";
        public const String Geotag              = "Geotag";
        public const String FileName            = "FileName";
        public const String ClientProperty      = "ClientProperty";
        public const String IdxN1               = "IdxN1";
        public const String IdxS1               = "IdxS1";
        public const String OptionS1            = "OptionS1";
    }

    /// <summary>
    /// Joins the three parts with colons; for example, digest "d1", dateTaken "t1" and
    /// orientationAdjust 1 give "d1:t1:1", with the byte written as a decimal number.
    /// </summary>
    public static String GetUniqueKey(
        String digest, String dateTaken, byte orientationAdjust
    ) {
        // A null digest or a null or empty dateTaken yields no key at all, but an empty digest is
        // accepted and gives a key such as ":t1:1".
        if (digest == null || String.IsNullOrEmpty(dateTaken)) {
            return null;
        }
        var sb = new StringBuilder(128);
        sb.Append(digest).Append(':').Append(dateTaken).Append(':')
            .Append(orientationAdjust);
        return sb.ToString();
    }

    //=========================================================================
    // fields
    //

    private int         _sysId = ModelConstants.NullSysId;
    private int         _accountId;
    private PhotoType   _type;
    private int         _containerId;
    private int         _serverId;
    /// <summary>
    /// Defaults to -1 rather than 0.
    /// </summary>
    private int         _refId1 = -1;
    private String      _dateTaken;
    private DateTime    _createdAt;
    private String      _sortKey;
    private bool        _movie;
    private String      _uniqueKey;
    /// <summary>
    /// Starts at 1; it is part of the key built by GetUniqueKey, so the same content and date with
    /// a different flag gives a different key.
    /// </summary>
    private byte        _orientationAdjust = 1; // 0 (adjusted) or 1 (required)
    /// <summary>
    /// Defaults to -1, which falls in the "negative or zero if unknown" range the OwnerId property
    /// documents.
    /// </summary>
    private int         _ownerId = -1;
    private String      _ownerServerId;
    private int         _pixnailId;
    private PhotoUploadStatus   _uploadStatus;
    /// <summary>
    /// NullDate marks "not uploaded yet"; the column is non-null, so a missing upload date
    /// is stored as this marker value.
    /// </summary>
    private DateTime    _uploadDate = ModelConstants.NullDate;
    /// <summary>
    /// Defaults to -1 until UpdateServerProperties or a load sets a revision.
    /// </summary>
    private int         _serverRev = - 1;
    private String      _geotag;
    private String      _fileName;
    private String      _clientProperty;
    /// <summary>
    /// Defaults to -1 because the idxN1 column is non-null and has no other way to mark an unset
    /// index.
    /// </summary>
    private long        _idxN1 = -1;
    private String      _idxS1;
    private String      _optionS1;

    //=========================================================================
    // constructors
    //

    public DbPhoto() {
    }

    //=========================================================================
    // public properties
    //

    /// <summary>
    /// DB ID. Primary key, auto-increment, non-negative.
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
    /// photos/movies. nonnull.
    /// </summary>
    [DbColumn(
        "type",
        DataType = DataType.Byte,
        Nullable = false
    )]
    public PhotoType Type {
        get {
            return _type;
        }
        set {
            _type = value;
        }
    }

    /// <summary>
    /// Container ID, non-null.
    /// </summary>
    [DbColumn(
        "containerId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int ContainerId {
        get {
            return _containerId;
        }
        set {
            _containerId = value;
        }
    }

    /// <summary>
    /// Unique ID on SolsaTo server (if exists), non-null.
    /// </summary>
    [DbColumn(
        "serverId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int ServerId {
        get {
            return _serverId;
        }
        set {
            _serverId = value;
        }
    }

    /// <summary>
    /// ID for reference (if exists), non-null.
    /// </summary>
    [DbColumn(
        "refId1",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int RefId1 {
        get {
            return _refId1;
        }
        set {
            _refId1 = value;
        }
    }

    /// <summary>
    /// Date taken (EXIF DateTimeOriginal), nullable.
    /// </summary>
    [DbColumn(
        "dateTaken",
        DataType = DataType.String,
        Nullable = true
    )]
    public String DateTaken {
        get {
            return _dateTaken;
        }
        set {
            _dateTaken = value;
        }
    }

    /// <summary>
    /// Date created, non-null.
    /// </summary>
    [DbColumn(
        "createdAt",
        DataType = DataType.DateTime,
        Nullable = false
    )]
    public DateTime CreatedAt {
        get {
            return _createdAt;
        }
        set {
            _createdAt = value;
        }
    }

    /// <summary>
    /// Key for sorting, nullable.
    /// </summary>
    [DbColumn(
        "sortKey",
        DataType = DataType.String,
        Nullable = true
    )]
    public String SortKey {
        get {
            return _sortKey;
        }
        set {
            _sortKey = value;
        }
    }

    /// <summary>
    /// Movie (MP4) or not.
    /// </summary>
    [DbColumn(
        "movie",
        DataType = DataType.Boolean,
        Nullable = false
    )]
    public bool Movie {
        get {
            return _movie;
        }
        set {
            _movie = value;
        }
    }

    /// <summary>
    /// Unique key of the photo, nullable.
    /// </summary>
    [DbColumn(
        "uniqueKey",
        DataType = DataType.String,
        Nullable = true
    )]
    public String UniqueKey {
        get {
            return _uniqueKey;
        }
        set {
            _uniqueKey = value;
        }
    }

    /// <summary>
    /// Orientation is adjusted (0) or not (1).
    /// </summary>
    [DbColumn(
        "orientationAdjust",
        DataType = DataType.Byte,
        Nullable = false
    )]
    public byte OrientationAdjust {
        // Changing this value does not rebuild UniqueKey; in this class only UpdatePixnail
        // recomputes that key.
        get {
            return _orientationAdjust;
        }
        set {
            _orientationAdjust = value;
        }
    }

    /// <summary>
    /// Owner ID, negative or zero if unknown.
    /// </summary>
    [DbColumn(
        "ownerId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int OwnerId {
        get {
            return _ownerId;
        }
        set {
            _ownerId = value;
        }
    }

    /// <summary>
    /// Unique ID of owner on SolsaTo server, nullable.
    /// </summary>
    [DbColumn(
        "ownerServerId",
        DataType = DataType.String,
        Nullable = true
    )]
    public String OwnerServerId {
        get {
            return _ownerServerId;
        }
        set {
            _ownerServerId = value;
        }
    }

    /// <summary>
    /// Pixnail ID, non-null (always).
    /// </summary>
    [DbColumn(
        "pixnailId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int PixnailId {
        get {
            return _pixnailId;
        }
        set {
            _pixnailId = value;
        }
    }

    /// <summary>
    /// Upload status of the photo, non-null.
    /// </summary>
    [DbColumn(
        "uploadStatus",
        DataType = DataType.Byte,
        Nullable = false
    )]
    public PhotoUploadStatus UploadStatus {
        get {
            return _uploadStatus;
        }
        set {
            _uploadStatus = value;
        }
    }

    [DbColumn(
        "uploadDate",
        DataType = DataType.DateTime2,
        Nullable = false
    )]
    public DateTime UploadDate {
        get {
            return _uploadDate;
        }
        set {
            _uploadDate = value;
        }
    }

    [DbColumn(
        "serverRev",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int ServerRev {
        get {
            return _serverRev;
        }
        set {
            _serverRev = value;
        }
    }

    /// <summary>
    /// Geotag, nullable.
    /// </summary>
    [DbColumn(
        "geotag",
        DataType = DataType.String,
        Nullable = true
    )]
    public String Geotag {
        get {
            return _geotag;
        }
        set {
            _geotag = value;
        }
    }

    /// <summary>
    /// Short name of the photo file (if exists), nullable.
    /// </summary>
    [DbColumn(
        "fileName",
        DataType = DataType.String,
        Nullable = true
    )]
    public String FileName {
        get {
            return _fileName;
        }
        set {
            _fileName = value;
        }
    }

    /// <summary>
    /// Client property (JSON), nullable.
    /// </summary>
    [DbColumn(
        "clientProperty",
        DataType = DataType.String,
        Nullable = true
    )]
    public String ClientProperty {
        get {
            return _clientProperty;
        }
        set {
            _clientProperty = value;
        }
    }

    /// <summary>
    /// Index value for DB search (numeric).
    /// </summary>
    [DbColumn(
        "idxN1",
        DataType = DataType.Long,
        Nullable = false
    )]
    public long IdxN1 {
        get {
            return _idxN1;
        }
        set {
            _idxN1 = value;
        }
    }

    /// <summary>
    /// Index value for DB search (string).
    /// </summary>
    [DbColumn(
        "idxS1",
        DataType = DataType.String,
        Nullable = true
    )]
    public String IdxS1 {
        get {
            return _idxS1;
        }
        set {
            _idxS1 = value;
        }
    }

    /// <summary>
    /// Option value for DB search (string).
    /// </summary>
    [DbColumn(
        "optionS1",
        DataType = DataType.String,
        Nullable = true
    )]
    public String OptionS1 {
        get {
            return _optionS1;
        }
        set {
            _optionS1 = value;
        }
    }

    //=========================================================================
    // public methods
    //

    public virtual Object Clone() {
        // MemberwiseClone gives a shallow copy; all fields are value types, enums or immutable
        // strings, so the clone shares no mutable state.
        return this.MemberwiseClone();
    }

    Int32 Scene.Model.Core.Entities.IPhotoRef.Id {
        get {
            // Exposes the database key SysId as the reference ID required by IPhotoRef.
            return SysId;
        }
    }

    //=========================================================================

    public bool IsInServer {
        get {
            // True only when ModelConstants.IsValidServerId accepts ServerId; a photo whose
            // ServerId is still the default 0 is judged by that same check.
            return ModelConstants.IsValidServerId(ServerId);
        }
    }

    //=========================================================================

    public bool CanUpdate {
        get {
            // Relies on the numeric order of PhotoUploadStatus: a photo qualifies only if it is
            // not on the server and its status value is below InUpload, so InUpload and every
            // later status block updates.
            return !IsInServer &&
                (int)_uploadStatus < (int)PhotoUploadStatus.InUpload;
        }
    }

    //=========================================================================
    // package methods
    //

    internal void UpdatePixnail(
        Scene.Model.Core.Db.Mappers.IPhotoMapper photoDb, DbPixnail pixnail
    ) {
        // Copies the pixnail's ID, date taken and geotag onto the photo so the row mirrors the
        // pixnail it points to.
        _pixnailId = pixnail.SysId;
        _dateTaken = pixnail.DateTaken;
        // Must follow the _dateTaken assignment, because the key is built from the new date; a
        // null digest or an empty date sets the key to null.
        _uniqueKey = GetUniqueKey(pixnail.Digest, _dateTaken, _orientationAdjust);
        _geotag = pixnail.Geotag;
        // Names exactly the four fields changed above, so the mapper is asked to write just those
        // columns.
        photoDb.UpdatePhoto(this, PixnailProps, PixnailProps);
    }

    internal void UpdateServerProperties(
        Scene.Model.Core.Db.Mappers.IPhotoMapper photoDb,
        int serverId, DateTime? submittedAt,
        int serverRev, PhotoUploadStatus uploadStatus
    ) {
        _serverId = serverId;
        // A null submittedAt becomes ModelConstants.NullDate, because the uploadDate column is
        // non-null.
        _uploadDate = submittedAt ?? ModelConstants.NullDate;
        _serverRev = serverRev;
        _uploadStatus = uploadStatus;
        // Writes the four server-related columns together, so ServerId, UploadDate, ServerRev and
        // UploadStatus always change as one set.
        photoDb.UpdatePhoto(this, ServerProps, ServerProps);
    }

    /// <summary>
    /// Must list the same fields UpdatePixnail assigns; a field added there but missing here would
    /// change in memory without being stored.
    /// </summary>
    private static readonly String[] PixnailProps = {
        Properties.PixnailId, Properties.DateTaken,
        Properties.UniqueKey, Properties.Geotag,
    };

    /// <summary>
    /// Must match the fields UpdateServerProperties assigns, for the same reason as PixnailProps.
    /// </summary>
    private static readonly String[] ServerProps = {
        Properties.ServerId, Properties.UploadDate, Properties.ServerRev,
        Properties.UploadStatus,
    };

}
}
