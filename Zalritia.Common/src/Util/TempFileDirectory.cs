/*
 * Creates uniquely named empty files in one directory and deletes files there that have not been
 * accessed lately. Names come from a per-second sequence built under a lock, while the file itself
 * is created outside the lock with CreateNew, so a name collision simply moves on to the next
 * sequence number. The directory is created on first use and created again if it disappears.
 */
using System;
using System.Globalization;
using System.IO;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Util
{
	public class TempFileDirectory
	{
		private const int MaxRetry = 9999;
		private readonly object _fileLock = new object();

		private long _seqStart;
		private int _seq;
		private string _seqDate;

		/// <summary>
		/// Set through Interlocked so EnsureDirectory can skip CreateDirectory once it has
		/// succeeded.
		/// </summary>
		private int _pathReady;
		private readonly string _path;

		public TempFileDirectory(string path)
		{
			_path = path;
		}

		private bool IsPathReady
		{
			get { return _pathReady != 0; }
			set { System.Threading.Interlocked.Exchange(ref _pathReady, value ? 1 : 0); }
		}

		protected virtual void EnsureDirectory(bool fast)
		{
			// The fast path trusts the flag; a false argument forces CreateDirectory again, for
			// example after the directory was removed.
			if (fast && IsPathReady)
				return;

			Directory.CreateDirectory(_path);
			IsPathReady = true;
		}

		public int DeleteUnusedFiles(int deleteTimeoutInMillis, bool recursive)
		{
			if (!Directory.Exists(_path))
				return 0;

			// Files last accessed before this cutoff are deleted; a timeout of 60000 removes files
			// untouched for the last minute.
			DateTime from = DateTime.UtcNow.AddMilliseconds(-deleteTimeoutInMillis);
			return DeleteUnusedFilesRecursively(_path, from, recursive);
		}

		protected virtual int DeleteUnusedFilesRecursively(string dir, DateTime fromUtc, bool recursive)
		{
			int deleted = 0;
			foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
			{
				try
				{
					var fileInfo = new FileInfo(file);
					if (fileInfo.LastAccessTimeUtc >= fromUtc)
						continue;
					fileInfo.Delete();
					++deleted;
				}
				catch (FileNotFoundException)
				{
					// The file vanished before it could be deleted; this is not counted and not
					// treated as a failure.
					Log.Debug("File deleted. {0}", file);
					continue;
				}
				catch (Exception ex)
				{
					LogUtil.Info(Log, ex, "Failed to delete file. {0}", file);
				}
			}

			if (recursive)
			{
				foreach (string childDir in Directory.EnumerateDirectories(dir, "*", SearchOption.TopDirectoryOnly))
				{
					try
					{
						// A failing subdirectory is logged and skipped so its siblings are still
						// scanned; the counts from all levels are summed.
						deleted += DeleteUnusedFilesRecursively(childDir, fromUtc, recursive);
					}
					catch (Exception ex)
					{
						LogUtil.Info(Log, ex, "Failed to delete unused files. dir={0}", dir);
					}
				}
			}

			return deleted;
		}

		public virtual string CreateTempFile(string prefix, string suffx)
		{
			if (prefix == null)
				throw new ArgumentNullException("prefix");

			EnsureDirectory(true);

			// With MaxRetry 9999, there are up to 10,000 attempts.
			for (int retryCount = 0; retryCount <= MaxRetry; retryCount++)
			{
				string path;
				lock (_fileLock)
				{
					var now = DateTime.Now;
					var ticksInSec = now.ToTicksInSecond();
					// A new second restarts the sequence at zero; within the same second each call
					// takes the next number.
					if (ticksInSec != _seqStart || _seqDate == null)
					{
						_seqStart = ticksInSec;
						_seq = 0;
						_seqDate = now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
					}
					else
					{
						++_seq;
					}

					var sb = new System.Text.StringBuilder(128);
					// For example prefix "tmp", suffix ".dat" and the third call in one second
					// give "tmp" + the 14 timestamp digits + "-0002.dat".
					sb.Append(prefix).Append(_seqDate).Append('-').Append(_seq.ToString("D4", CultureInfo.InvariantCulture)).Append(suffx);

					path = System.IO.Path.Combine(_path, sb.ToString());
				}

				// Exceptions are thrown here, so try not to catch in lock
				try
				{
					// CreateNew throws IOException if the name already exists, which sends the
					// loop on to the next sequence number; the empty file is closed before its
					// path is returned.
					new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None).SafeDispose();
					return path;
				}
				catch (DirectoryNotFoundException)
				{
					EnsureDirectory(false);
				}
				catch (IOException ex)
				{
					if (retryCount == MaxRetry)
					{
						LogUtil.Warn(Log, ex, "Failed to create temp file. path={0}", path);
						throw;
					}
				}
			}

			throw new ArgumentException("Failed to create temporary file.");
		}

		private static ILogger _log;
		internal static ILogger Log
		{
			// Lazy init: when two threads race, only the first logger is stored; CompareExchange
			// returns null to the winner, so the trailing ?? reads the stored value.
			get { return _log ?? System.Threading.Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(TempFileDirectory)), null) ?? _log; }
		}
	}
}
