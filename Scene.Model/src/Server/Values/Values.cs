/*
 * Declares the JSON shapes used with the server as plain property bags with no logic. Most classes
 * use OptIn, so only members marked [JsonProperty] are mapped, and nearly all of their keys are
 * snake_case. Four request classes carry no attributes, so under default settings every public
 * property maps by its C# name. The types nest: deltas hold entries that hold an RnSourcePhoto or
 * RnSourceFolder, RnPixnail holds RnExif and RnPixnailOrigin, and RnErrorResult holds
 * RnErrorDetail.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Scene.Model.Server.Values
{
	/// <summary>
	/// クライアント識別情報を保持するクラス
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnClientNegotiationResult
	{
		[JsonProperty("latest_client_version")]
		public string LatestClientVersion { get; set; }

		/// <summary>
		/// HasUpdate and UpdatePackageLength are non-nullable. When their keys are missing they
		/// read as false and 0, which cannot be told apart from an explicit false or zero.
		/// </summary>
		[JsonProperty("has_update")]
		public bool HasUpdate { get; set; }

		[JsonProperty("update_package_url")]
		public string UpdatePackageUrl { get; set; }

		[JsonProperty("update_package_length")]
		public long UpdatePackageLength { get; set; }

		[JsonProperty("release_notes_url")]
		public string ReleaseNotesUrl { get; set; }
	}
	/// <summary>
	/// 招待の認証情報を保持するクラス
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnInvitation
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// ExpiresAt is typed as string, so any date handling is left to the code that reads it.
		/// </summary>
		[JsonProperty("expires_at")]
		public string ExpiresAt { get; set; }
	}

	/// <summary>
	/// 端末認証トークンの認証情報を保持するクラス
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnDeviceAuthToken
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>
		/// All four members are strings, and the type does no checking. Any key the server omits
		/// leaves its property null.
		/// </summary>
		[JsonProperty("device_auth_token_secret")]
		public string DeviceAuthTokenSecret { get; set; }

		[JsonProperty("expires_at")]
		public string ExpiresAt { get; set; }

		[JsonProperty("device_auth_token_url")]
		public string DeviceAuthTokenUrl { get; set; }
	}
	/// <summary>
	/// This class has no [JsonObject(OptIn)] attribute, so under default settings every public
	/// property is mapped. The [JsonProperty] only renames TotalPhotoCount to total_photo_count.
	/// </summary>
	public class RnNegotiateRequest
	{
		[JsonProperty("total_photo_count")]
		public int TotalPhotoCount { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnLicenseeRequest
	{
		[JsonProperty("licensee_type")]
		public string LicenseeType { get; set; }

		[JsonProperty("licensee_reference_token")]
		public string LicenseeReferenceToken { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnRedirectToken
	{
		[JsonProperty("user_id")]
		public string UserId { get; set; }

		[JsonProperty("token")]
		public string Token { get; set; }

		/// <summary>
		/// Expires is a string, like the other time values in this file.
		/// </summary>
		[JsonProperty("expires")]
		public string Expires { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnSourcePhotoCreateRequest
	{
		/// <summary>
		/// PixnailId is written under the key id, so the id in this body is the pixnail's id.
		/// Geotag serializes as a nested object.
		/// </summary>
		[JsonProperty("id")]
		public string PixnailId { get; set; }

		[JsonProperty("geotag")]
		public RnGeotag Geotag { get; set; }

		[JsonProperty("sort_key")]
		public string SortKey { get; set; }

		[JsonProperty("file_name")]
		public string FileName { get; set; }

		[JsonProperty("client_property")]
		public string ClientProperty { get; set; }
	}

	/// <summary>
	/// This class and the three after it have no JSON attributes. Under default settings their
	/// properties map by C# name, such as SortKey and ClientProperty, not by snake_case keys.
	/// </summary>
	public class RnSourceFolderUpdateRequest
	{
		public string Type { get; set; }
		public string SortKey { get; set; }
		public string Caption { get; set; }
		public string ClientProperty { get; set; }
	}

	public class RnSourceFolderCreateRequest
	{
		public string FileName { get; set; }
		public string Type { get; set; }
		public string SortKey { get; set; }
		public string Caption { get; set; }
		public string ClientProperty { get; set; }
	}

	public class RnImportSourceUpdateRequest
	{
		public string Name { get; set; }
		public string Path { get; set; }
		public string SortKey { get; set; }
		public string ClientProperty { get; set; }
	}

	/// <summary>
	/// Compared with RnImportSourceUpdateRequest, this adds Type and the two RootFolder fields.
	/// </summary>
	public class RnImportSourceCreateRequest
	{
		public string Type { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		public string SortKey { get; set; }
		public string ClientProperty { get; set; }
		public string RootFolderType { get; set; }
		public string RootFolderClientProperty { get; set; }
	}

	/// <summary>
	/// Every field is nullable, so an absent coordinate stays null instead of becoming 0, which
	/// would be a real position. Altitude is a whole number, while the other three are decimals.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnGeotag
	{
		[JsonProperty("longitude")]
		public decimal? Longitude { get; set; }

		[JsonProperty("latitude")]
		public decimal? Latitude { get; set; }

		[JsonProperty("altitude")]
		public int? Altitude { get; set; }

		[JsonProperty("direction")]
		public decimal? Direction { get; set; }
	}

	/// <summary>
	/// Exif values are nullable or strings, so missing tags stay null. FNumber is a double, while
	/// ExposureTime, ExposureBiasValue and FocalLength are kept as strings.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnExif
	{
		[JsonProperty("iso_sensitivity")]
		public int? IsoSensitivity { get; set; }

		[JsonProperty("exposure_time")]
		public string ExposureTime { get; set; }

		[JsonProperty("f_number")]
		public double? FNumber { get; set; }

		[JsonProperty("flash")]
		public int? Flash { get; set; }

		[JsonProperty("auto_white_balance")]
		public bool? AutoWhiteBalance { get; set; }

		[JsonProperty("exposure_bias_value")]
		public string ExposureBiasValue { get; set; }

		[JsonProperty("camera_maker_name")]
		public string CameraMakerName { get; set; }

		[JsonProperty("camera_model")]
		public string CameraModel { get; set; }

		[JsonProperty("focal_length")]
		public string FocalLength { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnPixnailOrigin
	{
		/// <summary>
		/// ImportedAtString holds imported_at as a string. The size fields are nullable, so unknown
		/// values stay null.
		/// </summary>
		[JsonProperty("imported_at")]
		public string ImportedAtString { get; set; }

		[JsonProperty("import_client_type")]
		public string ImportClientType { get; set; }

		[JsonProperty("import_client_name")]
		public string ImportClientName { get; set; }

		[JsonProperty("import_source_type")]
		public string ImportSourceType { get; set; }

		[JsonProperty("import_source_name")]
		public string ImportSourceName { get; set; }

		[JsonProperty("import_source_path")]
		public string ImportSourcePath { get; set; }

		[JsonProperty("original_file_size")]
		public long? OriginalFileSize { get; set; }

		[JsonProperty("original_file_property")]
		public string OriginalFileProperty { get; set; }

		[JsonProperty("original_image_width")]
		public int? OriginalImageWidth { get; set; }

		[JsonProperty("original_image_height")]
		public int? OriginalImageHeight { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnPixnail
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("date_taken")]
		public string DateTaken { get; set; }

		[JsonProperty("file_name")]
		public string FileName { get; set; }

		[JsonProperty("digest")]
		public string Digest { get; set; }

		/// <summary>
		/// The nested exif and origin objects deserialize into RnExif and RnPixnailOrigin. Each
		/// stays null when its key is absent or null.
		/// </summary>
		[JsonProperty("exif")]
		public RnExif Exif { get; set; }

		[JsonProperty("original_url")]
		public string OriginalUrl { get; set; }

		[JsonProperty("pixnail_url")]
		public string PixnailUrl { get; set; }

		[JsonProperty("thumbnail_url")]
		public string ThumbnailUrl { get; set; }

		[JsonProperty("squaredthumb_url")]
		public string SquaredthumbUrl { get; set; }

		[JsonProperty("owner_id")]
		public string OwnerId { get; set; }

		[JsonProperty("origin")]
		public RnPixnailOrigin Origin { get; set; }
	}
	/// <summary>
	/// Id, Rev and OrientationAdjust are non-nullable ints, so a missing key reads as 0. Id is an
	/// int here, while PixnailId and OwnerId are strings.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnPhoto
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("rev")]
		public int Rev { get; set; }

		[JsonProperty("orientation_adjust")]
		public int OrientationAdjust { get; set; }

		[JsonProperty("unique_key")]
		public string UniqueKey { get; set; }

		[JsonProperty("owner_id")]
		public string OwnerId { get; set; }

		[JsonProperty("pixnail_id")]
		public string PixnailId { get; set; }

		[JsonProperty("geotag")]
		public RnGeotag Geotag { get; set; }

		[JsonProperty("sort_key")]
		public string SortKey { get; set; }

		[JsonProperty("submitted_at")]
		public string SubmittedAt { get; set; }

		[JsonProperty("date_taken")]
		public string DateTaken { get; set; }

		[JsonProperty("squaredthumb_url")]
		public string SquaredthumbUrl { get; set; }

		[JsonProperty("caption")]
		public string Caption { get; set; }

		[JsonProperty("caption_created")]
		public string CaptionCreated { get; set; }

		[JsonProperty("caption_updated")]
		public string CaptionUpdated { get; set; }
	}

	/// <summary>
	/// Inherits every RnPhoto mapping. Under OptIn the base class's [JsonProperty] members are
	/// still included, so one JSON object fills both levels.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnSourcePhoto : RnPhoto
	{
		[JsonProperty("import_source_id")]
		public int ImportSourceId { get; set; }

		[JsonProperty("parent_folder_id")]
		public int ParentFolderId { get; set; }

		[JsonProperty("file_name")]
		public string FileName { get; set; }

		[JsonProperty("client_property")]
		public string ClientProperty { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnSourceFolderDeltaEntry
	{
		/// <summary>
		/// PhotoId is separate from Photo.Id, so an entry still names its photo when the photo
		/// object is absent or null.
		/// </summary>
		[JsonProperty("photo_id")]
		public int PhotoId { get; set; }

		[JsonProperty("photo")]
		public RnSourcePhoto Photo { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnSourceFolderDelta
	{
		[JsonProperty("cursor")]
		public string Cursor { get; set; }

		[JsonProperty("source_folder")]
		public RnSourceFolder SourceFolder { get; set; }

		/// <summary>
		/// DeltaEntries is null, not empty, when the key is missing. HasMore then reads false.
		/// </summary>
		[JsonProperty("delta_entries")]
		public List<RnSourceFolderDeltaEntry> DeltaEntries { get; set; }

		[JsonProperty("has_more")]
		public bool HasMore { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnImportSourceDeltaEntry
	{
		/// <summary>
		/// FolderId is separate from Folder.Id, so an entry still names its folder when the folder
		/// object is absent or null.
		/// </summary>
		[JsonProperty("folder_id")]
		public int FolderId { get; set; }

		[JsonProperty("folder")]
		public RnSourceFolder Folder { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnSourceFolder
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("rev")]
		public int Rev { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>
		/// The JSON key name fills Caption; this class has no Name property.
		/// </summary>
		[JsonProperty("name")]
		public string Caption { get; set; }

		[JsonProperty("sort_key")]
		public string SortKey { get; set; }

		[JsonProperty("photo_count")]
		public int PhotoCount { get; set; }

		[JsonProperty("import_source_id")]
		public int ImportSourceId { get; set; }

		[JsonProperty("parent_folder_id")]
		public int ParentFolderId { get; set; }

		[JsonProperty("file_name")]
		public string FileName { get; set; }

		[JsonProperty("client_property")]
		public string ClientProperty { get; set; }

		/// <summary>
		/// Children is excluded from JSON by both OptIn and JsonIgnore. It is therefore null after
		/// deserialization until code assigns it, and it is never written out.
		/// </summary>
		[JsonIgnore]
		public List<RnSourceFolder> Children { get; set; }
	}

	/// <summary>
	/// Unlike RnSourceFolderDelta, this delta has no has_more key.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnImportSourceDelta
	{
		[JsonProperty("cursor")]
		public string Cursor { get; set; }

		[JsonProperty("import_source")]
		public RnImportSource ImportSource { get; set; }

		[JsonProperty("delta_entries")]
		public List<RnImportSourceDeltaEntry> DeltaEntries { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnImportSource
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("rev")]
		public int Rev { get; set; }

		[JsonProperty("client_id")]
		public string ClientId { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("path")]
		public string Path { get; set; }

		[JsonProperty("sort_key")]
		public string SortKey { get; set; }

		[JsonProperty("client_property")]
		public string ClientProperty { get; set; }

		/// <summary>
		/// RootFolder nests a full RnSourceFolder, whose Children stay null like those of every
		/// deserialized folder.
		/// </summary>
		[JsonProperty("root_folder")]
		public RnSourceFolder RootFolder { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnClient
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>
		/// HardwareModel is read and written under the key hardware_mode. The attribute string, not
		/// the property name, decides the key.
		/// </summary>
		[JsonProperty("hardware_mode")]
		public string HardwareModel { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnAccountRegistrationResult
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// altUsername and altPassword are camelCase keys, unlike the snake_case keys elsewhere in
		/// this file.
		/// </summary>
		[JsonProperty("altUsername")]
		public string AltUsername { get; set; }

		[JsonProperty("altPassword")]
		public string AltPassword { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnAccountAuthorizationResult
	{
		[JsonProperty("user_id")]
		public string UserId { get; set; }

		[JsonProperty("access_token")]
		public string AccessToken { get; set; }

		/// <summary>
		/// AccessToken, RefreshToken and TokenType are plain strings, and nothing here checks
		/// TokenType.
		/// </summary>
		[JsonProperty("refresh_token")]
		public string RefreshToken { get; set; }

		[JsonProperty("token_type")]
		public string TokenType { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnProfile
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("profile_image_id")]
		public string ProfileImageId { get; set; }

		[JsonProperty("profile_image_url")]
		public string ProfileImageUrl { get; set; }

		[JsonProperty("profile_color")]
		public string ProfileColor { get; set; }

		[JsonProperty("nickname")]
		public string Nickname { get; set; }

		/// <summary>
		/// IsFriend and IsBlocked are nullable, so an absent flag reads null, which is distinct
		/// from false. By contrast, RnAccount's IsVerified and IsAdvertisable read false when
		/// missing.
		/// </summary>
		[JsonProperty("is_friend")]
		public bool? IsFriend { get; set; }

		[JsonProperty("is_blocked")]
		public bool? IsBlocked { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnAccount
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("registered_at")]
		public string RegisteredAt { get; set; }

		[JsonProperty("profile")]
		public RnProfile Profile { get; set; }

		[JsonProperty("lang")]
		public string Lang { get; set; }

		/// <summary>
		/// TimeZoneOffset is a non-nullable int, so a missing key reads 0, the same as an explicit
		/// zero offset.
		/// </summary>
		[JsonProperty("time_zone_offset")]
		public int TimeZoneOffset { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		[JsonProperty("gender")]
		public string Gender { get; set; }

		[JsonProperty("birthday")]
		public string Birthday { get; set; }

		[JsonProperty("verified")]
		public bool IsVerified { get; set; }

		[JsonProperty("advertisable")]
		public bool IsAdvertisable { get; set; }

		/// <summary>
		/// SyncPhotoCount and SyncPhotoLimit are non-nullable here. RnErrorDetail has the same keys
		/// as int?, so absent values there stay null.
		/// </summary>
		[JsonProperty("sync_photo_count")]
		public int SyncPhotoCount { get; set; }

		[JsonProperty("sync_photo_limit")]
		public int SyncPhotoLimit { get; set; }
	}

	/// <summary>
	/// Exif fields are flattened into exif_-prefixed keys instead of being nested as an RnExif
	/// object. The origin fields use the same keys as RnPixnailOrigin.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnPixnailCreateRequest
	{
		[JsonProperty("digest")]
		public string Digest { get; set; }

		[JsonProperty("file_name")]
		public string FileName { get; set; }

		[JsonProperty("date_taken")]
		public string DateTaken { get; set; }

		[JsonProperty("import_client_type")]
		public string ImportClientType { get; set; }

		[JsonProperty("import_client_name")]
		public string ImportClientName { get; set; }

		[JsonProperty("import_source_type")]
		public string ImportSourceType { get; set; }

		[JsonProperty("import_source_name")]
		public string ImportSourceName { get; set; }

		[JsonProperty("import_source_path")]
		public string ImportSourcePath { get; set; }

		[JsonProperty("original_file_size")]
		public long? OriginalFileSize { get; set; }

		[JsonProperty("original_file_property")]
		public string OriginalFileProperty{ get; set; }

		[JsonProperty("original_image_width")]
		public int? OriginalImageWidth { get; set; }

		[JsonProperty("original_image_height")]
		public int? OriginalImageHeight { get; set; }

		[JsonProperty("exif_iso_sensitivity")]
		public int? ExifIsoSensitivity { get; set; }

		[JsonProperty("exif_exposure_time")]
		public string ExifExposureTime { get; set; }

		/// <summary>
		/// ExifFNumber is a string here, although RnExif.FNumber is a double.
		/// </summary>
		[JsonProperty("exif_f_number")]
		public string ExifFNumber { get; set; }

		[JsonProperty("exif_flash")]
		public int? ExifFlash { get; set; }

		[JsonProperty("exif_auto_white_balance")]
		public bool? ExifAutoWhiteBalance { get; set; }

		[JsonProperty("exif_exposure_bias_value")]
		public string ExifExposureBiasValue { get; set; }

		[JsonProperty("exif_camera_maker_name")]
		public string ExifCameraMakerName { get; set; }

		[JsonProperty("exif_camera_model")]
		public string ExifCameraModel { get; set; }

		[JsonProperty("exif_focal_length")]
		public string ExifFocalLength { get; set; }
	}

	/// <summary>
	/// Every member is nullable or a list. Only the keys the server sends for a given error are
	/// filled, and the rest stay null.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class RnErrorDetail
	{
		[JsonProperty("sync_photo_count")]
		public int? SyncPhotoCount { get; set; }

		[JsonProperty("sync_photo_limit")]
		public int? SyncPhotoLimit { get; set; }

		[JsonProperty("missing_pixnail_ids")]
		public List<string> MissingPixnailIds { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class RnErrorResult
	{
		[JsonProperty("code")]
		public string Code { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }

		/// <summary>
		/// Detail is null when the error JSON has no detail object.
		/// </summary>
		[JsonProperty("detail")]
		public RnErrorDetail Detail { get; set; }
	}
}
