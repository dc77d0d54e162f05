/*
 * Writes an import source, its folder tree and its photos through one mapper manager inside a
 * write scope and a transaction, then reads them back under a read scope with the lookups the sync
 * code uses. AddFolder and AddPhoto link rows to each other by SysId, so each must run after its
 * parent's create call has filled that id. Later blocks attach a PhotoCreated handler and open
 * more write scopes to show that each committed photo raises its creation event once, including a
 * transaction nested inside another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Site;
using Scene.Model.Values;
using Xunit;
using Zalritia.Common.Util;

namespace Scene.Tests.Runtime
{
    /// <summary>
    /// The runtime's DbModelMapperRuntime on the database that boot created: rows written in one
    /// transaction as ImportSourceRegisterLogic and the scan logic write them, read back by the
    /// queries that ModelInitLogic and the sync logics use.
    /// </summary>
    [Collection("Runtime")]
    public class MapperTests : RuntimeTestBase
    {
        private static DbSourceFolder AddFolder(IModelMapperManager mgr, int sourceId, DbSourceFolder parent, string devicePath, string sortKey)
        {
            // The root gets the server name "root" and a null Name; any other folder takes the
            // last path segment, so "/Trips" gives "Trips".
            string name = parent == null ? "root" : devicePath.Substring(devicePath.LastIndexOf('/') + 1);
            // RelativePath is the lowercased device path, which is why
            // GetSourceFolderByRelativePath finds "/Trips" under "/trips" below; a ParentId of -1
            // marks the root.
            var folder = new DbSourceFolder
            {
                ScanType = FolderScanType.NotScanned, ServerType = "Standard", SourceId = sourceId,
                ParentId = parent == null ? -1 : parent.SysId, RelativePath = devicePath.ToLowerInvariant(),
                DevicePath = devicePath, ServerName = name, Name = parent == null ? null : name, SortKey = sortKey,
                LastFetch = new DateTime(2020, 1, 2, 3, 4, 5),
            };
            // The create call fills folder.SysId, which child folders need as their ParentId, so
            // the folder is returned only after it.
            mgr.SourceFolder.CreateSourceFolder(folder);
            return folder;
        }

        private static DbPhoto AddPhoto(IModelMapperManager mgr, DbSourceFolder folder, string fileName, string dateTaken, PhotoUploadStatus status)
        {
            // RefId1 ties the photo to its folder and ContainerId to its source, the keys the
            // paging and statistics queries take; SortKey is DescNumeric of the date taken, and
            // the paging check expects the later date first.
            var photo = new DbPhoto
            {
                Type = PhotoType.Source, ContainerId = folder.SourceId, RefId1 = folder.SysId, FileName = fileName,
                IdxS1 = fileName, DateTaken = dateTaken, SortKey = RxStringUtil.DescNumeric(dateTaken),
                CreatedAt = DateTime.UtcNow, PixnailId = 1, UploadStatus = status,
            };
            mgr.Photo.CreatePhoto(photo, true);
            return photo;
        }

        [Fact]
        public void ImportSource_FoldersAndPhotos_ReadBackByTheSyncQueries()
        {
            var rt = Boot("device-1");
            var mappers = rt.Mappers;
            int clientId = rt.CoreService.ThisClient.Id;
            // Milliseconds and the UTC kind are set so the read-back check, made after
            // ToUniversalTime, shows the scan date keeps that precision.
            var scanned = new DateTime(2024, 5, 6, 7, 8, 9, 250, DateTimeKind.Utc);
            using (var mgr = mappers.CreateBuilder().Create(rt.CoreService.Account.Id))
            {
                DbImportSource source;
                DbSourceFolder root, trips, family;
                DbPhoto newer, older, uploaded;
                // The write scope opens first and the transaction inside it, the order each write
                // block in this test keeps.
                using (mappers.BeginWrite())
                using (var tx = mappers.BeginTransaction())
                {
                    source = new DbImportSource
                    {
                        SiteType = SiteType.Local, ServerType = "LocalFolder", DeviceId = "f-1", Path = "/home/photos",
                        Name = "photos", Caption = "Photos", ClientId = clientId,
                        SortKey = RxSortKeyUtil.GetSortKey(null, null), LastScanDate = scanned,
                    };
                    // The device id and site type are packed into the client properties before the
                    // create, so LoadClientProperties on the row read back gives "f-1".
                    source.SaveClientProperties(null, source.DeviceId, source.SiteType, source.DefaultScan);
                    mgr.ImportSource.CreateImportSource(source);
                    root = AddFolder(mgr, source.SysId, null, "/", RxSortKeyUtil.GetSortKey(null, null));
                    // Written out of order: the children read back in sort-key order.
                    trips = AddFolder(mgr, source.SysId, root, "/Trips", RxSortKeyUtil.GetSortKey(null, null));
                    // Family's key is built with Trips' key as the second argument, and the
                    // children read back as /Family then /Trips, so the new key sorts ahead of
                    // Trips'.
                    family = AddFolder(mgr, source.SysId, root, "/Family", RxSortKeyUtil.GetSortKey(null, trips.SortKey));
                    // The older photo is written first, so the newest-first paging below cannot
                    // come from insertion order.
                    older = AddPhoto(mgr, trips, "b.jpg", "20230101120000", PhotoUploadStatus.WaitUpload);
                    newer = AddPhoto(mgr, trips, "a.jpg", "20240506070809", PhotoUploadStatus.WaitUpload);
                    // Already uploaded, this photo is left out of the WaitUpload paging but
                    // counted as Uploaded in the statistics.
                    uploaded = AddPhoto(mgr, trips, "c.jpg", "20220101120000", PhotoUploadStatus.Uploaded);
                    tx.Commit();
                }

                using (mappers.BeginRead())
                {
                    // Assert.Single fails if this client id has no source or several.
                    var read = Assert.Single(mgr.ImportSource.GetImportSourcesByClientId(clientId));
                    Assert.Equal((source.SysId, "Photos", "f-1", source.SortKey), (read.SysId, read.Caption, read.DeviceId, read.SortKey));
                    Assert.Equal(scanned, read.LastScanDate.ToUniversalTime());
                    Assert.Equal("f-1", DbImportSource.LoadClientProperties(read.ClientProperty).DeviceId);

                    var folders = mgr.SourceFolder.GetSourceFoldersBySourceId(source.SysId);
                    // Both sides are ordered because only the set of ids is checked here; order is
                    // checked by the parent-id query after it.
                    Assert.Equal(new[] { root.SysId, trips.SysId, family.SysId }.OrderBy(i => i), folders.Keys.OrderBy(i => i));
                    Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), folders[trips.SysId].LastFetch);
                    Assert.Equal(new[] { "/Family", "/Trips" }, mgr.SourceFolder.GetSourceFoldersByParentId(root.SysId).Select(f => f.DevicePath));
                    Assert.Equal(trips.SysId, mgr.SourceFolder.GetSourceFolderByRelativePath(source.SysId, "/trips").SysId);

                    // The upload logic pages the waiting photos newest first.
                    object cursor = null;
                    var pages = new List<int>();
                    // With a page size of 1, each call returns one ref and moves the cursor on;
                    // the loop stops at the first empty page, so the two waiting photos give two
                    // pages.
                    for (IList<IPhotoRef> page; (page = mgr.Photo.GetPhotoRefsByFolderIdStatus(trips.SysId, PhotoUploadStatus.WaitUpload, 1, ref cursor)).Count > 0;)
                    {
                        pages.Add(Assert.Single(page).Id);
                    }
                    Assert.Equal(new[] { newer.SysId, older.SysId }, pages);

                    Assert.Equal(uploaded.SysId, mgr.Photo.GetSitePhotoByFileName(trips.SysId, "c.jpg").SysId);
                    // Counted for the whole source: a.jpg and b.jpg wait, c.jpg is uploaded,
                    // giving (2, 1).
                    var stats = mgr.Photo.GetUploadStatisticsByContainerId(PhotoType.ImportSource, source.SysId);
                    Assert.Equal((2, 1), (stats.WaitUpload, stats.Uploaded));
                    // A read context takes no write.
                    Assert.Throws<InvalidOperationException>(() => mappers.BeginWrite());
                }

                // Two transactions in one write scope: each commit raises its own events once.
                var created = new List<string>();
                // The handler is attached after the first write block, so the photos created there
                // never reach the list.
                mgr.Photo.PhotoCreated += p => created.Add(p.FileName);
                using (mappers.BeginWrite())
                {
                    foreach (var name in new[] { "d.jpg", "e.jpg" })
                    {
                        using (var tx = mappers.BeginTransaction())
                        {
                            AddPhoto(mgr, family, name, "20210101120000", PhotoUploadStatus.WaitUpload);
                            tx.Commit();
                        }
                    }
                }
                Assert.Equal(new[] { "d.jpg", "e.jpg" }, created);

                // A nested scope commits and is disposed; the outer transaction still commits.
                using (mappers.BeginWrite())
                using (var outer = mappers.BeginTransaction())
                {
                    // The inner transaction opens while the outer one is live; the list is checked
                    // only after both commit, and it holds f.jpg once.
                    using (var inner = mappers.BeginTransaction())
                    {
                        AddPhoto(mgr, family, "f.jpg", "20210101120000", PhotoUploadStatus.WaitUpload);
                        inner.Commit();
                    }
                    outer.Commit();
                }
                Assert.Equal(new[] { "d.jpg", "e.jpg", "f.jpg" }, created);
            }
        }
    }
}
