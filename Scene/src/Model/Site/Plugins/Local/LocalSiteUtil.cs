/*
 * Static helpers for local paths and drives: separator trimming and normalization, and drive
 * readiness, label and type lookups that return false, null or Unknown instead of throwing.
 * GetRootFolders builds the root list for local browsing from known user folders, the shell
 * libraries or the picture and personal folders as a fallback, and a computer node holding one
 * entry per removable, fixed, network or CD drive. The returned collection resolves a full path to
 * the chain of folder nodes under that computer node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Validations;
using Scene.Resources;
using Scene.Model.Site.Plugins.Util;
using Scene.Model.Site.Plugins.Win32;

namespace Scene.Model.Site.Plugins.Local {
	public static class LocalSiteUtil {
		/// <summary>
		/// The set drops '/' when it equals AltDirectorySeparatorChar, so the array holds no
		/// duplicate.
		/// </summary>
		private static readonly char[] PathSeps = new HashSet<char> {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '/'}.ToArray();

		/// <summary>
		/// Trimming first means the result ends in a separator only for a drive root.
		/// </summary>
		public static string NormalizePath(string path) {
			path = TrimEndSeps(path);
			return Path.GetFullPath(path);
		}
		public static string TrimStartSeps(string path) {
			if (path == null) return path;
			return path.TrimStart(PathSeps);
		}
		public static string TrimEndSeps(string path) {
			if (path == null) return path;
			path = path.TrimEnd(PathSeps);
			// A bare drive gets its separator back: "C:\\\\" trims to "C:" and returns "C:\\",
			// while "D:\\Photos\\" becomes "D:\\Photos".
			if (path.Length == 2 && path[1] == ':')
				path = path + Path.DirectorySeparatorChar;
			return path;
		}
		internal static string GetNameByPath(string path) {
			// When the name part is empty, as for "C:\\", the whole path is used as the name.
			return (string)ImportSourceValidation.Model.Name.Validate(RxStringUtil.TrimToNull(Path.GetFileName(path)) ?? path);
		}

		/// <summary>
		/// Paths without a drive letter, such as UNC paths, and any exception both give false.
		/// </summary>
		internal static bool IsDriveReady(string path) {
			try {
				var di = unsafeGetDriveInfo(path);
				if (di != null)
					return di.IsReady;
			} catch {}

			return false;
		}
		internal static string GetDriveLabel(string path) {
			try {
				var di = unsafeGetDriveInfo(path);
				if (di != null)
					return RxStringUtil.TrimToNull(di.VolumeLabel);
			} catch { }

			return null;
		}
		internal static DriveType GetDriveType(string path) {
			try {
				var di = unsafeGetDriveInfo(path);
				if (di != null) {
					return di.DriveType;
				} else {
					Uri uri;
					// A path with no drive letter counts as Network only when it parses as an
					// absolute UNC URI, such as \\\\server\\share.
					if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsUnc) {
						return DriveType.Network;
					}
				}
			} catch { }

			return DriveType.Unknown;
		}

		private static DriveInfo unsafeGetDriveInfo(string path) {
			// Only a letter followed by a colon yields a DriveInfo, named by that first character.
			if (path.Length < 2 || path[1] != ':') return null;
			return new DriveInfo(path.Substring(0, 1));
		}

		public static IScanFolderCollection GetRootFolders() {
			var root = new List<IScanFolder>();
			// Desktop is tried only when DesktopDirectory could not be added.
			if (!addSpecialFolder(root, Environment.SpecialFolder.DesktopDirectory))
				addSpecialFolder(root, Environment.SpecialFolder.Desktop);

			addSpecialFolder(root, Environment.SpecialFolder.Recent);

			addSpecialFolder(root, Win32ShellApi.FOLDERID_Downloads);

			var lib = Win32ShellApi.LoadLibraries();
			if (lib != null) {
				root.Add(lib);
			} else {
				addSpecialFolder(root, Environment.SpecialFolder.MyPictures);
				addSpecialFolder(root, Environment.SpecialFolder.Personal);
			}

			Win32ShellApi.LibraryFolder libFolder = null;
			try {
				libFolder = Win32ShellApi.CreateFolderByCSIDL((int) Win32ShellApi.ShellSpecialFolderCSIDL.CSIDL_DRIVES);
			} catch (Exception e) {
				LogUtil.Warn(Log, e, "Failed to create my computer");
				libFolder = new Win32ShellApi.LibraryFolder();
				libFolder.Caption = ModelNet40Texts.Site_Folder_MyComputer;
			}
			libFolder.Name = null;

			// Drives of other types are left out, and a drive whose type cannot be read is
			// skipped.
			foreach (var drive in DriveInfo.GetDrives()) {
				try {
					switch (drive.DriveType) {
					case DriveType.Removable:
					case DriveType.Fixed:
					case DriveType.Network:
					case DriveType.CDRom:
						libFolder.SubFolders.Add(new FileScanFolder(drive.Name));
						break;
					}
				} catch { }
			}

			root.Add(libFolder);

			return new ScanFolderCollection(root, libFolder);
		}

		/// <summary>
		/// Both overloads add the folder only when its path exists and return false when it is
		/// missing or the lookup fails, which lets the caller try a fallback.
		/// </summary>
		private static bool addSpecialFolder(List<IScanFolder> folders, Guid type) {
			try {
				var paths = Win32ShellApi.GetKnownFolderPath(type);
				if (!Directory.Exists(paths))
					return false;

				folders.Add(new FileScanFolder(paths, null, false));
				return true;
			} catch (Exception e) {
				LogUtil.Warn(Log, e, "Failed to get special folder={0}", type);
				return false;
			}
		}
		private static bool addSpecialFolder(List<IScanFolder> folders, Environment.SpecialFolder type) {
			try {
				var paths = Environment.GetFolderPath(type);
				if (!Directory.Exists(paths))
					return false;

				folders.Add(new FileScanFolder(paths, null, false));
				return true;
			} catch (Exception e) {
				LogUtil.Warn(Log, e, "Failed to get special folder={0}", type);
				return false;
			}
		}

		private class ScanFolderCollection : IScanFolderCollection {
			private readonly IList<IScanFolder> _root;
			private readonly IScanFolder _treeRoot;

			public ScanFolderCollection(IList<IScanFolder> root, IScanFolder treeRoot) {
				_root = root;
				_treeRoot = treeRoot;
			}

			public IList<IScanFolder> Root { get { return _root; } }

			/// <summary>
			/// Walks up from the path collecting names, keeping a drive root such as "C:\\" whole
			/// to match drive entries, then descends from the tree root by case-insensitive name;
			/// "C:\\A\\b" yields the computer node, C:\\, A and b. On the first missing level it
			/// returns false with only the matched prefix in folders.
			/// </summary>
			public bool TryGetFolderTreeByPath(string path, out IList<IScanFolder> folders) {
				var pathParts = new List<string>();
				for (var curPath = path; curPath != null; curPath = Path.GetDirectoryName(curPath)) {
					var dirName = Path.GetFileName(curPath);
					if (string.IsNullOrEmpty(dirName)) {
						if ((curPath.Length != 3) || (curPath[1] != ':'))
							break;

						pathParts.Add(curPath);
						break;
					} else {
						pathParts.Add(dirName);
					}
				}
				
				folders = new List<IScanFolder>(pathParts.Count + 1);

				var cur = _treeRoot;
				folders.Add(cur);
				for (var i = pathParts.Count - 1; i >= 0; --i) {
					var name = pathParts[i];
					cur = cur.GetSubFolders().FirstOrDefault(test => String.Equals(test.Name, name, StringComparison.OrdinalIgnoreCase));
					if (cur == null)
						return false;

					folders.Add(cur);
				}
				
				return true;
			}

			/// <summary>
			/// Lists the root entries as Name(Caption), separated by commas.
			/// </summary>
			public override string ToString() {
				var sb = new System.Text.StringBuilder();
				foreach (var rt in _root) {
					if (sb.Length > 0)
						sb.Append(", ");

					sb.Append(rt.Name).Append("(").Append(rt.Caption).Append(")");
				}
				return sb.ToString();
			}
		}

		private static ILogger _log;
		internal static ILogger Log {
			get {
				if (_log == null)
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof (LocalSiteUtil)), null);
				return _log;
			}
		}

	}
}
