/*
 * Holds one row of the Pixnail table as a mutable record whose properties are bound to columns
 * through DbColumn attributes, and also serves as the IPixnailView, IPixnailRef and
 * ILocalPixnailRef for that row. Most members are plain field-backed properties, and the logic
 * lies in the server-state checks and in three internal update methods. Each update method first
 * assigns its fields in memory and then hands the whole object to an IPixnailMapper, together with
 * a static array naming exactly the properties it changed. The caller must therefore supply a
 * mapper, and each array must stay in step with its method's assignments. Properties gives every
 * property name as a constant.
 */
using System;
using System.Text;

using Zalritia.Common;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;

using Scene.Model.Values;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Db.Mappers;

namespace Scene.Model.Core.Db.Entities
{
    /*
     * サーバーに送信する DB のエンティティを定義。
     * 
     * プロパティの型には C# プリミティブ型で使用可能なものと値クラスで DB プロバイダで対応しているもの以外は使用しない。
     * 
     * DbColumn の DataType の指定は便宜上のものなので、値は何でもいい。カラムが追加された時は必ず指定する。
     * 
     */


    [DbTable("Pixnail")]
    public class DbPixnail : IPixnailView, IPixnailRef, ILocalPixnailRef
    {
        /// <summary>
        /// Holds ModelConstants.NullSysId until a value is assigned; the explicit
        /// ILocalPixnailRef.Id further down returns this same number.
        /// </summary>
        [DbColumn("sysId", DataType.Int32, Nullable = false, Unique = true, AutoIncrement = true)]
		public int SysId
		{
			get { return _sysId; }
			set { _sysId = value; }
		}
		private int _sysId = ModelConstants.NullSysId;
        
		[DbColumn("accountId", DataType.Int32, Nullable = false)]
		public int AccountId
		{
			get { return _accountId; }
			set { _accountId = value; }
		}
		private int _accountId;

		/// <summary>
		/// Non-nullable, unlike ServerId, so every row carries a local id whether or not it has a
		/// server id.
		/// </summary>
		[DbColumn("localId", DataType.String, Nullable = false)]
		public string LocalId
		{
			get { return _localId; }
			set { _localId = value; }
		}
		private string _localId;

		/// <summary>
		/// IsInServer tests only this field for null, so an empty string still counts as in the
		/// server; besides the setter, UpdateServerProperties is the one member here that writes
		/// it.
		/// </summary>
		[DbColumn("serverId", DataType.String, Nullable = true)]
		public string ServerId
		{
			get { return _serverId; }
			set { _serverId = value; }
		}
		private string _serverId;

        [DbColumn("infoLevel", DataType.Int16, Nullable = false)]
        public PhotoInfoLevel InfoLevel
        {
            get { return _infoLevel; }
            set { _infoLevel = value; }
        }
        private PhotoInfoLevel _infoLevel;

        [DbColumn("localAvailability", DataType.Int32, Nullable = false)]
		public int LocalAvailability
		{
			get { return _localAvailability; }
			set { _localAvailability = value; }
		}
        private int _localAvailability;

        /// <summary>
        /// CanUpdate compares this against PixnailUploadStatus.Completed, so the enum's member
        /// order matters; each of the three update methods rewrites it.
        /// </summary>
        [DbColumn("uploadStatus", DataType.Byte, Nullable = false)]
		public PixnailUploadStatus UploadStatus
		{
			get { return _uploadStatus; }
			set { _uploadStatus = value; }
		}
        private PixnailUploadStatus _uploadStatus;

        /// <summary>
        /// UpdateServerProperties keeps the current value when it is passed a null action, so
        /// whatever is set here survives such a call.
        /// </summary>
        [DbColumn("delayedAction", DataType.Byte, Nullable = true)]
        public PixnailAction DelayedAction
        {
            get { return _delayedAction; }
            set { _delayedAction = value; }
        }
        private PixnailAction _delayedAction = RxTypeUtil.Convert<PixnailAction>(0);
        
