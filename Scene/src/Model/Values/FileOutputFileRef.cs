using System;
using System.IO;

namespace Scene.Model.Values
{
    /// <summary>
    /// Output into a file on disk. Each Open creates (or appends to) the file at Path with the given
    /// sharing; with createDirectory the folder is made first.
    /// </summary>
    public class FileOutputFileRef : FileRefBase, IOutputFileRef
    {
        private readonly bool _createDirectory;
        private readonly FileShare _share;

        public FileOutputFileRef(string path, bool createDirectory, FileShare share)
            : this(path, createDirectory, share, false)
        {
        }

        public FileOutputFileRef(string path, bool createDirectory, FileShare share, bool deleteOnDispose)
            : base(path, deleteOnDispose)
        {
            _createDirectory = createDirectory;
            _share = share;
        }

        public Stream Open(bool append)
        {
            if (_createDirectory)
            {
                var dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            return new FileStream(Path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, _share);
        }
    }
}
