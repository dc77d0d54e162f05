using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Zalritia.Common.Logging;
using Scene.Model.Site.Plugins.Local;

namespace Scene.Model.Site.Plugins.Win32 {
    /// <summary>
    /// Windows shell calls for the folder picker and the updater: known folders, the libraries and
    /// "Computer" nodes, shell icons and display names, and unpacking the installer. The shell
    /// calls work on Windows only; elsewhere they throw (DllNotFoundException), and each caller
    /// keeps its own fallback.
    /// </summary>
    /// <remarks>
    /// Nothing here keeps a WPF type in a field or a static initializer, so the class also loads
    /// where WPF cannot (the folder scan runs below the UI); icons are cached as objects.
    /// </remarks>
    public static class Win32ShellApi {
        public static readonly Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        private static readonly Guid FOLDERID_UsersLibraries = new Guid("A302545D-DEFF-464B-ABE8-61C8648D939B");
        private static readonly Guid FOLDERID_Pictures = new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB");
        private static readonly Guid FOLDERID_Documents = new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");

        public enum ShellSpecialFolderCSIDL {
            /// <summary>The "Computer" folder that holds the drives.</summary>
            CSIDL_DRIVES = 0x0011,
        }

        /// <summary>
        /// A shell folder with no file system path of its own (Libraries, Computer): it names and
        /// draws itself from the shell and lists the folders put in SubFolders.
        /// </summary>
        public class LibraryFolder : IScanFolder {
            private readonly List<IScanFolder> _subFolders = new List<IScanFolder>();
            private readonly Func<IntPtr> _getIdList;
            private readonly object[] _icons = new object[4];

            public LibraryFolder()
                : this(null) {
            }

            /// <param name="getIdList">Returns a new item id list of the shell folder, which the
            /// caller frees; null draws the plain folder icon.</param>
            internal LibraryFolder(Func<IntPtr> getIdList) {
                _getIdList = getIdList;
            }

            public string Name { get; set; }
            public string Path { get; set; }
            public string Caption { get; set; }
            public IList<IScanFolder> SubFolders { get { return _subFolders; } }

            public IList<IScanFolder> GetSubFolders() {
                return _subFolders;
            }

            public BitmapSource GetIcon(FolderIconType type, FolderIconSize size) {
                var i = iconIndex(type, size);
                var icon = _icons[i] as BitmapSource;
                if (icon == null) {
                    if (_getIdList != null)
                        icon = getIdListIcon(_getIdList, type, size);
                    _icons[i] = icon = icon ?? GetFolderIcon(type, size);
                }
                return icon;
            }

            public override string ToString() {
                return "LibraryFolder[" + Caption + "]";
            }
        }

        /// <summary>
        /// The libraries node, holding the user's Pictures and Documents folders (read as known
        /// folders, not through the library definitions). Null when neither exists or the shell
        /// cannot be asked, so the caller adds the plain folders instead.
        /// </summary>
        public static LibraryFolder LoadLibraries() {
            try {
                var libs = createFolderByIdList(() => getKnownFolderIdList(FOLDERID_UsersLibraries));
                foreach (var id in new[] { FOLDERID_Pictures, FOLDERID_Documents }) {
                    var path = GetKnownFolderPath(id);
                    if (Directory.Exists(path))
                        libs.SubFolders.Add(new FileScanFolder(path, GetDisplayName(path), false));
                }
                return libs.SubFolders.Count > 0 ? libs : null;
            } catch (Exception e) {
                LogUtil.Info(Log, e, "Failed to load libraries.");
                return null;
            }
        }

        /// <summary>
        /// The shell folder named by a CSIDL value (ShellSpecialFolderCSIDL), captioned with its
        /// display name and with no subfolders yet.
        /// </summary>
        public static LibraryFolder CreateFolderByCSIDL(int csidl) {
            return createFolderByIdList(() => {
                IntPtr pidl;
                Marshal.ThrowExceptionForHR(SHGetSpecialFolderLocation(IntPtr.Zero, csidl, out pidl));
                return pidl;
            });
        }

        private static LibraryFolder createFolderByIdList(Func<IntPtr> getIdList) {
            var pidl = getIdList();
            try {
                var info = new SHFILEINFO();
                if (SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_PIDL | SHGFI_DISPLAYNAME) == IntPtr.Zero)
                    throw new IOException("SHGetFileInfo failed.");

                var folder = new LibraryFolder(getIdList);
                folder.Name = info.szDisplayName;
                folder.Caption = info.szDisplayName;
                return folder;
            } finally {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// The file system path of a known folder (FOLDERID_*); throws when it has none.
        /// </summary>
        public static string GetKnownFolderPath(Guid id) {
            var path = IntPtr.Zero;
            try {
                Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out path));
                return Marshal.PtrToStringUni(path);
            } finally {
                Marshal.FreeCoTaskMem(path);
            }
        }