		[DbColumn("ownerId", DataType.Int32, Nullable = false)]
		public int OwnerId
		{
			get { return _ownerId; }
			set { _ownerId = value; }
		}
        /// <summary>
        /// OwnerId, Width, Height, FileSize and MovieLength start at -1 rather than 0 in
        /// non-nullable columns, so an unassigned value stays distinguishable from a real zero.
        /// </summary>
        private int _ownerId = -1;

		[DbColumn("ownerServerId", DataType.String, Nullable = true)]
		public string OwnerServerId
		{
			get { return _ownerServerId; }
			set { _ownerServerId = value; }
		}
        private string _ownerServerId;

		[DbColumn("dateTaken", DataType.String, Nullable = true)]
		public string DateTaken
		{
			get { return _dateTaken; }
			set { _dateTaken = value; }
		}
        private string _dateTaken;

		[DbColumn("fileName", DataType.String, Nullable = true)]
		public string FileName
		{
			get { return _fileName; }
			set { _fileName = value; }
		}
        private string _fileName;

		[DbColumn("digest", DataType.String, Nullable = true)]
		public string Digest
		{
			get { return _digest; }
			set { _digest = value; }
		}
		private string _digest;

		[DbColumn("movie", DataType.Boolean, Nullable = false)]
		public bool Movie
		{
			get { return _movie; }
			set { _movie = value; }
		}
		private bool _movie;

		[DbColumn("width", DataType.Int32, Nullable = false)]
		public int Width
		{
			get { return _width; }
			set { _width = value; }
		}
		private int _width = -1;

		[DbColumn("height", DataType.Int32, Nullable = false)]
		public int Height
		{
			get { return _height; }
			set { _height = value; }
		}
        private int _height = -1;

        [DbColumn("fileSize", DataType.Int64, Nullable = false)]
		public long FileSize
		{
			get { return _fileSize; }
			set { _fileSize = value; }
		}
        private long _fileSize = -1;

		[DbColumn("movieLength", DataType.Int64, Nullable = false)]
		public long MovieLength
		{
			get { return _movieLength; }
			set { _movieLength = value; }
		}
        private long _movieLength = -1;

		[DbColumn("geotag", DataType.String, Nullable = true)]
		public string Geotag
		{
			get { return _geotag; }
			set { _geotag = value; }
		}
		private string _geotag;

        /// <summary>
        /// The Exif values use nullable types, so a missing tag is stored as null; exposure time,
        /// exposure bias and focal length are kept as strings rather than numbers.
        /// </summary>
        [DbColumn("exifISOSensitivity", DataType.Int32, Nullable = true)]
        public int? ExifISOSensitivity
		{
            get { return _exifISOSensitivity; }
            set { _exifISOSensitivity = value; }
		}
        private int? _exifISOSensitivity;

        [DbColumn("exifExposureTime", DataType.String, Nullable = true)]
        public string ExifExposureTime
		{
            get { return _exifExposureTime; }
            set { _exifExposureTime = value; }
        }
        private string _exifExposureTime;
        
        [DbColumn("exifFNumber", DataType.Int32, Nullable = true)]
        public int? ExifFNumber
		{
            get { return _exifFNumber; }
            set { _exifFNumber = value; }
        }
        private int? _exifFNumber;
        
        [DbColumn("exifFlash", DataType.Byte, Nullable = true)]
        public byte? ExifFlash
        {
            get { return _exifFlash; }
            set { _exifFlash = value; }
        }
        private byte? _exifFlash;
        
        [DbColumn("exifAutoWhiteBalance", DataType.Boolean, Nullable = true)]
        public bool? ExifAutoWhiteBalance
		{
            get { return _exifAutoWhiteBalance; }
            set { _exifAutoWhiteBalance = value; }
        }
        private bool? _exifAutoWhiteBalance;

        [DbColumn("exifExposureBiasValue", DataType.String, Nullable = true)]
        public string ExifExposureBiasValue
        {
            get { return _exifExposureBiasValue; }
            set { _exifExposureBiasValue = value; }
        }
        private string _exifExposureBiasValue;

