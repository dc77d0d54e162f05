/*
 * ImageService keeps downscaled JPEG "pixnails" on disk under the root's pixnails folder and runs
 * its file work on a ReadWriteTaskQueue of read and write tasks. Saving takes two queued steps: a
 * read task decodes, scales, rotates and encodes the image into a locked temp file, then a write
 * task moves or copies that file to the output, and the temp file is disposed once the combined
 * operation completes. A low-priority task, which queues itself again after each run, removes
 * stale temp files; Shutdown cancels it and then stops the queue. ImageUtil holds the static
 * helpers for this work: bitmap loading with a System.Drawing fallback, JPEG encoding with a
 * fallback copy, waiting for asynchronous decoding, and building the scale-and-rotate matrix.
 */
using System;
using System.Diagnostics.Contracts;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Image.Util;
using Scene.Model.Site.Plugins.Util;
using Scene.Model.Util;
using Scene.Model.Values;
using Scene.Model.Core.Entities;
using Scene.Resources;

namespace Scene.Model.Image
{
    /// <summary>
    /// Implements all three accessor interfaces itself, so the IImageService accessors simply
    /// return this instance.
    /// </summary>
    public class ImageService : IImageService, IModelImageAccessor, ISiteImageAccessor
    {
        #region noname

        /// <summary>
        /// Supplies the thread budget that sizes the task queue.
        /// </summary>
        public interface IHost
        {
            int MaxImageThreads { get; }
        }

        #endregion

        /// <summary>
        /// Longest side, in pixels, of a saved pixnail; SaveImageToTempFile scales with shrinkOnly
        /// set, so smaller images keep their size.
        /// </summary>
        private const int PixnailLength = 1280;
        private const int PixnailJpegQuality = 85;
        /// <summary>
        /// 1 * 1000 * 3600 = 3,600,000 ms. The same value goes to the cleanup task when it is
        /// queued and to DeleteUnusedFiles.
        /// </summary>
        private const int TempFileTimeout = 1 * 1000 * 3600; // 1 hour in milliseconds

        private readonly ReadWriteTaskQueue _queue;
        /// <summary>
        /// Guards every read and write of _deleteTempFilesOp, both in the scheduler and inside the
        /// queued cleanup task.
        /// </summary>
        private readonly object _deleteTempFilesLock = new object();
        private TempFileDirectory _tempFiles;
        protected readonly IHost Host;
        private string _imagesRootDirectory;
        private string _pixnailDirectory;
        private string _profileDirectory;
        /// <summary>
        /// The cleanup operation currently queued; null means none is pending or it was cancelled.
        /// </summary>
        private IRxAsyncOperation _deleteTempFilesOp;

        public ImageService(IHost host, string rootDir)
        {
            Host = host;
            // The queue gets MaxImageThreads - 1 threads, clamped so it is never negative: a
            // budget of 4 gives 3, and a budget of 0 gives 0.
            _queue = new ReadWriteTaskQueue("image", Math.Max(host.MaxImageThreads - 1, 0), ThreadPriority.Normal, ThreadPriority.Normal);
            // Creates the root if it is missing. Per-pixnail subfolders are created later, at move
            // time.
            Directory.CreateDirectory(rootDir);
            _tempFiles = new TempFileDirectory(Path.Combine(rootDir, "temp"));
            ImagesRootDirectory = rootDir;
            PixnailDirectory = Path.Combine(rootDir, "pixnails");
            ProfileDirectory = Path.Combine(rootDir, "profiles");

            // The first cleanup is queued during construction, so every instance starts the
            // cleanup cycle.
            ScheduleDeleteTempFiles();
        }

        public bool Shutdown(long waitMillis)
        {
            // Cancelling first keeps the cleanup task from running and queuing itself again while
            // the queue drains.
            CancelDeleteTempFiles();
            return _queue.Shutdown(waitMillis);
        }

        #region properties

        public string ImagesRootDirectory
        {
            get { return _imagesRootDirectory; }
            // Interlocked.Exchange swaps in the new reference atomically, so readers on queue
            // threads see either the old path or the new one.
            private set { Interlocked.Exchange(ref _imagesRootDirectory, value); }
        }

