using System;
using System.IO;

namespace Scene.Model.Site.Plugins.Local {
	/// <summary>
	/// Paths shared by the local folder and folder tree. FullPath is the folder on disk; DevicePath
	/// is the same folder below the site root with '/' separators ("/" for the root, "/a/b" below
	/// it); RelativePath is the device path in lower case, as SiteManager.ToRelativePath makes it.
	/// </summary>
	public abstract class LocalSiteFolderBase {
		/// <summary>
		/// The accessor of the site; null for a temporary tree built before the site exists.
		/// </summary>
		protected readonly LocalSiteAccessor _owner;
		private readonly bool _isRoot;
		private readonly string _fullPath;
		private readonly string _devicePath;
		private readonly string _relativePath;
		private readonly string _name;

		/// <summary>
		/// A subfolder of parent, on the same site.
		/// </summary>
		protected LocalSiteFolderBase(LocalSiteFolderBase parent, string name)
			: this(parent._owner, Path.Combine(parent._fullPath, name),
				(parent._devicePath.EndsWith("/", StringComparison.Ordinal) ? parent._devicePath : parent._devicePath + "/") + name, false) {
		}

		/// <summary>
		/// The root folder of the site at rootPath.
		/// </summary>
		protected LocalSiteFolderBase(LocalSiteAccessor owner, string rootPath, bool isRoot)
			: this(owner, rootPath, "/", isRoot) {
		}

		/// <summary>
		/// The folder at fullPath, whose path below the site root is devicePath.
		/// </summary>
		protected LocalSiteFolderBase(LocalSiteAccessor owner, string fullPath, string devicePath, bool isRoot) {
			if (fullPath == null) throw new ArgumentNullException("fullPath");
			if (devicePath == null) throw new ArgumentNullException("devicePath");

			_owner = owner;
			_isRoot = isRoot;
			_fullPath = fullPath;
			_devicePath = devicePath;
			_relativePath = devicePath.ToLowerInvariant();
			// The last part of the device path; the root takes the folder name on disk, or the
			// whole path for a drive root such as "C:\".
			var name = devicePath.Substring(devicePath.LastIndexOf('/') + 1);
			if (name.Length == 0)
				name = Path.GetFileName(LocalSiteUtil.TrimEndSeps(fullPath));
			_name = string.IsNullOrEmpty(name) ? fullPath : name;
		}

		/// <summary>
		/// The same folder again, on the accessor of the site.
		/// </summary>
		protected LocalSiteFolderBase(LocalSiteAccessor owner, LocalSiteFolderBase folder) {
			if (folder == null) throw new ArgumentNullException("folder");

			_owner = owner;
			_isRoot = folder._isRoot;
			_fullPath = folder._fullPath;
			_devicePath = folder._devicePath;
			_relativePath = folder._relativePath;
			_name = folder._name;
		}

		public bool IsRoot { get { return _isRoot; } }
		public string FullPath { get { return _fullPath; } }
		public string DevicePath { get { return _devicePath; } }
		public string RelativePath { get { return _relativePath; } }
		public string Name { get { return _name; } }
	}
}