        [DbColumn("exifCameraMakerName", DataType.String, Nullable = true)]
        public string ExifCameraMakerName
        {
            get { return _exifCameraMakerName; }
            set { _exifCameraMakerName = value; }
        }
        private string _exifCameraMakerName;
        
        [DbColumn("exifCameraModel", DataType.String, Nullable = true)]
        public string ExifCameraModel
        {
            get { return _exifCameraModel; }
            set { _exifCameraModel = value; }
        }
        private string _exifCameraModel;

        [DbColumn("exifFocalLength", DataType.String, Nullable = true)]
        public string ExifFocalLength
        {
            get { return _exifFocalLength; }
            set { _exifFocalLength = value; }
        }
        private string _exifFocalLength;

        [DbColumn("createdAt", DataType.DateTime2, Nullable = false)]
		public DateTime CreatedAt
		{
			get { return _createdAt; }
			set { _createdAt = value; }
		}
        private DateTime _createdAt;
        
        [DbColumn("serverImportedAt", DataType.DateTime2, Nullable = false)]
		public DateTime ServerImportedAt
		{
			get { return _serverImportedAt; }
			set { _serverImportedAt = value; }
		}
        /// <summary>
        /// Starts at ModelConstants.NullDate because the column is not
        /// nullable; it is the placeholder for a photo the server has not imported.
        /// </summary>
        private DateTime _serverImportedAt = ModelConstants.NullDate;

        [DbColumn("importClientType", DataType.String, Nullable = true)]
        public string ImportClientType
        {
            get { return _importClientType; }
            set { _importClientType = value; }
        }
        private string _importClientType;

        [DbColumn("importClientName", DataType.String, Nullable = true)]
        public string ImportClientName
        {
            get { return _importClientName; }
            set { _importClientName = value; }
        }
        private string _importClientName;

        [DbColumn("importSourceType", DataType.String, Nullable = true)]
        public string ImportSourceType
        {
            get { return _importSourceType; }
            set { _importSourceType = value; }
        }
        private string _importSourceType;

        [DbColumn("importSourceName", DataType.String, Nullable = true)]
        public string ImportSourceName
        {
            get { return _importSourceName; }
            set { _importSourceName = value; }
        }
        private string _importSourceName;

        [DbColumn("importSourcePath", DataType.String, Nullable = true)]
        public string ImportSourcePath
        {
            get { return _importSourcePath; }
            set { _importSourcePath = value; }
        }
        private string _importSourcePath;

        [DbColumn("clientProperty", DataType.String, Nullable = true)]
        public string ClientProperty
        {
            get { return _clientProperty; }
            set { _clientProperty = value; }
        }
        private string _clientProperty;

        /// <summary>
        /// MemberwiseClone gives a shallow copy; because every field is a value type or an
        /// immutable string, the copy shares no mutable state with the original and can be changed
        /// freely.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Explicit implementation, so Id is reachable only through an ILocalPixnailRef reference;
        /// it returns SysId, not LocalId or ServerId.
        /// </summary>
        int ILocalPixnailRef.Id
        {
            get { return SysId; }
        }

        /// <summary>
        /// True as soon as ServerId is non-null; calling UpdateServerProperties with a null id
        /// turns it back to false.
        /// </summary>
        public bool IsInServer
        {
            get { return _serverId != null; }
        }

        /// <summary>
        /// True only while the row is absent from the server and its status orders before
        /// Completed: a null ServerId with a status below Completed gives true, while any non-null
        /// ServerId gives false whatever the status.
        /// </summary>
        public bool CanUpdate
        {
            get { return !IsInServer && _uploadStatus < PixnailUploadStatus.Completed; }
        }

        /// <summary>
        /// Sets the status in memory first and then asks the mapper to persist it, passing the
        /// one-name array for both name arguments; if the mapper call throws, the object keeps the
        /// new status even though the stored row may not have it.
        /// </summary>
        internal void UpdateUploadStatus(IPixnailMapper pixnailDb, PixnailUploadStatus uploadStatus)
        {
            _uploadStatus = uploadStatus;
            pixnailDb.UpdatePixnail(this, UploadStatusProps, UploadStatusProps);
        }
        /// <summary>
        /// These name lists are static and shared by every instance, so changing an element would
        /// affect all callers; each list names exactly the properties its method assigns.
        /// </summary>
        private static readonly string[] UploadStatusProps = new string[]{"UploadStatus"};