        private static IntPtr getKnownFolderIdList(Guid id) {
            IntPtr pidl;
            Marshal.ThrowExceptionForHR(SHGetKnownFolderIDList(ref id, 0, IntPtr.Zero, out pidl));
            return pidl;
        }

        /// <summary>
        /// The name the shell shows for a file or folder, such as "Local Disk (C:)" for "C:\";
        /// null when the shell gives none.
        /// </summary>
        internal static string GetDisplayName(string path) {
            var info = new SHFILEINFO();
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_DISPLAYNAME) == IntPtr.Zero)
                return null;
            return string.IsNullOrEmpty(info.szDisplayName) ? null : info.szDisplayName;
        }

        private static readonly object[] _folderIcons = new object[4];

        /// <summary>
        /// The shell's plain folder icon, closed or open, small or large. Icons are frozen and
        /// shared; null if the shell has none.
        /// </summary>
        public static BitmapSource GetFolderIcon(FolderIconType type, FolderIconSize size) {
            var i = iconIndex(type, size);
            var icon = _folderIcons[i] as BitmapSource;
            if (icon == null) {
                var info = new SHFILEINFO();
                var ret = SHGetFileInfo("folder", FILE_ATTRIBUTE_DIRECTORY, ref info, (uint)Marshal.SizeOf(info),
                    SHGFI_USEFILEATTRIBUTES | iconFlags(type, size));
                _folderIcons[i] = icon = toBitmapSource(ret, info.hIcon);
            }
            return icon;
        }

        /// <summary>
        /// The shell icon of a file or folder on disk, e.g. the drive icon for "C:\"; the plain
        /// folder icon when the shell has none for it.
        /// </summary>
        internal static BitmapSource GetFileIcon(string path, FolderIconType type, FolderIconSize size) {
            var info = new SHFILEINFO();
            var ret = SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), iconFlags(type, size));
            return toBitmapSource(ret, info.hIcon) ?? GetFolderIcon(type, size);
        }

        private static BitmapSource getIdListIcon(Func<IntPtr> getIdList, FolderIconType type, FolderIconSize size) {
            var pidl = getIdList();
            try {
                var info = new SHFILEINFO();
                var ret = SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_PIDL | iconFlags(type, size));
                return toBitmapSource(ret, info.hIcon);
            } finally {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        private static int iconIndex(FolderIconType type, FolderIconSize size) {
            return (type == FolderIconType.Open ? 2 : 0) + (size == FolderIconSize.Large ? 1 : 0);
        }

        private static uint iconFlags(FolderIconType type, FolderIconSize size) {
            return SHGFI_ICON
                | (size == FolderIconSize.Small ? SHGFI_SMALLICON : SHGFI_LARGEICON)
                | (type == FolderIconType.Open ? SHGFI_OPENICON : 0);
        }

        /// <summary>
        /// Copies the icon into a frozen bitmap (usable from any thread) and destroys the icon.
        /// </summary>
        private static BitmapSource toBitmapSource(IntPtr result, IntPtr hIcon) {
            if (result == IntPtr.Zero || hIcon == IntPtr.Zero)
                return null;
            try {
                var bitmap = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bitmap.Freeze();
                return bitmap;
            } finally {
                DestroyIcon(hIcon);
            }
        }

        /// <summary>
        /// Extracts the first ".exe" entry of the zip file into directory, replacing a file of the
        /// same name, and returns its path; null when the zip holds none.
        /// </summary>
        public static string UnzipFirstExe(string zipPath, string directory) {
            using (var zip = ZipFile.OpenRead(zipPath)) {
                foreach (var entry in zip.Entries) {
                    // Name is the entry's file name without its folders, so the file stays in
                    // directory.
                    if (!entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var path = System.IO.Path.Combine(directory, entry.Name);
                    entry.ExtractToFile(path, true);
                    return path;
                }
            }
            return null;
        }

        #region native

        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_OPENICON = 0x2;
        private const uint SHGFI_PIDL = 0x8;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_DISPLAYNAME = 0x200;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll")]
        private static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderIDList(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppidl);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        #endregion

        private static ILogger _log;
        internal static ILogger Log {
            get {
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(Win32ShellApi)), null);
                return _log;
            }
        }
    }
}