        public string PixnailDirectory
        {
            get { return _pixnailDirectory; }
            private set { Interlocked.Exchange(ref _pixnailDirectory, value); }
        }

        public string ProfileDirectory
        {
            get { return _profileDirectory; }
            private set { Interlocked.Exchange(ref _profileDirectory, value); }
        }

        #endregion

        #region IModelImageAccessor members

        public IRxAsyncOperation<IInputFileRef> GetPixnail(ILocalPixnailRef pixnail, PhotoImageLevel level, bool lockRead, TaskPriority priority)
        {
            // Opening runs as a read task; the returned reference must be disposed to release the
            // optional read lock.
            return QueueRead(() => GetPixnailCore(pixnail, level, lockRead), "GetPixnail", priority);
        }

        #region classes

        /// <summary>
        /// Opening the optional lock stream with FileShare.Read makes later opens that need write
        /// or delete access fail while the reference is held. Open hands out separate streams that
        /// do not block writers.
        /// </summary>
        private class PixnailFileRef : IInputFileRef
        {
            private readonly string _path;
            private Stream _lock;

            public PixnailFileRef(string path, bool lockRead)
            {
                _path = path;
                if (lockRead)
                {
                    // This throws at once if the file is missing, and GetPixnailCore turns that
                    // into ImageUnavailableException. Without lockRead, a missing file only shows
                    // up when Open is called.
                    _lock = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }

            #region IInputFileRef members

            public Stream Open()
            {
                // Each call returns a new stream owned by the caller. Sharing Write and Delete
                // lets other code replace or remove the file while it is being read.
                return new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            }

            #endregion

            #region IDisposable members

            public void Dispose()
            {
                if (_lock != null)
                {
                    // The exchange clears the field before disposing, so repeated or concurrent
                    // Dispose calls dispose the lock stream only once.
                    Interlocked.Exchange(ref _lock, null).SafeDispose();
                }
            }

            #endregion
        }

        #endregion

        protected virtual IInputFileRef GetPixnailCore(ILocalPixnailRef pixnail, PhotoImageLevel level, bool lockRead)
        {
            string path = GetPixnailPath(pixnail, level);
            try
            {
                return new PixnailFileRef(path, lockRead);
            }
            catch (Exception e)
            {
                // A missing file is expected and becomes ImageUnavailableException with false. Any
                // other error is logged and rethrown unchanged.
                if (e.IsNotFound())
                {
                    Log.Debug("No pixnail. id={0}, path={1}", pixnail.Id, path);
                    throw new ImageUnavailableException(e, false);
                }
                Log.Warn(e, "Failed to open pixnail. id={0}, path={1}", pixnail.Id, path);
                throw;
            }
        }

        /// <summary>
        /// Nothing is queued here: the file reference is built at once and wrapped in an
        /// already-succeeded operation.
        /// </summary>
        public IRxAsyncOperation<IOutputFileRef> CreatePixnailFileForWrite(ILocalPixnailRef pixnail, PhotoImageLevel level, TaskPriority priority)
        {
            return CompletedOperation<IOutputFileRef>.Succeeded(
                new FileOutputFileRef(GetPixnailPath(pixnail, level), true, FileShare.None, false));
        }
        
        /// <summary>
        /// Any decoding exception yields false. The stream position is not restored afterwards.
        /// </summary>
        public virtual bool IsValidImageSync(Stream stream)
        {
            try
            {
                return ImageUtil.LoadBitmap(stream, BitmapCacheOption.None) != null;
            }
            catch
            {
                return false;
            }
        }

        public IRxAsyncOperation<bool> IsValidPixnail(ILocalPixnailRef pixnail, PhotoImageLevel level, TaskPriority priority)
        {
            return QueueRead(() => IsValidPixnailCore(pixnail, level), "IsValidPixnail", priority);
        }