        /// <summary>
        /// Writes availability and status together in one mapper call, so a caller changing only
        /// availability must pass the current status to keep it.
        /// </summary>
        internal void UpdateLocalAvailability(IPixnailMapper pixnailDb, int localAvailability, PixnailUploadStatus uploadStatus)
        {
            _localAvailability = localAvailability;
            _uploadStatus = uploadStatus;
            pixnailDb.UpdatePixnail(this, LocalAvailabilityProps, LocalAvailabilityProps);
        }
        private static readonly string[] LocalAvailabilityProps = new string[]{"LocalAvailability", "UploadStatus"};

        /// <summary>
        /// A null importedAt falls back to the same NullDate placeholder the field starts with, and
        /// a null delayedAction keeps the current value; ServerProps still names DelayedAction, so
        /// that kept value is passed to the mapper again. Example: id "abc", importedAt null and
        /// delayedAction null set ServerId to "abc" and ServerImportedAt to NullDate, and leave
        /// DelayedAction as it was.
        /// </summary>
        internal void UpdateServerProperties(IPixnailMapper pixnailDb, string id, DateTime? importedAt, PixnailUploadStatus uploadStatus, PixnailAction? delayedAction)
        {
            _serverId = id;
            _serverImportedAt = importedAt ?? ModelConstants.NullDate;
            _uploadStatus = uploadStatus;
            if (delayedAction != null) {
                _delayedAction = delayedAction.Value;
            }
            pixnailDb.UpdatePixnail(this, ServerProps, ServerProps);
        }
        private static readonly string[] ServerProps = new string[]{"ServerId", "ServerImportedAt", "UploadStatus", "DelayedAction"};

        /// <summary>
        /// String constants equal to the property names above, for code that names properties as
        /// strings, as the update methods' arrays do; a renamed property needs its constant renamed
        /// too, because the compiler does not check these strings.
        /// </summary>
        public static class Properties
        {
            public const string SysId = "SysId";
            public const string AccountId = "AccountId";
            public const string LocalId = "LocalId";
            public const string ServerId = "ServerId";
            public const string InfoLevel = "InfoLevel";
            public const string LocalAvailability = "LocalAvailability";
            public const string UploadStatus = "UploadStatus";
            public const string DelayedAction = "DelayedAction";
            public const string OwnerId = "OwnerId";
            public const string OwnerServerId = "OwnerServerId";
            public const string DateTaken = "DateTaken";
            public const string FileName = "FileName";
            public const string Digest = "Digest";
            public const string Movie = "Movie";
            public const string Width = "Width";
            public const string Height = "Height";
            public const string FileSize = "FileSize";
            public const string MovieLength = "MovieLength";
            public const string Geotag = "Geotag";
            public const string ExifISOSensitivity = "ExifISOSensitivity";
            public const string ExifExposureTime = "ExifExposureTime";
            public const string ExifFNumber = "ExifFNumber";
            public const string ExifFlash = "ExifFlash";
            public const string ExifAutoWhiteBalance = "ExifAutoWhiteBalance";
            public const string ExifExposureBiasValue = "ExifExposureBiasValue";
            public const string ExifCameraMakerName = "ExifCameraMakerName";
            public const string ExifCameraModel = "ExifCameraModel";
            public const string ExifFocalLength = "ExifFocalLength";
            public const string CreatedAt = "CreatedAt";
            public const string ServerImportedAt = "ServerImportedAt";
            public const string ImportClientType = "ImportClientType";
            public const string ImportClientName = "ImportClientName";
            public const string ImportSourceType = "ImportSourceType";
            public const string ImportSourceName = "ImportSourceName";
            public const string ImportSourcePath = "ImportSourcePath";
            public const string ClientProperty = "ClientProperty";
        }
    }
}
