/*
 * Disposable iterator that yields photo files asynchronously, one list per Next call, bounded by
 * max.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;

namespace Scene.Model.Site
{

    public interface IPhotoFileIterator : IDisposable
    {

        IRxAsyncOperation<IList<IPhotoFile>> Next(int max, TaskPriority priority);

    }
}
