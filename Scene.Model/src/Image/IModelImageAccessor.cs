/*
 * Async access to pixnail image files by pixnail ref and image level. It covers reading with an
 * optional read lock, creating a file for writing, validation, and deletion, which takes no level.
 */
using System.IO;
using Zalritia.Common;
using Scene.Model.Core.Entities;
using Scene.Model.Values;

namespace Scene.Model.Image {
    public interface IModelImageAccessor {
        IRxAsyncOperation<IInputFileRef> GetPixnail(ILocalPixnailRef pixnail, PhotoImageLevel level, bool lockRead, TaskPriority priority);

        IRxAsyncOperation<IOutputFileRef> CreatePixnailFileForWrite(ILocalPixnailRef pixnail, PhotoImageLevel level, TaskPriority priority);

        /// <summary>
        /// Checks a stream and returns a bool directly; it is the only member not wrapped in an
        /// async operation.
        /// </summary>
        bool IsValidImageSync(Stream stream);

        IRxAsyncOperation<bool> IsValidPixnail(ILocalPixnailRef pixnail, PhotoImageLevel level, TaskPriority priority);

        IRxAsyncOperation DeletePixnail(ILocalPixnailRef pixnail, TaskPriority priority);
    }
}
