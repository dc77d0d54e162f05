/*
 * Exposes one local directory as a site folder: each public operation checks its arguments, then
 * hands a Core method to the owner's Dispatch with a label and priority, and the Core method does
 * the blocking file system work. A scan opens a PhotoFileIterator over the directory's top-level
 * entries, and each Next call pulls supported, non-empty images through GetNextFiles as PhotoFile
 * snapshots. HandleFolderError and HandleFileError turn raw exceptions into site exceptions that
 * separate a detached drive, a deleted folder or file, and an unsupported image. Thumbnail saving
 * keeps the source open during the save and repeats it while the file's size or write time keep
 * changing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Site;
using Scene.Model.Image;
using Scene.Model.Site.Plugins.Util;
using Scene.Model.Values;

namespace Scene.Model.Site.Plugins.Local {
	public class LocalSiteFolder : LocalSiteFolderBase, ISiteFolder {
		private ISiteModelSourceFolder _model;

		internal LocalSiteFolder(LocalSiteAccessor owner, LocalSiteFolderTree folder, ISiteModelSourceFolder model)
			: base(owner, folder)
		{
			_model = model;
		}

		~LocalSiteFolder() { Dispose(false); }

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Empty here; the finalizer and Dispose both route through this so a subclass can release
		/// its own resources by overriding it.
		/// </summary>
		protected virtual void Dispose(bool disposing) {}

		public IRxAsyncOperation<IPhotoFileIterator> BeginScan(TaskPriority priority) {
			return _owner.Dispatch(BeginScanCore, "BeginScan", priority);
		}
		/// <summary>
		/// The iterator starts enumerating in its constructor, so a missing or unreadable directory
		/// fails here and is mapped through HandleFolderError.
		/// </summary>
		protected virtual IPhotoFileIterator BeginScanCore() {
			try {
				return new PhotoFileIterator(this);
			} catch (Exception e) {
				throw HandleFolderError(e, "BeginScan");
			}
		}

		public IRxAsyncOperation<IList<IPhotoFile>> GetNextFiles(IEnumerator<string> iterator, int max, TaskPriority priority) {
			// Checked before dispatch, so the caller gets the exception at once rather than
			// through a failed operation.
			if (max <= 0)
				throw new ArgumentException("max <= 0");

			return _owner.Dispatch(() => GetNextFilesCore(iterator, max), "GetNextFiles", priority);
		}
		protected virtual IList<IPhotoFile> GetNextFilesCore(IEnumerator<string> iterator, int max) {
			var files = new List<IPhotoFile>(max);
			try {
				// Skipped entries do not count toward max, so one call can advance the enumerator
				// past more than max entries; with max 2 and entries a.txt, b.jpg, c.jpg, a.txt is
				// skipped and b and c are returned, leaving the enumerator after c.
				while (files.Count < max && iterator.MoveNext()) {
					var path = iterator.Current;
					if (!SiteUtil.IsSupportedImageByExtension(path))
						continue;

					try {
						var file = new PhotoFile(this, path);
						if (file.FileSize <= 0) continue;

						files.Add(file);
					} catch (Exception e) {
						// A per-file error only drops that file, unless it maps to the whole site
						// or folder being gone; then the original exception is rethrown and the
						// outer catch maps it through HandleFolderError.
						var ne = HandleFileError(path, e, "GetNextFiles");
						if (ne is SiteUnavailableException || ne is SiteFolderDeletedException)
							throw;
					}
				}
				return files;
			} catch (Exception e) {
				throw HandleFolderError(e, "GetNextFiles");
			}
		}

		public IRxAsyncOperation<IPhotoFile> GetPhotoFile(ISourceFolderFileRef file, TaskPriority priority) {
			if (file == null)
				throw new ArgumentNullException("file");

			return _owner.Dispatch(() => GetPhotoFileCore(file), "GetPhotoFile", priority);
		}
		protected virtual IPhotoFile GetPhotoFileCore(ISourceFolderFileRef file) {
			// The PhotoFile constructor reads size and write time at once, so a missing file fails
			// here and is mapped as a file error.
			var path = Path.Combine(FullPath, file.FileName);
			try {
				return new PhotoFile(this, path);
			} catch (Exception e) {
				throw HandleFileError(path, e, "GetPhotoFile");
			}
		}

		public IRxAsyncOperation<IList<IPhotoFile>> GetPhotoFiles(ICollection<ISourceFolderFileRef> files, TaskPriority priority) {
			if (files == null)
				throw new ArgumentNullException("files");

			return _owner.Dispatch(() => GetPhotoFilesCore(files), "GetPhotoFiles", priority);
		}
		/// <summary>
		/// Unlike GetNextFilesCore there is no extension or size filter; refs that fail with a
		/// file-level error are dropped, so the result keeps input order but may be shorter.
		/// </summary>
		protected virtual IList<IPhotoFile> GetPhotoFilesCore(ICollection<ISourceFolderFileRef> files) {
			var list = new List<IPhotoFile>(files.Count);
			foreach (var file in files) {
				var path = Path.Combine(FullPath, file.FileName);
				try {
					list.Add(new PhotoFile(this, path));
				} catch (Exception e) {
					var ne = HandleFileError(path, e, "GetNextFiles");
					if (ne is SiteUnavailableException || ne is SiteFolderDeletedException)
						throw ne;
				}
			}
			return list;
		}

		public IRxAsyncOperation<bool> Exists(TaskPriority priority) {
			return _owner.Dispatch(ExistsCore, "Exists", priority);
		}
		/// <summary>
		/// Returns true for an existing directory, false when it is gone but its drive is ready,
		/// and throws SiteUnavailableException when the drive is not ready.
		/// </summary>
		protected virtual bool ExistsCore() {
			try {
				var info = new DirectoryInfo(FullPath);
				info.Refresh();
				if (info.Exists)
					return true;

				// 見つからない代わりにドライブをチェック
				if (!LocalSiteUtil.IsDriveReady(FullPath))
					throw new SiteUnavailableException();
				return false;
			} catch (SiteUnavailableException) {
				throw;
			} catch (Exception e) {
				// The true flag only silences the deletion log line; a deleted-folder result
				// becomes false instead of an error.
				var ne = handleFolderErrorImpl(e, "Exists", true);
				if (ne is SiteFolderDeletedException)
					return false;

				throw ne;
			}
		}

		public IRxAsyncOperation<IPhotoFileFullProperties> GetFullProperties(string path, TaskPriority priority) {
			if (path == null)
				throw new ArgumentNullException("path");

			return _owner.Dispatch(() => GetFullPropertiesCore(path), "GetFullProperties", priority);
		}
		protected virtual IPhotoFileFullProperties GetFullPropertiesCore(string path) {
			try {
				return SiteUtil.CreateFullProperties(path);
			} catch (Exception e) {
				throw HandleFileError(path, e, "GetFullProperties");
			}
		}

		protected IRxAsyncOperation<Byte> GetOrientation(string path, TaskPriority priority) {
			if (path == null)
				throw new ArgumentNullException("path");

			return _owner.Dispatch(() => GetOrientationCore(path), "GetOrientation", priority);
		}
		/// <summary>
		/// The length is read before each open attempt; if opening or reading fails and the length
		/// is then unchanged, the error is rethrown, but if it changed the loop tries again with
		/// the new length, with no limit on attempts.
		/// </summary>
		protected Byte GetOrientationCore(string path) {
			FileInfo info;
			long length;
			Byte or;
			while (true) {
				info = new FileInfo(path);
				length = info.Length;
				try {
					using (var bs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
						or = SiteUtil.GetOrientation(bs);
						break;
					}
				} catch {
					info.Refresh();
					if (info.Length == length)
						throw;
				}
			}
			return or;
		}

		/// <summary>
		/// The returned operation is finished by the recursive helper below, starting at retry 0.
		/// </summary>
		protected virtual IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, string path, Byte orientation, PhotoImageLevel level, TaskPriority priority) {
			var retOp = new DelegatingAsyncOperation<Object>();
			savePixnailAs(retOp, outFile, path, orientation, level, priority, 0);
			return retOp;
		}

		private void savePixnailAs(DelegatingAsyncOperation<Object> retOp, IOutputFileRef outFile, string path, Byte orientation, PhotoImageLevel level, TaskPriority priority, int retry) {
			Stream stream = null;
			try {
				// 保存前のファイルを開いて、保存中に更新されていないことを確認。
				// Windows では他プロセスから読み取り専用で開いている間は更新されない (らしい)
				var info = new FileInfo(path);
				// These values are what waitIfMofified compares against after the save completes.
				var fileLength = info.Length;
				var lastWrite = info.LastWriteTimeUtc;
				stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

				var op = _owner.SavePixnailAs(outFile, stream, orientation, level, priority);
				retOp.SetCancelOp(op);

				// Ownership of the stream moves to the Completed handler; nulling the local makes
				// the finally block a no-op on this path, while an exception before this point
				// still closes it there.
				var toDispose = stream;
				stream = null; // to dispose later
				op.Completed += () => {
					toDispose.SafeDispose();
					switch (op.Status) {
					case AsyncOperationStatus.Succeeded:
						// Whether the save succeeded or failed, a file that changed meanwhile
						// makes the whole save run again on a fresh stream with retry + 1;
						// otherwise the outcome is passed on, and any other status cancels retOp.
						if (waitIfMofified(path, fileLength, lastWrite, retry, "savePixnailAs", null)) {
							savePixnailAs(retOp, outFile, path, orientation, level, priority, retry + 1);
						} else {
							retOp.Succeeded(null);
						}
						break;
					case AsyncOperationStatus.Failed:
						if (waitIfMofified(path, fileLength, lastWrite, retry, "savePixnailAs", op.Error)) {
							savePixnailAs(retOp, outFile, path, orientation, level, priority, retry + 1);
						} else {
							retOp.Failed(op.Error);
						}
						break;
					default:
						retOp.Canceled();
						break;
					}
				};
			} catch (Exception e) {
				retOp.Failed(HandleFileError(path, e, "SavePixnailAs"));
			} finally {
				stream.SafeDispose();
			}
		}

		/// <summary>
		/// waitIfMofified gives up once retry exceeds this, so a file that keeps changing is saved
		/// at most 62 times (retry 0 through 61).
		/// </summary>
		private const int MaxRetry = 60;
		
		// ファイルが変更されていたら変更されなくなるまで待つ。
		private static bool waitIfMofified(string path, long length, DateTime lastWrite, int retry, string operation, Exception errorOrNull) {
			// Returns false when size and write time match the captured values or the file cannot
			// be read; returns true, after sleeping, only when it changed and the limit is not yet
			// passed.
			long curLen;
			DateTime curLastWrite;
			try {
				var info = new FileInfo(path);
				curLen = info.Length;
				curLastWrite = info.LastWriteTimeUtc;
				if (curLen == length && curLastWrite == lastWrite)
					return false;
			} catch { return false; }

			// Past the limit it only logs and returns false, so the caller reports the latest
			// result as it is.
			if (retry > MaxRetry) {
				LogUtil.Info(Log, errorOrNull, "File updated in {0}. path={1}, length=({2}->{3}), lastWrite=({4}->{5}). retry={6}.", operation, path, length, curLen, lastWrite, curLastWrite, retry);
				return false;
			}

			Log.Info("File updated in {0}. path={1}, length=({2}->{3}), lastWrite=({4}->{5}). retry={6} error={7}", operation, path, length, curLen, lastWrite, curLastWrite, retry, errorOrNull != null ? errorOrNull.Message : string.Empty);
			// スレッド占有するが、ここまで来ることは普通はない。
			Thread.Sleep(Math.Min((retry + 1) * 100, 1000));
			return true;
		}

		protected Exception HandleFolderError(Exception e, string pos) {
			return handleFolderErrorImpl(e, pos, false);
		}
		/// <summary>
		/// Checked in order: UserException passes through, a not-ready device becomes
		/// SiteUnavailableException, a missing directory becomes SiteFolderDeletedException, access
		/// denied on an existing directory counts as deleted too, and anything else becomes
		/// SiteException.
		/// </summary>
		private Exception handleFolderErrorImpl(Exception e, string pos, bool exists) {
			if (e is UserException) return e;
			if (SiteUtil.IsDeviceNotReady(e)) {
				LogUtil.Info(Log, e, "Device detached. pos={0}, Path={1}", pos, FullPath);
				return new SiteUnavailableException(e);
			}
			if (!Directory.Exists(FullPath)) {
				// ディレクトリが無い
				if (!LocalSiteUtil.IsDriveReady(FullPath)) {
					LogUtil.Info(Log, e, "Drive detached. pos={0}, Path={1}", pos, FullPath);
					// Thrown rather than returned, so it leaves the calling method directly, even
					// from inside its catch block.
					throw new SiteUnavailableException();
				}
				if (!exists)
					LogUtil.Info(Log, e, "Directory deleted. pos={0}, Path={1}", pos, FullPath);
				return new SiteFolderDeletedException(e);
			}
			if (e is UnauthorizedAccessException) {
				// アクセスできない
				// たとえば UWP アプリのファイルを通常モードから
				// アクセスしたときなどに このエラーになる
				LogUtil.Info(Log, e, "UnauthorizedAccess. pos={0}, Path={1}", pos, FullPath);
				return new SiteFolderDeletedException(e);
			}
			LogUtil.Warn(Log, e, "Unknown error. pos={0}, Path={1}", pos, FullPath);
			return new SiteException(e);
		}

		/// <summary>
		/// Any failure where the file no longer exists, is not found or is denied counts as a
		/// deleted image; a missing directory on a detached drive and an unparsable image are
		/// thrown here rather than returned.
		/// </summary>
		protected Exception HandleFileError(string path, Exception e, string pos) {
			if (e is UserException) return e;
			if (SiteUtil.IsDeviceNotReady(e)) {
				LogUtil.Info(Log, e, "Device detached. pos={0}, Path={1}", pos, path);
				return new SiteUnavailableException(e);
			} else if (e is FileNotFoundException || e is UnauthorizedAccessException || !File.Exists(path)) {
				// ファイルが無い
				// UnauthorizedAccessException は 存在するディレクトリに対する例外
				LogUtil.Info(Log, e, "File deleted. pos={0}, Path={1}", pos, path);
				return new ImageUnavailableException(e, false);
			} else if (e is DirectoryNotFoundException && !Directory.Exists(FullPath)) {
				// ディレクトリが無い
				if (!LocalSiteUtil.IsDriveReady(FullPath)) {
					LogUtil.Info(Log, e, "Drive detached. pos={0}, Path={1}", pos, FullPath);
					throw new SiteUnavailableException();
				} else {
					LogUtil.Info(Log, e, "Directory deleted. pos={0}, Path={1}", pos, FullPath);
					return new SiteFolderDeletedException(e);
				}
			} else if (e is NotSupportedException || e is FileFormatException) {
				// 拡張子がサポートされていない または、ファイルが解釈できない
				LogUtil.Info(Log, e, "File is not image. pos={0}, Path={1}", pos, path);
				throw new UnsupportedImageException(e, false);
			} else {
				LogUtil.Warn(Log, e, "Unknown error. pos={0}, Path={1}", pos, path);
				return new SiteException(e);
			}
		}

		public override string ToString() {
			return "LocalSiteFolder[" + FullPath + "]";
		}

		private static ILogger _log;
		/// <summary>
		/// Created lazily; CompareExchange keeps the first logger stored if two threads race, and
		/// the other one is dropped.
		/// </summary>
		internal static ILogger Log {
			get {
				if (_log == null)
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof (LocalSiteFolder)), null);
				return _log;
			}
		}

		/// <summary>
		/// Every Next call shares one enumerator, so each continues where the previous one stopped.
		/// </summary>
		private class PhotoFileIterator : IPhotoFileIterator {
			private readonly LocalSiteFolder _owner;
			private IEnumerator<string> _iterator;

			public PhotoFileIterator(LocalSiteFolder owner) {
				_owner = owner;
				_iterator = Directory.EnumerateFiles(_owner.FullPath, "*", SearchOption.TopDirectoryOnly).GetEnumerator();
			}

			public IRxAsyncOperation<IList<IPhotoFile>> Next(int max, TaskPriority priority) {
				return _owner.GetNextFiles(_iterator, max, priority);
			}

			public void Dispose() {
				_iterator.SafeDispose();
			}
		}

		/// <summary>
		/// Size, write time (converted with ToJavaTime) and name are captured once in the
		/// constructor; IsModified compares these snapshots with the values the model stored.
		/// </summary>
		protected class PhotoFile : IPhotoFile {
			private readonly LocalSiteFolder _owner;
			private readonly string _path;

			// non-readonly!
			private long _lastModified;
			private long _fileSize;
			private string _name;

			private string _queryName;
			private PhotoFileBaseProperties _baseProps;
			private IPhotoFileFullProperties _lastFullProps;
			
			public PhotoFile(LocalSiteFolder owner, string path) {
				_owner = owner;
				_path = path;
				var info = new FileInfo(path);
				_lastModified = info.LastWriteTimeUtc.ToJavaTime();
				_fileSize = info.Length;
				_name = info.Name;
			}

			public string FileName { get { return _name; } }
			public long FileSize { get { return _fileSize; } }

			public string QueryName {
				get {
					// Read into a local so a concurrent first call at worst computes the same
					// lowercased name twice.
					var queryName = _queryName;
					if (queryName == null)
						_queryName = queryName = _name.ToLowerInvariant();
					return queryName;
				}
			}
			public ISiteFolder Folder { get { return _owner; } }
			public bool IsModified(ISiteModelPhoto model) {
				return model.FileSize != _fileSize || model.FileDate != _lastModified;
			}

			/// <summary>
			/// Computed once under a lock on the instance; a failure is logged at debug level and
			/// returns null, and since nothing is cached the next read tries again.
			/// </summary>
			public IPhotoFileBaseProperties BaseProperties {
				get {
					lock (this) {
						if (_baseProps != null) return _baseProps;
						try {
							_baseProps = SiteUtil.CreateBasicProperties(_path);
						} catch (Exception e) {
							LogUtil.Debug(Log, e, "GetBasicProperties failed.path={0}, {1}", _path, e.Message);
						}
						return _baseProps;
					}
				}
			}

			public IRxAsyncOperation<IPhotoFileFullProperties> GetFullProperties(TaskPriority priority) {
				var op = _owner.GetFullProperties(_path, priority);
				// A successful non-null result is cached so SavePixnailAs can take the orientation
				// from it without reading the file again.
				op.Completed += () => {
					if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
						Interlocked.Exchange(ref _lastFullProps, op.Result);
				};
				return op;
			}

			public IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, PhotoImageLevel level, TaskPriority priority) {
				var lastFullProps = _lastFullProps;
				if (lastFullProps != null)
					return _owner.SavePixnailAs(outFile, _path, lastFullProps.Orientation, level, priority);

				// Without cached properties the orientation is read from the file first, and the
				// save is chained onto that result.
				var retOp = new DelegatingAsyncOperation<object>();
				retOp.AttachSucceeded(_owner.GetOrientation(_path, priority), (byte ori) => {
					retOp.AttachVoid(_owner.SavePixnailAs(outFile, _path, ori, level, priority));
				});
				return retOp;
			}

			public IRxAsyncOperation<IImageRef> GetOriginalImage() {
				// Completes at once with a reference to the path; the file is not touched here.
				return CompletedOperation<IImageRef>.Succeeded(new FileImageRef(_path));
			}

			public void Dispose() {
			}

			public override string ToString() {
				return "LocalPhotoFile[" + _path + "]";
			}
		}
	}
}
