using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using Zalritia.Common.Logging;
using Scene.Model.Site.Plugins.Win32;

namespace Scene.Model.Site.Plugins.Local {
	/// <summary>
	/// A folder on disk offered for scanning; its subfolders are the visible folders in it, with
	/// the same rules as LocalSiteFolderTree (hidden folders and names starting with "." left out).
	/// </summary>
	public class FileScanFolder : IScanFolder {
		private readonly object _lock = new object();
		private readonly string _path;
		private readonly string _name;
		private readonly string _caption;
		/// <summary>
		/// Bitmaps held as objects, so the folder scan does not load WPF (see Win32ShellApi).
		/// </summary>
		private readonly object[] _icons = new object[4];
		private IList<IScanFolder> _subFolders;

		/// <summary>
		/// A drive, by its root path such as "C:\".
		/// </summary>
		public FileScanFolder(string drive)
			: this(drive, null, true) {
		}

		/// <summary>
		/// With a null caption a drive is captioned by the shell ("Local Disk (C:)"), and a
		/// folder shows its name.
		/// </summary>
		public FileScanFolder(string path, string caption, bool isDrive) {
			if (path == null) throw new ArgumentNullException("path");

			_path = path;
			// A drive root has no folder name, so it is named by its root path ("C:\"), the name
			// that ScanFolderCollection.TryGetFolderTreeByPath looks drives up by.
			var name = isDrive ? null : System.IO.Path.GetFileName(LocalSiteUtil.TrimEndSeps(path));
			_name = string.IsNullOrEmpty(name) ? path : name;
			_caption = caption;
			if (_caption == null && isDrive) {
				try {
					_caption = Win32ShellApi.GetDisplayName(path);
				} catch (Exception e) {
					LogUtil.Debug(LocalSiteUtil.Log, e, "No display name. path={0}", path);
				}
			}
		}

		public string Name { get { return _name; } }
		public string Path { get { return _path; } }
		public string Caption { get { return _caption; } }

		/// <summary>
		/// Listed on the first call and kept, so every call returns the same folder objects: the
		/// UI matches the folders from TryGetFolderTreeByPath against its own nodes by reference.
		/// A folder that cannot be read has no subfolders.
		/// </summary>
		public IList<IScanFolder> GetSubFolders() {
			lock (_lock) {
				if (_subFolders == null)
					_subFolders = listSubFolders();
				return _subFolders;
			}
		}

		private IList<IScanFolder> listSubFolders() {
			var list = new List<IScanFolder>();
			try {
				foreach (var info in new DirectoryInfo(_path).EnumerateDirectories()) {
					try {
						if (info.Attributes.HasFlag(FileAttributes.Hidden)) continue;
						if (info.Name.StartsWith(".", StringComparison.Ordinal)) continue;

						list.Add(new FileScanFolder(info.FullName, null, false));
					} catch (Exception e) {
						LogUtil.Debug(LocalSiteUtil.Log, e, "{0} skipped.", info.FullName);
					}
				}
			} catch (Exception e) {
				LogUtil.Info(LocalSiteUtil.Log, e, "Failed to list folders. path={0}", _path);
			}
			list.Sort((l, r) => string.Compare(l.Name, r.Name, StringComparison.CurrentCultureIgnoreCase));
			return list;
		}

		public BitmapSource GetIcon(FolderIconType type, FolderIconSize size) {
			var i = (type == FolderIconType.Open ? 2 : 0) + (size == FolderIconSize.Large ? 1 : 0);
			var icon = _icons[i] as BitmapSource;
			if (icon == null)
				_icons[i] = icon = Win32ShellApi.GetFileIcon(_path, type, size);
			return icon;
		}

		public override string ToString() {
			return "FileScanFolder[" + _path + "]";
		}
	}
}