        protected virtual bool IsValidPixnailCore(ILocalPixnailRef pixnail, PhotoImageLevel level)
        {
            string path = GetPixnailPath(pixnail, level);
            try
            {
                // This only checks that a frame can be created with BitmapCacheOption.None.
                return ImageUtil.LoadBitmap(path, BitmapCacheOption.None) != null;
            }
            catch (Exception e)
            {
                if (e.IsNotFound())
                {
                    Log.Debug("No pixnail. id={0}, path={1}", pixnail.Id, path);
                }
                else
                {
                    Log.Info(e, "Invalid pixnail. id={0}, path={1}", pixnail.Id, path);
                }
                // Every failure, including a missing file, returns false; only the log level
                // differs.
                return false;
            }
        }

        public IRxAsyncOperation DeletePixnail(ILocalPixnailRef pixnail, TaskPriority priority)
        {
            // Runs as a write task on the same queue as the reads.
            return QueueWriteVoid(() => DeletePixnailCore(pixnail), "DeletePixnail", priority);
        }

        /// <summary>
        /// Removes the whole per-id folder, so every level of that pixnail goes at once. It then
        /// removes the parent prefix folder if nothing is left in it.
        /// </summary>
        protected virtual void DeletePixnailCore(ILocalPixnailRef pixnail)
        {
            try
            {
                // For local id "abcd1234" this is PixnailDirectory/abcd/abcd1234, and its parent
                // is PixnailDirectory/abcd.
                string rootPath = getPixnailRoot(pixnail.LocalId).ToString();
                RxIOUtil.ForceDeleteDirectory(rootPath);

                // delete empty dir
                string dirPath = Path.GetDirectoryName(rootPath);
                // Failures while removing the parent are swallowed, because the per-id folder is
                // already gone at this point.
                try
                {
                    var dir = new DirectoryInfo(dirPath);
                    if (!dir.Exists)
                    {
                        return;
                    }
                    using (var en = dir.EnumerateFileSystemInfos().GetEnumerator())
                    {
                        // Any entry at all means another pixnail still uses this prefix folder, so
                        // it is kept.
                        if (en.MoveNext())
                        {
                            return;
                        }
                    }
                    dir.Delete();
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                Log.Info(e, "Failed to delete local pixnail. id={0}", pixnail.LocalId);
                // Only a failure to delete the per-id folder reaches here; it is wrapped with the
                // folder-deletion message and true.
                throw new ImageException(ModelNet40Texts.Error_DeleteFolder, e, true);
            }
        }

        public IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, Stream image, byte orientation, PhotoImageLevel level, TaskPriority priority)
        {
            var retOp = new DelegatingAsyncOperation<object>();
            // Decoding and encoding run as a read task. The move or copy is queued as a write task
            // only from the success callback, which receives the temp file.
            retOp.AttachSucceeded(QueueRead(() => SaveImageToTempFile(image, orientation, level), "SaveImageToTempFile", priority),
                                  tempFile =>
                                  {
                                      retOp.AttachVoid(QueueWrite<object>(() =>
                                      {
                                          MoveOrCopyTempFileToPixnail(tempFile, outFile);
                                          return null;
                                      }, "MoveOrCopyTempFileToPixnail", priority));
                                      // Disposing the temp reference after the whole operation
                                      // completes deletes any temp file that is still left: always
                                      // after a copy, and nothing after a successful move.
                                      retOp.Completed += () => tempFile.SafeDispose();
                                  });
            return retOp;
        }

