/*
 * Disposable folder on a site, known by its relative, device and full paths. BeginScan yields an
 * iterator for paging through its photo files, and Exists checks presence asynchronously.
 * GetPhotoFile and GetPhotoFiles resolve file references into photo files, one at a time or in a
 * batch.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;

namespace Scene.Model.Site
{

    public interface ISiteFolder : IDisposable
    {

        string RelativePath { get; }

        string DevicePath { get; }

        string FullPath { get; }

        string Name { get; }

        IRxAsyncOperation<IPhotoFileIterator> BeginScan(TaskPriority priority);

        IRxAsyncOperation<bool> Exists(TaskPriority priority);

        IRxAsyncOperation<IPhotoFile> GetPhotoFile(ISourceFolderFileRef file, TaskPriority priority);

        IRxAsyncOperation<IList<IPhotoFile>> GetPhotoFiles(ICollection<ISourceFolderFileRef> files, TaskPriority priority);

    }
}
