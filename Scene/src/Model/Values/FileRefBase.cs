using System;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Model.Values
{
    /// <summary>
    /// A file on disk at Path; with deleteOnDispose the file is removed when this reference is
    /// disposed, so the reference owns it.
    /// </summary>
    public abstract class FileRefBase : IDisposable
    {
        private readonly string _path;
        private bool _deleteOnDispose;

        protected FileRefBase(string path, bool deleteOnDispose)
        {
            if (path == null) throw new ArgumentNullException("path");
            _path = path;
            _deleteOnDispose = deleteOnDispose;
        }

        public string Path
        {
            get { return _path; }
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
                LoggerFactory.GetLogger(GetType()).Warn(e, "Failed to delete file. {0}", _path);
            }
        }

        public override string ToString()
        {
            return GetType().Name + "[" + _path + "]";
        }
    }
}