        protected virtual LockedTempFileRef SaveImageToTempFile(Stream image, byte orientation, PhotoImageLevel level)
        {
            // The local variable owns the temp file until it is returned. Setting it to null on
            // success keeps the finally block from deleting it.
            var tempFile = new LockedTempFileRef(CreatePixnailTempFile());
            try
            {
                BitmapSource src;
                try
                {
                    src = ImageUtil.LoadBitmap(image, BitmapCacheOption.None);
                }
                catch (NotSupportedException e)
                {
                    // Decoder NotSupportedException means an unsupported format. Other failures
                    // become ImageUnavailableException, flagged true only when the device is not
                    // ready.
                    throw new UnsupportedImageException(e, false);
                }
                catch (Exception e)
                {
                    if (e.IsDeviceNotReady())
                    {
                        throw new ImageUnavailableException(e, true);
                    }
                    throw new ImageUnavailableException(e, false);
                }
                // With shrinkOnly set, a 4000x3000 source becomes 1280x960, while an 800x600
                // source keeps its size and is only rotated if needed.
                var bm = ImageUtil.ScaleAndRotate(src, PixnailLength, true, orientation, level == PhotoImageLevel.Max);
                var stream = tempFile.Stream;
                // Quality is 85 and metadata is dropped.
                ImageUtil.SaveJpeg(bm, stream, PixnailJpegQuality, false);
                stream.Flush();
                // The rewind lets MoveOrCopyTempFileToPixnail copy the content from the start when
                // the output is not a plain file.
                stream.Seek(0, SeekOrigin.Begin);
                var ret = tempFile;
                tempFile = null;
                return ret;
            }
            finally
            {
                if (tempFile != null)
                {
                    tempFile.SafeDispose();
                }
            }
        }

