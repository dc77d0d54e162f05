/*
 * Shared helpers for syncing import sources with the server. They build folder trees from flat
 * maps and create, delete and reset source folders. They also queue new pending sync operations or
 * merge into existing ones, fill pixnail and photo rows from scanned file properties, and write
 * sync log lines. Write helpers change the entity in memory and then persist it through the mapper
 * passed in, naming the columns to write with fixed property arrays that match what the setters
 * assign. Pixnail fields are set before the photo that copies its date and upload status, and a
 * pixnail a photo stops using is flagged CheckDelete rather than removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Newtonsoft.Json;

using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Site;
using Scene.Model.Validations;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Values;
using Scene.Model.Values.Requests;
using Scene.Model.Util;

namespace Scene.Model.Core.Logic.Sync
{
	internal static class SyncUtil
	{
		/// <summary>
		/// Created lazily by SyncLog; read through that property, never directly.
		/// </summary>
		private static ILogger _syncLog;

		/// <summary>
		/// Links each folder into its parent's Children list, looking parents up by ParentId as a
		/// key of the same dictionary, and returns the single root. Children are appended to
		/// existing lists in dictionary enumeration order. Folders whose parent key is missing or
		/// maps to null go to orphaned. A second root throws. With no root it returns null, but
		/// orphaned is still filled. A returned root always has a non-null Children list, even when
		/// it has no children.
		/// </summary>
		internal static DbSourceFolder CreateFolderTree(IDictionary<int, DbSourceFolder> folders, int startFolderId, out IList<DbSourceFolder> orphaned)
		{
			orphaned = new List<DbSourceFolder>();
			DbSourceFolder root = null;

			foreach (DbSourceFolder f in folders.Values)
			{
				bool isRoot;
				// With a valid startFolderId, only that folder is the root, and every other folder
				// needs a parent in the map. For example, with startFolderId 5, the folder with
				// SysId 5 becomes root, while a folder with an invalid ParentId is not a root here
				// and ends up orphaned. Without a valid startFolderId, any folder with an invalid
				// ParentId counts as a root.
				if (ModelConstants.IsValidSysId(startFolderId))
					isRoot = startFolderId == f.SysId;
				else
					isRoot = !ModelConstants.IsValidSysId(f.ParentId);

				if (isRoot)
				{
					if (root != null)
						throw new ArgumentException("Duplicated root?");
					root = f;
				}
				else
				{
					DbSourceFolder parent;
					if (folders.TryGetValue(f.ParentId, out parent) && parent != null)
					{
						if (parent.Children == null)
							parent.Children = new List<DbSourceFolder>();
						parent.Children.Add(f);
					}
					else
						orphaned.Add(f);
				}
			}

			if (root == null)
				return null;
			if (root.Children == null)
				root.Children = new List<DbSourceFolder>();
			return root;
		}

		/// <summary>
		/// Same linking rules as the DbSourceFolder overload, for server folder records: the root
		/// is the folder with a negative ParentFolderId, and there is no start-folder option.
		/// </summary>
		internal static RnSourceFolder CreateFolderTree(IDictionary<int, RnSourceFolder> folders, out IList<RnSourceFolder> orphaned)
		{
			orphaned = new List<RnSourceFolder>();
			RnSourceFolder root = null;

			foreach (RnSourceFolder f in folders.Values)
			{
				if (f.ParentFolderId < 0)
				{
					if (root != null)
						throw new ArgumentException("Duplicated root?");
					root = f;
				}
				else
				{
					RnSourceFolder parent;
					if (folders.TryGetValue(f.ParentFolderId, out parent) && parent != null)
					{
						if (parent.Children == null)
							parent.Children = new List<RnSourceFolder>();
						parent.Children.Add(f);
					}
					else
						orphaned.Add(f);
				}
			}

			if (root == null)
				return null;
			if (root.Children == null)
				root.Children = new List<RnSourceFolder>();
			return root;
		}

		/// <summary>
		/// Returns the text after the last '/'. Examples: "/a/b" gives "b", and "name" with no
		/// slash gives the whole string because LastIndexOf returns -1, so the substring starts at
		/// 0. Both "/" and "/a/" give an empty string.
		/// </summary>
		internal static string GetRelativeName(string relativePath)
		{
			return relativePath.Substring(relativePath.LastIndexOf('/') + 1);
		}

		/// <summary>
		/// Returns true for any ServerResourceNotFoundException and false for every other error.
		/// The account is reloaded at Request priority only when its client is not already marked
		/// deleted, so repeated not-found errors do not trigger repeated reloads.
		/// </summary>
		internal static bool TryCheckClientDeleted(CAccount account, Exception error)
		{
			if (!(error is ServerResourceNotFoundException))
				return false;
			if (!account.Client.IsClientDeleted)
				account.Reload(TaskPriority.Request);
			return true;
		}

		/// <summary>
		/// Builds a local folder row from a create request, stores it through folderDb, and returns
		/// it. A null parent makes a top-level folder whose ParentId is -1. A null sortKey is
		/// computed: from the sibling sort keys under the parent and the new name, or, for a
		/// top-level folder, from RxSortKeyUtil with no inputs.
		/// </summary>
		public static DbSourceFolder CreateSourceFolderByRequest(ISourceFolderMapper folderDb, int sourceId, DbSourceFolder parent, ISourceFolderCreateRequest req, string sortKey)
		{
			var folder = new DbSourceFolder();

			switch (req.Scan)
			{
				// Scan follows an excluded parent: under an Excluded parent the new folder is also
				// Excluded, otherwise it is NotScanned.
				case SourceFolderScanType.Scan:
					folder.ScanType = (parent == null || parent.ScanType != FolderScanType.Excluded) ? FolderScanType.NotScanned : FolderScanType.Excluded;
					break;
				case SourceFolderScanType.Excluded:
					folder.ScanType = FolderScanType.Excluded;
					break;
				// Any other scan request inherits the parent's scan type, or NotScanned when there
				// is no parent.
				default:
					folder.ScanType = (parent != null ? parent.ScanType : FolderScanType.NotScanned);
					break;
			}
			folder.ServerType = req.ServerType;
			folder.SourceId = sourceId;
			folder.ParentId = (parent != null) ? parent.SysId : -1;
			folder.RelativePath = (string)SourceFolderValidation.Model.Path.Validate(req.RelativePath);
			folder.DevicePath = req.DevicePath;
			// Compares against the validated path, not the raw request value. The root folder "/"
			// gets the fixed server name "root" and a null display name.
			if ("/".Equals(folder.RelativePath, StringComparison.Ordinal))
			{
				folder.ServerName = "root";
				folder.Name = null;
			}
			else
			{
				folder.ServerName = req.Name;
				// The validated caption wins; if its validation yields null, the name falls back
				// to the validated server name.
				folder.Name = (string)SourceFolderValidation.Model.Name.Validate(req.Caption) ?? (string)SourceFolderValidation.Model.Name.Validate(folder.ServerName);
			}

			if (sortKey == null)
			{
				if (parent == null)
					sortKey = RxSortKeyUtil.GetSortKey(null, null);
				else
					sortKey = LogicUtil.GetSortKey(folderDb.GetSourceFolderSortsByParentId(parent.SysId), folder.Name);
			}
			folder.SortKey = sortKey;

			folder.SaveLocalProperties(req.LocalProperties);
			folder.SaveClientProperties(req.ServerProperties);
			// LastSyncDate is set to now on creation; the after-create update rewrites this column
			// with the same value.
			folder.LastSyncDate = DateTime.UtcNow;

			folderDb.CreateSourceFolder(folder);
			return folder;
		}

		/// <summary>
		/// A sync delete operation is queued only when the photo row was actually deleted. If
		/// CreateSourcePhotoDelete yields null, nothing is queued.
		/// </summary>
		public static void DeleteSourcePhotoInTx(IPhotoMapper photoDb, ISyncDataMapper syncDb, IPhotoRef photo)
		{
			if (!photoDb.DeletePhoto(photo))
				return;
			DbSyncData sync = DbSyncData.CreateSourcePhotoDelete(photo);
			if (sync != null)
				syncDb.CreateSyncData(sync);
		}

		/// <summary>
		/// Deletes the folder row and records a folder-delete sync operation, marking it Sending
		/// when sending is true. Returns that operation, or null when CreateSourceFolderDelete
		/// yields none.
		/// </summary>
		public static DbSyncData DeleteSourceFolderInTx(ISourceFolderMapper folderDb, ISyncDataMapper syncDb, DbSourceFolder folder, bool sending)
		{
			folderDb.DeleteSourceFolder(folder.SysId, true);

			DbSyncData sync = DbSyncData.CreateSourceFolderDelete(folder);
			if (sync != null)
			{
				if (sending)
					sync.Status = SyncOperationStatus.Sending;
				syncDb.CreateSyncData(sync);
			}

			return sync;
		}

		/// <summary>
		/// Columns written after a server create: the new server id, the LastFetch time, and
		/// LastSyncDate with whatever value the folder already holds.
		/// </summary>
		private static readonly string[] FolderUpdateAfterCreateProps = new string[] { "ServerId", "LastSyncDate", "LastFetch" };
		/// <summary>
		/// Every update using this list also writes ScanType and LastScanDate, so those fields must
		/// hold their intended values in memory before UpdateSourceFolder is called.
		/// </summary>
		private static readonly string[] FolderServerProps = new string[] { "ServerId", "ScanType", "ServerPhotoCount", "LastScanDate", "LastSyncDate", "LastFetch" };

		public static void UpdateServerPropertiesAfterCreateInTx(ISourceFolderMapper folderDb, DbSourceFolder folder, RnSourceFolder server)
		{
			folder.ServerId = server.Id;
			folder.LastFetch = DateTime.UtcNow;

			folderDb.UpdateSourceFolder(folder, FolderUpdateAfterCreateProps, FolderUpdateAfterCreateProps);
		}

		/// <summary>
		/// After a sync, LastSyncDate is reset to NullDate and the server photo count is copied
		/// from the server record.
		/// </summary>
		public static void UpdateServerPropertiesBySyncInTx(ISourceFolderMapper folderDb, DbSourceFolder folder, RnSourceFolder server)
		{
			folder.ServerId = server.Id;
			folder.ServerPhotoCount = server.PhotoCount;
			folder.LastFetch = DateTime.UtcNow;
			folder.LastSyncDate = ModelConstants.NullDate;

			folderDb.UpdateSourceFolder(folder, FolderServerProps, FolderServerProps);
		}

		/// <summary>
		/// Returns the SysId of every folder it changed, each listed before its subfolders. A
		/// folder it returns on early is not listed, and its subtree is not visited.
		/// </summary>
		internal static IList<int> DropFolderServerPropsRecursively(ISourceFolderMapper folderDb, IPhotoMapper photoDb, ISyncDataMapper syncDb, DbSourceFolder folder, bool exclude)
		{
			List<int> folderIds = new List<int>();

			dropFolderServerPropsRecursively(folderIds, folderDb, photoDb, syncDb, folder, exclude);
			return folderIds;
		}

		private static void dropFolderServerPropsRecursively(IList<int> folderIds, ISourceFolderMapper folderDb, IPhotoMapper photoDb, ISyncDataMapper syncDb, DbSourceFolder folder, bool exclude)
		{
			// For a folder on the server, server id, photo count and LastFetch are cleared and
			// LastSyncDate is set to now. With exclude, it is also marked Excluded and its
			// LastScanDate is reset.
			if (folder.IsInServer)
			{
				if (exclude)
				{
					folder.ScanType = FolderScanType.Excluded;
					folder.LastScanDate = ModelConstants.NullDate;
				}
				folder.ServerId = ModelConstants.NullServerId;
				folder.ServerPhotoCount = 0;
				folder.LastSyncDate = DateTime.UtcNow;
				folder.LastFetch = ModelConstants.NullDate;
				folderDb.UpdateSourceFolder(folder, FolderServerProps, FolderServerProps);

				SyncDebug("FolderExclude", folder, "Server info dropped and excluded.");
			}
			else
			{
				// A folder not on the server has no server data to drop. Without exclude, or when
				// it is already Excluded, the whole branch below it is left untouched.
				if (!exclude || folder.ScanType == FolderScanType.Excluded)
					return;

				folder.ScanType = FolderScanType.Excluded;
				folder.LastScanDate = ModelConstants.NullDate;
				folderDb.UpdateSourceFolder(folder, FolderServerProps, FolderServerProps);

				SyncDebug("FolderExclude", folder, "Server info dropped.");
			}
			// For each changed folder, its pending folder sync operations and its photo rows are
			// deleted before the recursion moves to its children.
			syncDb.DeleteSyncDataByGroup(SyncGroupType.SourceFolder, folder.SysId);
			photoDb.DeletePhotosByFolderId(folder.SysId);

			folderIds.Add(folder.SysId);

			foreach (DbSourceFolder sub in folderDb.GetSourceFoldersByParentId(folder.SysId))
				dropFolderServerPropsRecursively(folderIds, folderDb, photoDb, syncDb, sub, exclude);
		}

		/// <summary>
		/// Picks the best pixnail by sorting a copy, so the caller's list order is unchanged, and
		/// taking the last element. Ranking goes in this order: on the server beats not on the
		/// server; among server pixnails, a DelayedAction other than CancelChange beats
		/// CancelChange; then the higher UploadStatus; then the lower SysId. Example: two server
		/// pixnails with no CancelChange and equal status, SysIds 3 and 7, return SysId 3. An empty
		/// or null list returns null.
		/// </summary>
		internal static DbPixnail GetMostAvailablePixnail(IList<DbPixnail> pixnails)
		{
			if (pixnails == null || pixnails.Count == 0)
				return null;
			if (pixnails.Count == 1)
				return pixnails[0];

			List<DbPixnail> copied = new List<DbPixnail>(pixnails);
			copied.Sort((l, r) =>
			{
				if (l.IsInServer)
				{
					if (!r.IsInServer)
						return 1;
					// A pending CancelChange ranks a server pixnail below one without it.
					if (l.DelayedAction == PixnailAction.CancelChange)
					{
						if (r.DelayedAction != PixnailAction.CancelChange)
							return -1;
					}
					else
					{
						if (r.DelayedAction == PixnailAction.CancelChange)
							return 1;
					}
				}
				else
				{
					if (r.IsInServer)
						return -1;
				}
				if (l.UploadStatus > r.UploadStatus)
					return 1;
				if (l.UploadStatus < r.UploadStatus)
					return -1;
				// The smaller SysId sorts later, so on a full tie the older row is chosen.
				if (l.SysId < r.SysId)
					return 1;
				if (l.SysId > r.SysId)
					return -1;
				return 0;
			});

			return copied[copied.Count - 1];
		}

		/// <summary>
		/// Returns null when the folder is not on the server or the request is empty. Only the
		/// first pending SourceFolderUpdate operation for the folder is used. If none exists, or
		/// the existing one is already Sending, a new operation is created so in-flight data is not
		/// changed. Otherwise the request is merged into the stored data and rewritten, with the
		/// status raised to Sending only when sending is true.
		/// </summary>
		public static DbSyncData UpdateSyncData(
			ISourceFolderMapper folderDb,
			ISyncDataMapper syncDb,
			DbSourceFolder folder,
			DbSyncData.SourceFolderUpdateData request,
			bool sending)
		{
			if (!folder.IsInServer || request.IsEmpty)
				return null;

			DbSyncData req = syncDb.GetSyncDataByOperationDataId(SyncGroupType.SourceFolder, folder.SysId, SyncOperationType.SourceFolderUpdate, folder.SysId).FirstOrDefault();
			if (req == null || req.Status == SyncOperationStatus.Sending)
			{
				req = DbSyncData.CreateSourceFolderUpdate(folder, request);
				if (req != null)
				{
					if (sending)
						req.Status = SyncOperationStatus.Sending;
					syncDb.CreateSyncData(req);
				}
			}
			else
			{
				DbSyncData.SourceFolderUpdateData data = DbSyncData.SourceFolderUpdateData.Deserialize(req.Data);
				data.Merge(request);

				req.UpdateData(syncDb, data, (sending) ? SyncOperationStatus.Sending : req.Status);
			}

			return req;
		}

		/// <summary>
		/// Same create-or-merge rule as the folder overload, keyed by the ImportSource group and
		/// the source's SysId.
		/// </summary>
		public static DbSyncData UpdateSyncData(
			IImportSourceMapper sourceDb,
			ISyncDataMapper syncDb,
			DbImportSource source,
			DbSyncData.ImportSourceUpdateData request,
			bool sending)
		{
			if (!source.IsInServer || request.IsEmpty)
				return null;

			DbSyncData req = syncDb.GetSyncDataByOperationDataId(SyncGroupType.ImportSource, source.SysId, SyncOperationType.ImportSourceUpdate, source.SysId).FirstOrDefault();
			if (req == null || req.Status == SyncOperationStatus.Sending)
			{
				req = DbSyncData.CreateImportSourceUpdate(source, request);
				if (req != null)
				{
					if (sending)
						req.Status = SyncOperationStatus.Sending;
					syncDb.CreateSyncData(req);
				}
			}
			else
			{
				DbSyncData.ImportSourceUpdateData data = DbSyncData.ImportSourceUpdateData.Deserialize(req.Data);
				data.Merge(request);

				req.UpdateData(syncDb, data, (sending) ? SyncOperationStatus.Sending : req.Status);
			}

			return req;
		}

		/// <summary>
		/// A new pixnail starts in Preparing with zero local availability, owned by the account and
		/// created at now. The shared file fields are then filled and the row is inserted.
		/// </summary>
		internal static DbPixnail CreatePixnail(IPixnailMapper pixnailDb, CAccount account, CSourceFolder modelFolder, IPhotoFile file, IPhotoFileBaseProperties props, DateTime now)
		{
			DbPixnail pixnail = new DbPixnail();
			pixnail.LocalId = ModelUtil.NewId();
			pixnail.UploadStatus = PixnailUploadStatus.Preparing;
			pixnail.LocalAvailability = 0;
			pixnail.OwnerId = account.Id;
			pixnail.OwnerServerId = account.ServerId;
			pixnail.CreatedAt = now;

			setPixnailProps(pixnail, account, modelFolder, file, props);
			pixnailDb.CreatePixnail(pixnail);
			return pixnail;
		}

		/// <summary>
		/// Rewrites only the file and import columns; owner, LocalId, upload status and
		/// availability keep their stored values.
		/// </summary>
		internal static void UpdatePixnail(IPixnailMapper pixnailDb, DbPixnail pixnail, CAccount account, CSourceFolder modelFolder, IPhotoFile file, IPhotoFileBaseProperties props)
		{
			setPixnailProps(pixnail, account, modelFolder, file, props);
			pixnailDb.UpdatePixnail(pixnail, PixnailUpdateProps, PixnailUpdateProps);
		}

		/// <summary>
		/// Lists exactly the columns that setPixnailProps assigns; a field added there must be
		/// added here too, or updates will not persist it.
		/// </summary>
		private static readonly string[] PixnailUpdateProps = new string[]
		{
			"InfoLevel", "DateTaken", "FileName", "Movie", "Width", "Height", "FileSize", 
			"Digest", "MovieLength", "Geotag", "ExifISOSensitivity", "ExifExposureTime", "ExifFNumber", 
			"ExifFlash", "ExifAutoWhiteBalance", "ExifExposureBiasValue", "ExifCameraMakerName", "ExifCameraModel", "ExifFocalLength", 
			"ImportClientType", "ImportClientName", "ImportSourceType", "ImportSourceName", "ImportSourcePath"
		};

		/// <summary>
		/// Full properties are detected by a type test. Without them, InfoLevel is Values and
		/// digest, movie length, EXIF and geotag are left as they were, so an update keeps their
		/// earlier values. DateTaken falls back to the formatted file date when the scan gives
		/// none.
		/// </summary>
		private static void setPixnailProps(DbPixnail pixnail, CAccount account, CSourceFolder modelFolder, IPhotoFile file, IPhotoFileBaseProperties props)
		{
			IPhotoFileFullProperties detail = props as IPhotoFileFullProperties;
			pixnail.InfoLevel = (detail != null) ? PhotoInfoLevel.ValuesWithEXIF : PhotoInfoLevel.Values;
			pixnail.DateTaken = props.DateTaken ?? ModelUtil.FormatLongDateLocal(props.FileDate);
			pixnail.FileName = (string)PixnailValidation.Model.FileName.Convert(file.FileName);
			pixnail.Movie = props.IsMovie;
			pixnail.Width = props.Width;
			pixnail.Height = props.Height;
			pixnail.FileSize = props.FileSize;
			if (detail != null)
			{
				pixnail.Digest = detail.Digest;
				pixnail.MovieLength = detail.MovieLength;
				pixnail.ExifISOSensitivity = detail.IsoSensitivity;
				pixnail.ExifExposureTime = detail.ExposureTime;
				pixnail.ExifFNumber = detail.FNumber;
				pixnail.ExifFlash = detail.Flash;
				pixnail.ExifAutoWhiteBalance = detail.AutoWhiteBalance;
				pixnail.ExifExposureBiasValue = detail.ExposureBiasValue;
				pixnail.ExifCameraMakerName = detail.CameraMakerName;
				pixnail.ExifCameraModel = detail.CameraModel;
				pixnail.ExifFocalLength = detail.FocalLength;
				pixnail.Geotag = detail.Geotag?.ToString();
			}

			CClient client = account.Client;
			pixnail.ImportClientType = client.Type;
			pixnail.ImportClientName = client.Name;
			pixnail.ImportSourceType = modelFolder.Source.ServerType;
			pixnail.ImportSourceName = modelFolder.Source.Caption;
			// Import provenance comes from the account's client and the folder's source, not from
			// the file.
			pixnail.ImportSourcePath = (string)PixnailValidation.Model.ImportSourcePath.Convert(file.Folder.FullPath);
		}

		/// <summary>
		/// Source photos use the source id as ContainerId, which is the key
		/// GetUploadStatisticsByContainerId reads with PhotoType.Source. RefId1 holds the folder
		/// id.
		/// </summary>
		public static DbPhoto CreatePhoto(IPhotoMapper photoDb, DbPixnail pixnail, IPhotoFileBaseProperties props, IPhotoFile file, CAccount acct, CSourceFolder folder, DateTime now)
		{
			DbPhoto photo = new DbPhoto();
			photo.Type = PhotoType.Source;
			photo.ContainerId = folder.Source.Id;
			photo.RefId1 = folder.Id;
			photo.CreatedAt = now;
			photo.OwnerId = acct.Id;
			photo.OwnerServerId = acct.ServerId;

			setPhotoProps(photo, pixnail, props, file, now);
			photoDb.CreatePhoto(photo, true);
			return photo;
		}

		/// <summary>
		/// When the photo moves to a different pixnail, the old pixnail is flagged CheckDelete
		/// before the photo is re-pointed.
		/// </summary>
		public static void UpdatePhoto(IPhotoMapper photoDb, IPixnailMapper pixnailDb, DbPhoto photo, DbPixnail pixnail, IPhotoFileBaseProperties props, IPhotoFile file, DateTime now)
		{
			if (photo.PixnailId != pixnail.SysId)
				pixnailDb.UpdatePixnailAction(photo.PixnailId, PixnailAction.CheckDelete);

			setPhotoProps(photo, pixnail, props, file, now);
			photoDb.UpdatePhoto(photo, PhotoUpdateProps, PhotoUpdateProps);
		}

		/// <summary>
		/// Lists exactly the columns that setPhotoProps assigns.
		/// </summary>
		private static readonly string[] PhotoUpdateProps =
		{
			"DateTaken", "SortKey", "Movie", "OrientationAdjust", "UniqueKey", "PixnailId", "UploadStatus", "Geotag", "FileName", "ClientProperty", "IdxN1", "IdxS1", "OptionS1"
		};

		/// <summary>
		/// The pixnail must already be filled, since the photo copies its DateTaken and derives its
		/// upload status from it. OrientationAdjust is fixed at 1 and is part of the unique key
		/// with the digest and date.
		/// </summary>
		private static void setPhotoProps(DbPhoto photo, DbPixnail pixnail, IPhotoFileBaseProperties props, IPhotoFile file, DateTime now)
		{
			IPhotoFileFullProperties detail = props as IPhotoFileFullProperties;

			photo.DateTaken = pixnail.DateTaken;
			// A null result from DescNumeric becomes an empty sort key, never null.
			photo.SortKey = RxStringUtil.DescNumeric(photo.DateTaken) ?? string.Empty;
			photo.Movie = props.IsMovie;
			photo.OrientationAdjust = 1;
			photo.UniqueKey = DbPhoto.GetUniqueKey(pixnail.Digest, photo.DateTaken, photo.OrientationAdjust);
			photo.PixnailId = pixnail.SysId;
			// Any pixnail status ordered at or after UploadedComplete gives UploadedComplete;
			// anything earlier gives UploadedWithPixnail.
			photo.UploadStatus = (pixnail.UploadStatus >= PixnailUploadStatus.UploadedComplete) ? PhotoUploadStatus.UploadedComplete : PhotoUploadStatus.UploadedWithPixnail;

			SourcePhotoClientProperties clp = new SourcePhotoClientProperties();
			SourcePhotoLocalProperties lcp = new SourcePhotoLocalProperties();

			// Without full properties, Geotag is not reset, and the local properties carry no
			// digest.
			if (detail != null)
			{
				photo.Geotag = detail.Geotag?.ToString();
				lcp.Digest = detail.Digest;
			}
			photo.FileName = file.FileName;

			clp.FileDate = ModelUtil.ToJavaTime(props.FileDate);
			clp.Width = props.Width;
			clp.Height = props.Height;
			clp.Size = props.FileSize;
			clp.DateTaken = props.DateTaken;
			clp.QueryName = file.QueryName;
			clp.ScanData = props.ScanData?.Serialize();
			photo.ClientProperty = clp.Serialize();

			// IdxN1 records when this row was last written, as Java time, and IdxS1 holds the
			// file's query name for lookups.
			photo.IdxN1 = RxTypeUtil.ToJavaTime(now);
			photo.IdxS1 = file.QueryName;
			photo.OptionS1 = lcp.Serialize();
		}

		/// <summary>
		/// Re-points every photo of the old pixnail that allows updates. The old pixnail is then
		/// flagged CheckDelete even if some photos were skipped and still use it.
		/// </summary>
		internal static void UpdatePhotoPixnail(IPhotoMapper photoDb, IPixnailMapper pixnailDb, int originalPixnailId, DbPixnail newPixnail)
		{
			foreach (DbPhoto dbPhoto in photoDb.GetPhotosByPixnailId(originalPixnailId))
			{
				if (dbPhoto.CanUpdate)
					dbPhoto.UpdatePixnail(photoDb, newPixnail);
			}

			pixnailDb.UpdatePixnailAction(originalPixnailId, PixnailAction.CheckDelete);
		}

		/// <summary>
		/// Log lines read "[id:caption] label : message". The message is formatted only after the
		/// level check passes, so disabled levels cost no formatting.
		/// </summary>
		internal static void SyncInfo(string label, CImportSource source, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsInfoEnabled)
				return;

			log.Info("[{0}:{1}] {2} : {3}", source.Id, source.Caption, label, RxStringUtil.SafeFormat(message, parameters));
		}

		internal static void SyncInfo(string label, DbImportSource source, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsInfoEnabled)
				return;

			log.Info("[{0}:{1}] {2} : {3}", source.SysId, source.Caption, label, RxStringUtil.SafeFormat(message, parameters));
		}

		internal static void SyncDebug(string label, CImportSource source, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsDebugEnabled)
				return;

			log.Debug("[{0}:{1}] {2} : {3}", source.Id, source.Caption, label, RxStringUtil.SafeFormat(message, parameters));
		}

		internal static void SyncDebug(string label, DbImportSource source, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsDebugEnabled)
				return;

			log.Debug("[{0}:{1}] {2} : {3}", source.SysId, source.Caption, label, RxStringUtil.SafeFormat(message, parameters));
		}

		/// <summary>
		/// Folder overloads put the source caption and folder path in the brackets; the
		/// DbSourceFolder ones use the numeric SourceId because they have no caption at hand.
		/// </summary>
		internal static void SyncInfo(string label, CSourceFolder folder, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsInfoEnabled)
				return;

			log.Info("[{0}:{1}] {2} : {3}", folder.Source.Caption, folder.RelativePath, label, RxStringUtil.SafeFormat(message, parameters));
		}

		internal static void SyncInfo(string label, DbSourceFolder folder, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsInfoEnabled)
				return;

			log.Info("[{0}:{1}] {2} : {3}", folder.SourceId, folder.RelativePath, label, RxStringUtil.SafeFormat(message, parameters));
		}

		internal static void SyncDebug(string label, CSourceFolder folder, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsDebugEnabled)
				return;

			log.Debug("[{0}:{1}] {2} : {3}", folder.Source.Caption, folder.RelativePath, label, RxStringUtil.SafeFormat(message, parameters));
		}

		internal static void SyncDebug(string label, DbSourceFolder folder, string message, params object[] parameters)
		{
			ILogger log = SyncLog;
			if (!log.IsDebugEnabled)
				return;

			log.Debug("[{0}:{1}] {2} : {3}", folder.SourceId, folder.RelativePath, label, RxStringUtil.SafeFormat(message, parameters));
		}

		/// <summary>
		/// The logger name keeps the first namespace segment and appends ".Model.Sync":
		/// "Scene.Model.Core.Logic.Sync.SyncUtil" gives "Scene.Model.Sync". Racing threads may each
		/// create a logger, but CompareExchange stores only the first, and all callers then return
		/// that stored one.
		/// </summary>
		internal static ILogger SyncLog
		{
			get
			{
				if (_syncLog == null)
				{
					string ln = typeof(SyncUtil).FullName;
					ln = ln.Substring(0, ln.IndexOf('.')) + ".Model.Sync";

					Interlocked.CompareExchange(ref _syncLog, LoggerFactory.GetLogger(ln), null);
				}
				return _syncLog;
			}
		}
	}
}
