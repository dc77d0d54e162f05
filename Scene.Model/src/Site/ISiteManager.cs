/*
 * Registry of site accessors keyed by device id. Init and Add produce an accessor from an import
 * source model, Delete removes one, and the indexer looks one up. It also answers path questions
 * per site type and shuts down within a wait. It runs named tasks by priority: Dispatch takes no
 * delay, while Schedule takes one in milliseconds.
 */
using System;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Site;

namespace Scene.Model.Site
{

    public interface ISiteManager
    {

        IRxAsyncOperation<ISiteAccessor> Init(ISiteModelImportSource model);

        IRxAsyncOperation<ISiteAccessor> Add(ISiteModelImportSource model);

        IRxAsyncOperation Delete(string deviceId);

        ISiteAccessor this[string deviceId] { get; }

        bool IsSupported(SiteType type);

        string GetNameByPath(SiteType type, string path);

        string ToRelativePath(SiteType type, string devicePath);

        bool Shutdown(long waitMillis);

        IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority);

        IRxAsyncOperation<T> Schedule<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis);

    }
}
