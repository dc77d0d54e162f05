/*
 * Writes an image stream at a level with a byte orientation, into the IOutputFileRef kind that
 * CreatePixnailFileForWrite yields.
 */
using System.IO;
using Zalritia.Common;
using Scene.Model.Values;

namespace Scene.Model.Image {
    public interface ISiteImageAccessor {
        IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, Stream image, byte orientation, PhotoImageLevel level, TaskPriority priority);
    }
}
