using System;
using System.IO;

namespace Scene.Model.Values
{
    /// <summary>
    /// Input from a file on disk. Each Open reads the file at Path with the given sharing.
    /// </summary>
    public class FileInputFileRef : FileRefBase, IInputFileRef
    {
        private readonly FileShare _share;

        public FileInputFileRef(string path, FileShare share, bool deleteOnDispose)
            : base(path, deleteOnDispose)
        {
            _share = share;
        }

        public Stream Open()
        {
            return new FileStream(Path, FileMode.Open, FileAccess.Read, _share);
        }
    }
}
