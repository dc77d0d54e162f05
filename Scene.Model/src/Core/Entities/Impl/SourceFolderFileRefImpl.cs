/*
 * Names a file in a source folder by its file name plus a query name. The internal constructor
 * fills both from a DbPhoto of type Source, taking QueryName from IdxS1, and rejects any other
 * photo type with ArgumentException.
 */
using Scene.Model.Core.Db.Entities;
using Scene.Model.Site;
using Scene.Model.Values;

namespace Scene.Model.Core.Entities.Impl
{
    public class SourceFolderFileRefImpl : ISourceFolderFileRef
    {
        public SourceFolderFileRefImpl() { }

        internal SourceFolderFileRefImpl(DbPhoto sourcePhoto)
        {
            if (sourcePhoto.Type != PhotoType.Source)
                throw new System.ArgumentException("Not source photo.");

            FileName = sourcePhoto.FileName;
            QueryName = sourcePhoto.IdxS1;
        }


        public string FileName
        {
            get; set;
        }

        public string QueryName
        {
            get; set;
        }

        public override string ToString() { return FileName; }
    }
}
