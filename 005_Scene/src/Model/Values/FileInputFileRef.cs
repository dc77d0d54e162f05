using System;
using System.IO;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Model.Values
{
    /// <summary>
    /// Input from a file on disk. Each Open reads the file at Path with the given sharing; with
    /// deleteOnDispose the file is removed when this reference is disposed, so the reference owns it.
    /// </summary>
    public class FileInputFileRef : IInputFileRef
    {
        private readonly string _path;
        private readonly FileShare _share;
        private bool _deleteOnDispose;

        public FileInputFileRef(string path, FileShare share, bool deleteOnDispose)
        {
            if (path == null) throw new ArgumentNullException("path");
            _path = path;
            _share = share;
            _deleteOnDispose = deleteOnDispose;
        }

        public string Path
        {
            get { return _path; }
        }

        public Stream Open()
        {
            return new FileStream(_path, FileMode.Open, FileAccess.Read, _share);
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
                LoggerFactory.GetLogger(typeof(FileInputFileRef)).Warn(e, "Failed to delete file. {0}", _path);
            }
        }

        public override string ToString()
        {
            return "FileInputFileRef[" + _path + "]";
        }
    }
}
