/*
 * A disposable photo file in a site folder that is also a source-folder file reference. It gives
 * its folder, base properties synchronously, full properties asynchronously, pixnail export at a
 * chosen image level, and the original image.
 */
using System;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Site;
using Scene.Model.Values;

namespace Scene.Model.Site
{

    public interface IPhotoFile : ISourceFolderFileRef, IDisposable
    {

        ISiteFolder Folder { get; }

        bool IsModified(ISiteModelPhoto model);

        IPhotoFileBaseProperties BaseProperties { get; }

        IRxAsyncOperation<IPhotoFileFullProperties> GetFullProperties(TaskPriority priority);

        IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, PhotoImageLevel level, TaskPriority priority);

        IRxAsyncOperation<IImageRef> GetOriginalImage();

    }
}
