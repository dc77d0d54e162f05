/*
 * The site-side view of an import source: site type, device id, path, last scan date, caption,
 * local and server property maps, and a root folder. Updates to the path and properties run as
 * async operations with a priority. The On methods are entry points for status, file, folder and
 * reset notifications.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Scene.Model.Site;

namespace Scene.Model.Core.Site {
    public interface ISiteModelImportSource {
        SiteType SiteType { get; }
        String DeviceId { get; }
        String Path { get; }
        DateTime? LastScanDate { get; }
        String Caption { get; }
        IDictionary<String, String> LocalProperties { get; }
        IDictionary<String, String> ServerProperties { get; }

        ISiteModelSourceFolder Root { get; }

        IRxAsyncOperation UpdatePath(String path, String name, TaskPriority priority);
        IRxAsyncOperation UpdateProperties(IDictionary<String, String> local, IDictionary<String, String> server, TaskPriority priority);
        /// <summary>
        /// Resolves a relative path to a folder and returns it directly, unlike the async updates.
        /// </summary>
        ISiteModelSourceFolder GetFolderByRelativePath(String relativePath);

        void OnStatusChanged();
        void OnFileAdded(IPhotoFileRef ev);
        void OnFileModified(IPhotoFileRef ev);
        void OnFileDeleted(IPhotoFileRef ev);
        void OnFolderAdded(ISiteFolderRef ev);
        void OnFolderDeleted(ISiteFolderRef ev);
        void OnSiteReset();
    }
}
