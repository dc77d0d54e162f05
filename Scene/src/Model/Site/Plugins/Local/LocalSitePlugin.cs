/*
 * Decides which local folders may become import sources and builds the create request for one. A
 * static list of system and temp folders, reduced to top-level entries, backs IsDirectoryExcluded.
 * CreateRequest checks the path, reuses or assigns a device id through the folder's property file,
 * and picks a unique caption. It then attaches the fully populated folder tree. Public Begin
 * methods run the work through Host.Dispatch at the given priority.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Site.Plugins.Util;
using Scene.Model.Validations;
using Scene.Model.Values.Requests;
using Scene.Resources;
using Zalritia.Common.Logging;
using System.Globalization;
using Scene.Model.Util;

namespace Scene.Model.Site.Plugins.Local {
	public partial class LocalSitePlugin : SitePluginBase {
		/// <summary>
		/// Compared case-insensitively; each entry is a folder whose contents are rejected as a
		/// site.
		/// </summary>
		private static readonly HashSet<string> _directoryBlackList;

		static LocalSitePlugin() {
			List<string> rawlist = new List<string>();
			// Get directory path as special folder
			addDirectory(rawlist, Environment.SpecialFolder.ApplicationData);
			addDirectory(rawlist, Environment.SpecialFolder.ProgramFiles); // x64
			// x64 has x86
			addDirectory(rawlist, Environment.SpecialFolder.ProgramFilesX86); // x86
			addDirectory(rawlist, Environment.SpecialFolder.System); // x64
			// (x64 doesn't have x86)
			addDirectory(rawlist, Environment.SpecialFolder.SystemX86); // x86
			addDirectory(rawlist, Environment.SpecialFolder.Windows); // both

			// Get directory path as environment variable
			addDirectory(rawlist, "TMP");
			addDirectory(rawlist, "TEMP");
			addDirectory(rawlist, "APPDATA");
			// Sorting places a folder ahead of the folders beneath it, so each path is compared
			// only with the last kept entry. For example, C:\Windows then C:\Windows\System32
			// keeps only C:\Windows; duplicates collected from several scopes also collapse.
			rawlist.Sort(StringComparer.OrdinalIgnoreCase);
			var trimedList = new List<string>(rawlist.Count);
			foreach (var item in rawlist) {
				if (trimedList.Count > 0 && isPathStartsWith(item, trimedList[trimedList.Count - 1])) {
					continue;
				} else {
					trimedList.Add(item);
				}
			}
			_directoryBlackList = new HashSet<string>(trimedList, StringComparer.OrdinalIgnoreCase);
		}

		private static void addDirectory(ICollection<string> list, string name) {
			var targets = new[] {
					EnvironmentVariableTarget.Machine,
					EnvironmentVariableTarget.Process,
					EnvironmentVariableTarget.User,
				};
			// The same variable can resolve in more than one scope, adding the same path several
			// times; the trimming above removes repeats.
			foreach (var scope in targets) {
				try {
					// A failure in one scope is logged and the remaining scopes are still read.
					var path = Environment.GetEnvironmentVariable(name, scope);
					if (path != null) {
						if (System.IO.Directory.Exists(path)) {
							list.Add(path);
						}
					}
				} catch (Exception ex) {
					LoggerFactory.GetLogger(typeof(LocalSitePlugin)).Info("Failed to get folder({0}-{1}).{2}", name, scope, ex.Message);
				}
			}
		}

		private static void addDirectory(ICollection<string> list, Environment.SpecialFolder folder) {
			try {
				var path = Environment.GetFolderPath(folder);
				// Empty means the special folder is absent on this machine, so nothing is added.
				if (!string.IsNullOrEmpty(path)) {
					list.Add(path);
				}
			} catch (Exception ex) {
				LoggerFactory.GetLogger(typeof(LocalSitePlugin)).Info("Failed to get folder({0}).{1}", folder, ex.Message);
			}
		}

		public LocalSitePlugin(IHost host)
			: base(host) {
		}

		protected new IHost Host {
			get {
				return (IHost)base.Host;
			}
		}

		public override ISiteAccessorImpl CreateAccessor(Scene.Model.Core.Site.ISiteModelImportSource source) {
			return new LocalSiteAccessor(this, source);
		}

		public IRxAsyncOperation<IImportSourceCreateRequest> BeginCreateSite(string path, TaskPriority priority) {
			// CreateRequest runs through the host dispatcher rather than on the caller's thread.
			return Host.Dispatch(() => CreateRequest(path), "BeginCreateSite", priority);
		}

		protected virtual IImportSourceCreateRequest CreateRequest(string path) {
			path = LocalSiteUtil.NormalizePath(path);
			// With startsWith true, a path inside a listed folder is also rejected, not just the
			// folder itself.
			if (IsDirectoryExcluded(path, true)) {
				throw new SiteException(ModelNet40Texts.Site_Create_SystemFolder);
			}
			if (!System.IO.Directory.Exists(path)) {
				throw new SiteException(ModelNet40Texts.Site_Create_NoFolder);
			}
			// Create or take device id.
			string driveId = null;
			var propFile = LocalSiteAccessor.LoadPropertyFile(path, true);
			if (propFile != null) {
				var oldId = RxStringUtil.TrimToNull(propFile["id"]);
				// A valid stored id lets the same folder map to the same device id, which is then
				// rejected if an accessor already uses it.
				if (ModelUtil.IsValidId(oldId)) {
					driveId = SiteConstants.LocalFolder.DeviceId.NewFileId(oldId);
				} else {
					driveId = null;
				}
			}
			if (driveId != null) {
				if (Host.GetAccessorByDeviceId(driveId) != null) {
					throw new SiteException(RxStringUtil.SafeFormat(ModelNet40Texts.Site_Local_AlreadyCreated, "S002"));
				}
			} else {
				var id = ModelUtil.NewId();
				driveId = SiteConstants.LocalFolder.DeviceId.NewFileId(id);
				var newPropertyFile = false;
				if (propFile == null) {
					newPropertyFile = true;
					propFile = new PropertyFile();
				}
				propFile["id"] = id;
				try {
					// if success save file then this drive site is persistant. 
					var saved = LocalSiteAccessor.SavePropertyFile(path, propFile);
					// delete if the file is not exists.
					if (newPropertyFile) {
						RxIOUtil.ForceDeleteFile(saved);
					}
				} catch (Exception ex) {
					// When the write fails, a temporary id is used, and IsReadOnly below becomes
					// true.
					driveId = SiteConstants.LocalFolder.DeviceId.NewTempId(id);
					LogUtil.Debug(Log, ex, "Failed to write the config file, so treat as temporary.");
				}
			}

			// Create normal request
			var driveType = LocalSiteUtil.GetDriveType(path);
			// Drive letter
			string driveLabel = null;
			if (driveType != System.IO.DriveType.Unknown) {
				driveLabel = LocalSiteUtil.GetDriveLabel(path);
			}
			var ret = new ImportSourceCreateRequest();
			ret.SiteType = SiteType.Local;
			ret.ServerType = "LocalFolder";
			ret.DeviceId = driveId;
			ret.Path = path;
			ret.Name = LocalSiteUtil.GetNameByPath(path);
			ret.Caption = createCaption(ret.Name,
					((driveType == System.IO.DriveType.CDRom || driveType == System.IO.DriveType.Removable) ? driveLabel : null));
			ret.IsReadOnly = SiteConstants.LocalFolder.DeviceId.IsTemp(driveId);
			if (driveType != System.IO.DriveType.Unknown) {
				ret.ServerProperties["type"] = driveType.ToString();
				if (driveLabel != null) {
					ret.ServerProperties["label"] = driveLabel;
				}
			}
			try {
				ret.ServerProperties["lastModified"]
					= ModelUtil.ToJavaTime(new System.IO.DirectoryInfo(path).LastWriteTimeUtc).ToString(CultureInfo.InvariantCulture);
			} catch {}
			var root = new LocalSiteFolderTree(path);
			// Exceptions from populating the tree, such as an excluded subfolder, propagate out of
			// CreateRequest.
			root.PopulateChildren();
			ret.Root = root.CreateRequest(true);
			return ret;
		}

		private string createCaption(string name, string driveLabel) {
			string nameCaption = name;
			try {
				ImportSourceValidation.Model.Caption.Validate(nameCaption);
			} catch {
				// An invalid name returns its converted form at once, with no label and no
				// uniqueness check.
				return (string)ImportSourceValidation.Model.Caption.Convert(nameCaption);
			}
			if (driveLabel != null) {
				string compCaption = nameCaption + "(" + driveLabel + ")";
				try {
					ImportSourceValidation.Model.Caption.Validate(compCaption);
					nameCaption = compCaption;
				} catch { }
			}
			if (Host.IsCaptionUsed(nameCaption)) {
			} else {
				return nameCaption;
			}
			// limited maximum count.
			for (int i = 1; i <= 999; i++) {
				string numCaption = nameCaption + "(" + i + ")";
				try {
					ImportSourceValidation.Model.Caption.Validate(numCaption);
				} catch {
					// Once a numbered caption fails validation, longer numbers will not help, so
					// the caption without a number is returned.
					return nameCaption;
				}
				if (Host.IsCaptionUsed(numCaption)) {
					continue;
				}
				return numCaption;
			}
			return nameCaption;
		}
		internal static bool IsDirectoryExcluded(string path, bool startsWith) {
			// The exact lookup is a case-insensitive match of the whole string.
			if (_directoryBlackList.Contains(path)) {
				return true;
			}
			if (startsWith) {
				foreach (var item in _directoryBlackList) {
					if (isPathStartsWith(path, item)) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// 第1引数が第2引数で始まっているかを返す
		/// </summary>
		private static bool isPathStartsWith(string path, string prefix) {
			// 大文字小文字は無視してスタートしている
			if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				return false;
			}
			// 同じかスタートしている
			if (path.Length == prefix.Length) {
				return true;
			}
			// 次の文字が区切り文字
			var separator = path[prefix.Length];
			// The boundary check stops C:\Windows from matching C:\WindowsApps, where the next
			// character is A rather than a separator.
			return (separator == System.IO.Path.DirectorySeparatorChar
					|| separator == System.IO.Path.AltDirectorySeparatorChar);
		}

		public IRxAsyncOperation<IScanFolderCollection> BeginGetScanFolders(TaskPriority priority) {
			// Root folder lookup runs on the host dispatcher like site creation.
			return Host.Dispatch(() => LocalSiteUtil.GetRootFolders(), "BeginCreateSite", priority);
		}

	}
}
