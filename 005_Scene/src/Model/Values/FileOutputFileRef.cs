using System;
using System.IO;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Model.Values
{
    /// <summary>
    /// Output into a file on disk. Each Open creates (or appends to) the file at Path with the given
    /// sharing; with createDirectory the folder is made first, and with deleteOnDispose the file is
    /// removed when this reference is disposed.
    /// </summary>
    public class FileOutputFileRef : IOutputFileRef
    {
        private readonly string _path;
        private readonly bool _createDirectory;
        private readonly FileShare _share;
        private bool _deleteOnDispose;

        public FileOutputFileRef(string path, bool createDirectory, FileShare share)
            : this(path, createDirectory, share, false)
        {
        }

        public FileOutputFileRef(string path, bool createDirectory, FileShare share, bool deleteOnDispose)
        {
            if (path == null) throw new ArgumentNullException("path");
            _path = path;
            _createDirectory = createDirectory;
            _share = share;
            _deleteOnDispose = deleteOnDispose;
        }

        public string Path
        {
            get { return _path; }
        }

        public Stream Open(bool append)
        {
            if (_createDirectory)
            {
                var dir = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            return new FileStream(_path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, _share);
        }

        public void Dispose()
        {
            if (!_deleteOnDispose) return;
            _deleteOnDispose = false;
            try
            {
                RxIOUtil.ForceDeleteFile(_path);
            }
            catch (Exception e)
            {
                LoggerFactory.GetLogger(typeof(FileOutputFileRef)).Warn(e, "Failed to delete file. {0}", _path);
            }
        }

        public override string ToString()
        {
            return "FileOutputFileRef[" + _path + "]";
        }
    }
}