        /// <summary>
        /// A file target tries a rename first and falls back to a byte copy. Any other target gets
        /// the open temp stream copied into it.
        /// </summary>
        protected virtual void MoveOrCopyTempFileToPixnail(LockedTempFileRef srcFile, IOutputFileRef output)
        {
            var fout = output as FileOutputFileRef;
            if (fout != null)
            {
                // Detach closes the FileShare.None stream so the file can be renamed. The
                // reference keeps its path, so a later Dispose still deletes whatever remains.
                string tempPath = srcFile.Detach();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fout.Path));
                    // The existing target is removed first because File.Move fails when the
                    // destination exists.
                    RxIOUtil.ForceDeleteFile(fout.Path);
                    File.Move(tempPath, fout.Path);
                }
                catch (Exception e)
                {
                    Log.Warn(e, "Move failed. {0}->{1}", tempPath, fout.Path);
                    // The fallback reopens the temp file by path, because Detach already closed
                    // the locked stream.
                    using (var os = fout.Open(false))
                    using (var fin = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        RxIOUtil.CopyTo(fin, os);
                    }
                }
            }
            else
            {
                // This copy relies on SaveImageToTempFile having rewound the stream to position 0.
                using (var os = output.Open(false))
                {
                    RxIOUtil.CopyTo(srcFile.Stream, os);
                }
            }
        }
        #endregion

        protected string GetPixnailPath(ILocalPixnailRef pixnail, PhotoImageLevel level)
        {
            // Gives PixnailDirectory/abcd/abcd1234/<level>.cache, with the level written by its
            // ToString, for example Max.cache.
            var r = getPixnailRoot(pixnail.LocalId);
            r.Append(Path.DirectorySeparatorChar).Append(level).Append(".cache");
            return r.ToString();
        }

        /// <summary>
        /// The id must be at least four characters long, or Substring throws
        /// ArgumentOutOfRangeException. Its first four characters name the prefix folder that
        /// groups ids.
        /// </summary>
        private StringBuilder getPixnailRoot(string pixnailId)
        {
            var r = new StringBuilder(256);
            r.Append(PixnailDirectory).Append(Path.DirectorySeparatorChar)
             .Append(pixnailId.Substring(0, 4)).Append(Path.DirectorySeparatorChar)
             .Append(pixnailId);
            return r;
        }

        #region IImageService members

        IModelImageAccessor IImageService.ModelAccessor
        {
            get { return this; }
        }

        ISiteImageAccessor IImageService.SiteAccessor
        {
            get { return this; }
        }

        #endregion

        #region IAsyncReadWriteTaskQueue members

        protected IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority)
        {
            return _queue.QueueRead(task, name, priority);
        }

        protected IRxAsyncOperation QueueReadVoid(Action task, string name, TaskPriority priority)
        {
            return _queue.QueueReadVoid(task, name, priority);
        }

        protected IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority)
        {
            return _queue.QueueWrite(task, name, priority);
        }

        protected IRxAsyncOperation QueueWriteVoid(Action task, string name, TaskPriority priority)
        {
            return _queue.QueueWriteVoid(task, name, priority);
        }

        /// <summary>
        /// Keeps at most one cleanup pending: if one exists and has not completed, nothing new is
        /// queued.
        /// </summary>
        protected virtual void ScheduleDeleteTempFiles()
        {
            lock (_deleteTempFilesLock)
            {
                if (_deleteTempFilesOp != null && !_deleteTempFilesOp.Status.IsCompleted())
                {
                    return;
                }
                // The cleanup is queued as a low-priority write task, with TempFileTimeout as the
                // extra argument.
                _deleteTempFilesOp = _queue.QueueWriteVoid(() =>
                {
                    lock (_deleteTempFilesLock)
                    {
                        // Null here means CancelDeleteTempFiles ran, so the task stops without
                        // queuing itself again. Clearing the field otherwise lets the call at the
                        // end of this task pass the pending check and queue the next run.
                        if (_deleteTempFilesOp == null)
                        {
                            return;
                        }
                        _deleteTempFilesOp = null;
                    }

                    try
                    {
                        DeleteTempFiles();
                    }
                    catch (Exception e)
                    {
                        // A failed cleanup is only logged; the cycle continues with the next run.
                        Log.Warn(e, "DeleteTempFiles failed");
                    }
                    ScheduleDeleteTempFiles();
                }, "DeleteTempFiles", TaskPriority.Low, TempFileTimeout);
            }
        }

        /// <summary>
        /// The pending operation is swapped out under the lock but cancelled outside it, and the
        /// cleared field stops a run already in progress from queuing itself again.
        /// </summary>
        protected virtual void CancelDeleteTempFiles()
        {
            IRxAsyncOperation op;
            lock (_deleteTempFilesLock)
            {
                op = _deleteTempFilesOp;
                _deleteTempFilesOp = null;
            }
            if (op != null)
            {
                op.Cancel();
            }
        }

        #endregion

        #region temp

        #region sans

        protected virtual void DeleteTempFiles()
        {
            var tempFiles = _tempFiles;
            if (tempFiles == null) return;
            // Passes the one-hour value and true to the temp directory, which does the actual
            // selection and deletion.
            tempFiles.DeleteUnusedFiles(TempFileTimeout, true);
        }

        /// <summary>
        /// Owns one temp file path. The stream is opened lazily and exclusively, Detach closes it
        /// but keeps the path, and Dispose closes it, deletes the file and marks the reference
        /// disposed by clearing the path.
        /// </summary>
        protected class LockedTempFileRef : IDisposable
        {
            private string _path;
            private FileStream _stream;

            public LockedTempFileRef(string path)
            {
                _path = path;
            }

            public FileStream Stream
            {
                get
                {
                    // Locking on the instance serialises Stream, Detach and Dispose.
                    lock (this)
                    {
                        if (_path == null)
                        {
                            throw new ObjectDisposedException("LockedTempFileRef");
                        }
                        if (_stream == null)
                        {
                            // FileMode.Create truncates. If Stream is read again after Detach, the
                            // file is reopened empty.
                            _stream = new FileStream(_path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                        }
                        return _stream;
                    }
                }
            }

            public string Detach()
            {
                lock (this)
                {
                    if (_path == null)
                    {
                        throw new ObjectDisposedException("LockedTempFileRef");
                    }
                    // The path stays set, so a later Dispose still deletes the file if it is still
                    // there.
                    _stream = _stream.SafeDispose();
                    return _path;
                }
            }

            #region IDisposable members

            public void Dispose()
            {
                lock (this)
                {
                    _stream = _stream.SafeDispose();
                    if (_path != null)
                    {
                        try
                        {
                            // A failed delete is logged rather than thrown, so Dispose does not
                            // throw for it.
                            RxIOUtil.ForceDeleteFile(_path);
                        }
                        catch (Exception e)
                        {
                            Log.Warn(e, "Failed to delete temp file. {0}", _path);
                        }
                        // With the path cleared, repeated Dispose calls do nothing, and Stream or
                        // Detach throw ObjectDisposedException.
                        _path = null;
                    }
                }
            }

            #endregion
        }

        protected string CreatePixnailTempFile()
        {
            // Temp names get the pix_ prefix and .tmp suffix inside the temp folder given to the
            // constructor.
            return _tempFiles.CreateTempFile("pix_", ".tmp");
        }

        #endregion

        #endregion

        #region log

        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    // CompareExchange keeps the first logger stored if two threads race; the
                    // loser's logger is discarded.
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(ImageService)), null);
                }
                return _log;
            }
        }

        private static ILogger _log;

        #endregion
    }

    public static class ImageUtil
    {
        public static BitmapSource LoadBitmap(string path, BitmapCacheOption option)
        {
            // A rooted path is read through a FileStream. Anything else is treated as a URI and
            // loaded fully with OnLoad, so the option argument is ignored in that branch.
            if (Path.IsPathRooted(path))
            {
                try
                {
                    // freezableの場合はcache optionと一緒にAccessModeを指定しないとファイルロックが外れない。
                    // PROBLEM: PNGの場合は指定しても外れない
                    // NOTE: ロックを外すならステージング処理する必要あり
                    var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    try
                    {
                        var ret = LoadBitmap(file, option);
                        // Only OnLoad decodes everything during the call. For other options the
                        // stream must stay open for later decoding, so clearing the variable skips
                        // the dispose in finally.
                        if (option != BitmapCacheOption.OnLoad)
                        {
                            file = null;
                        }
                        return ret;
                    }
                    finally
                    {
                        file.SafeDispose();
                    }
                }
                catch (Exception e)
                {
                    if (e.IsNotFound())
                    {
                        Log.Info("No bitmap to load. path={0}", path);
                    }
                    else
                    {
                        Log.Info(e, "Failed to load bitmap by stream. path={0}, cause={1}", path, e.Message);
                    }
                    // The error is logged here and rethrown so callers can still tell a missing
                    // file from other failures.
                    throw;
                }
            }
            else
            {
                // 同期を無視しているのでIsFrozenもtrueになって大丈夫
                var source = new BitmapImage();
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.CreateOptions = BitmapCreateOptions.None;
                // The string must be a valid absolute URI, or the Uri constructor throws.
                source.UriSource = new Uri(path);
                source.EndInit();
                source.Freeze();
                return source;
            }
        }

        public static BitmapSource LoadBitmap(Stream stm, BitmapCacheOption cacheOption)
        {
            try
            {
                if (stm is FileStream)
                {
                    // shallow copyでは親ストリームが閉じても大丈夫。
                    stm = new ReadOnlyStream(stm, true);
                }

                var bm = BitmapFrame.Create(stm, BitmapCreateOptions.None, cacheOption);
                // A frozen frame can be used from any thread. If it is still downloading, freezing
                // waits for DownloadCompleted.
                if (bm.CanFreeze)
                {
                    bm.Freeze();
                }
                else
                {
                    // frameがdecoding中のときに消してしまうと例外が発生するが、
                    // それはアプリを落とせるほどの深刻度が無いので握りつぶす。
                    bm.DownloadCompleted += (_, __) =>
                    {
                        if (bm.CanFreeze)
                        {
                            bm.Freeze();
                        }
                    };
                }
                return bm;
            }
            catch (Exception e)
            {
                try
                {
                    // FlashPix形式のみBitmapDecoder.Create(...)では読み込めないのでBitmap(stream)で読み込む
                    // FlashPixはBitmapImageでも読み込めないので注意
                    ImageUtil.Log.Debug(e, "Failed to load bitmap");
                    // The fallback needs a seekable stream, because it rereads the data from
                    // position 0.
                    stm.Seek(0, SeekOrigin.Begin);
                    using (var dbm = new System.Drawing.Bitmap(stm))
                    {
                        // GetHbitmap creates a GDI handle that the garbage collector never frees.
                        // The finally block releases it after its pixels are copied into a frozen
                        // BitmapSource.
                        var hbm = dbm.GetHbitmap();
                        try
                        {
                            var dts = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                hbm, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                            dts.Freeze();
                            return dts;
                        }
                        finally
                        {
                            DeleteObject(hbm);
                        }
                    }
                }
                catch
                {
                    // 無視
                }
                // When the fallback also fails, the original decoder exception is rethrown, not
                // the fallback's.
                throw;
            }
        }

        public static void SaveJpeg(BitmapSource bm, Stream output, double quality, bool preserveMetadata)
        {
            IDisposable toDispose = null;
            var encoder = new JpegBitmapEncoder();
            // Quality is truncated to an int, so 85.9 becomes 85.
            encoder.QualityLevel = (int)quality;
            try
            {
                // このまま保存すると
                // ・埋め込み位置情報がない、あるいは
                // ・Exif情報のない別形式画像
                // の場合に、UnsupportedImageExceptionが発生してしまう
                try
                {
                    if (preserveMetadata)
                    {
                        encoder.Frames.Add(BitmapFrame.Create(bm));
                    }
                    else
                    {
                        // Passing nulls for the thumbnail, metadata and color contexts writes the
                        // frame without metadata.
                        encoder.Frames.Add(BitmapFrame.Create(bm, null, null, null));
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        ImageUtil.Log.Debug(e, "Failed to save pixnail.");
                        // The copy is kept in toDispose so the finally block releases it after
                        // encoder.Save has used it.
                        var mbs = new MemoryBitmapSource(bm);
                        mbs.Freeze();
                        toDispose = mbs;
                        encoder.Frames.Add(BitmapFrame.Create(mbs));
                    }
                    catch (Exception e2)
                    {
                        throw new UnsupportedImageException(e2, false);
                    }
                }
                encoder.Save(output);
            }
            catch (ImageException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new UnsupportedImageException(e, false);
            }
            finally
            {
                toDispose.SafeDispose();
            }
        }

        /// <summary>
        /// Handlers are attached before IsDownloading is checked a second time. A download that
        /// ends between the two checks is still reported, either by its event or by the direct
        /// Succeeded call, and the handlers are removed once the operation completes.
        /// </summary>
        public static DelegatingAsyncOperation<T> ToAsync<T>(T bitmap) where T : BitmapSource
        {
            var retOp = new DelegatingAsyncOperation<T>();
            if (bitmap.IsDownloading)
            {
                EventHandler<ExceptionEventArgs> failed = (s, e) => retOp.Failed(e.ErrorException);
                EventHandler completed = (s, e) => retOp.Succeeded(bitmap);
                bitmap.DecodeFailed += failed;
                bitmap.DownloadFailed += failed;
                bitmap.DownloadCompleted += completed;
                retOp.Completed += () =>
                {
                    bitmap.DecodeFailed -= failed;
                    bitmap.DownloadFailed -= failed;
                    bitmap.DownloadCompleted -= completed;
                };
            }
            if (!bitmap.IsDownloading)
            {
                retOp.Succeeded(bitmap);
            }
            return retOp;
        }

        /// <summary>
        /// Returns at once if nothing is downloading. Otherwise it runs a nested dispatcher loop on
        /// the calling thread until decoding ends, so download events can still be delivered.
        /// </summary>
        public static void WaitDownloaded(BitmapSource bitmap)
        {
            if (!bitmap.IsDownloading) return;

            var retOp = ToAsync(bitmap);
            using (var ev = new ManualResetEventSlim())
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                frame.Continue = true;
                retOp.Completed += () =>
                {
                    frame.Continue = false;
                    ev.Set();
                };
                System.Windows.Threading.Dispatcher.PushFrame(frame);
                // Waiting on the event makes sure the completion callback has finished before
                // Status is read.
                ev.Wait();
            }
            if (retOp.Status == AsyncOperationStatus.Failed)
            {
                // A failed download or decode is rethrown as the exception the bitmap reported.
                throw retOp.Error;
            }
        }

        public static BitmapSource ScaleAndRotate(BitmapSource bm, double maxLength, bool shrinkOnly, int orientation, bool alwaysCopy)
        {
            var m = GetScaleAndRotateMatrix(bm, maxLength, shrinkOnly, orientation);
            // With no scaling and no rotation, the same bitmap is returned and no copy is made.
            if (m.IsIdentity) return bm;
            var ret = new TransformedBitmap(bm, new MatrixTransform(m));
            ret.Freeze();
            return ret;
        }

        public static System.Windows.Media.Matrix GetScaleAndRotateMatrix(BitmapSource bm, double maxLength, bool shrinkOnly, int orientation)
        {
            var m = new System.Windows.Media.Matrix();
            addScaleAndRotate(ref m, bm.PixelWidth, bm.PixelHeight, maxLength, shrinkOnly, orientation);
            return m;
        }

        /// <summary>
        /// Scales uniformly by the smaller of maxLength/width and maxLength/height, then adds
        /// rotation. For 4000x3000 with 1280, scaleX is 0.32 and scaleY about 0.427, so both become
        /// 0.32, giving 1280x960. Returns whether any transform was added.
        /// </summary>
        private static bool addScaleAndRotate(ref System.Windows.Media.Matrix m, double width, double height, double maxLength, bool shrinkOnly, int orientation)
        {
            double scaleX = maxLength / width;
            double scaleY = maxLength / height;
            if (scaleX < scaleY)
            {
                scaleY = scaleX;
                // For a 10000x1 strip at 1280, the scale is 0.128 and 1 * 0.128 truncates to 0, so
                // the vertical scale becomes 1 and one row of pixels is kept.
                if ((int)(height * scaleY) == 0) // probably never
                {
                    scaleY = 1.0 / height; // 1 pixel
                }
            }
            else
            {
                scaleX = scaleY;
                if ((int)(width * scaleX) == 0) // probably never
                {
                    scaleX = 1.0 / width; // 1 pixel
                }
            }
            bool trans = false;
            // An 800x600 image at 1280 gets 1.6, which is at least 1, so with shrinkOnly it is
            // left at its original size.
            if (shrinkOnly && scaleX >= 1 && scaleY >= 1)
            {
                scaleX = scaleY = 1.0;
            }
            else if (((int)(scaleX * 1000)) == 1000 && ((int)(scaleY * 1000)) == 1000)
            {
                scaleX = scaleY = 1.0;
            }
            else
            {
                trans = true;
                m.ScaleAt(scaleX, scaleY, width / 2, height / 2);
            }
            // Rotation is centred on the scaled size, so it acts on the image after scaling.
            trans |= addRotate(ref m, width * scaleX, height * scaleY, orientation);
            return trans;
        }

        /// <summary>
        /// Orientation 1 and any unknown value add nothing. 2 mirrors, 3 turns 180 degrees, 4 flips
        /// vertically, 6 and 8 turn 90 and 270 degrees, and 5 and 7 turn 90 and 270 degrees and
        /// then mirror.
        /// </summary>
        private static bool addRotate(ref System.Windows.Media.Matrix m, double width, double height, int orientation)
        {
            switch (orientation)
            {
                case 1:
                    return false;
                case 2:
                    rotateAndFlip(ref m, 0, width, height);
                    return true;
                case 3:
                    m.RotateAt(180, width / 2, height / 2);
                    return true;
                case 4:
                    m.Scale(1, -1);
                    m.Translate(0, height);
                    return true;
                case 5:
                    rotateAndFlip(ref m, 90, width, height);
                    return true;
                case 6:
                    m.RotateAt(90, width / 2, height / 2);
                    return true;
                case 7:
                    rotateAndFlip(ref m, 270, width, height);
                    return true;
                case 8:
                    m.RotateAt(270, width / 2, height / 2);
                    return true;
                default:
                    return false;
            }
        }

        private static void rotateAndFlip(ref System.Windows.Media.Matrix m, double angle, double width, double height)
        {
            if (angle != 0)
            {
                m.RotateAt(angle, width / 2, height / 2);
            }
            // Mirroring about x = 0 would put the image at negative x; shifting it by its width
            // brings it back to 0..width.
            m.Scale(-1, 1);
            m.Translate(width, 0);
        }

        /// <summary>
        /// Frees the GDI handle from GetHbitmap in the System.Drawing fallback of LoadBitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);
        #region log

        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    // As in ImageService, a racing thread's logger is discarded and the first one
                    // stored is kept.
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(ImageUtil)), null);
                }
                return _log;
            }
        }

        private static ILogger _log;

        #endregion
    }
}
