/*
 * Access to one site by device id: its status, which RefreshStatus updates asynchronously, a
 * read-only flag, and a folder-tree lookup by device path. Watching starts asynchronously through
 * StartWatch and stops synchronously through EndWatch.
 */
using Zalritia.Common;
using Zalritia.Common.Util;

namespace Scene.Model.Site
{
    public interface ISiteAccessor
    {

        string DeviceId { get; }

        SiteStatus Status { get; }

        bool IsReadOnly { get; }

        IRxAsyncOperation<SiteStatus> RefreshStatus(TaskPriority priority);

        IRxAsyncOperation<ISiteFolderTree> GetFolder(string devicePath, bool recursive, TaskPriority priority);

        IRxAsyncOperation StartWatch(TaskPriority priority);

        bool IsWatching { get; }

        void EndWatch();

    }
}
