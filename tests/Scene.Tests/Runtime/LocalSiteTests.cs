/*
 * Drives the runtime's local-site creation against folders built on disk and checks the request it
 * returns. One test checks the site fields and the folder tree, listed in name order with the
 * dot-named folder left out; the other checks that a missing folder fails with a site error. Each
 * test boots its own runtime on the temp data folder from RuntimeTestBase.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Scene.Model.Site;
using Scene.Model.Values.Requests;
using Scene.Resources;
using Xunit;
using Zalritia.Common;

namespace Scene.Tests.Runtime
{
    /// <summary>
    /// Adding a local folder: the runtime's SiteManager.BeginCreateLocalSite, which the UI's
    /// UIModelAccessor.CreateLocalCreateRequest calls, runs LocalSitePlugin.CreateRequest on the
    /// site queue.
    /// </summary>
    [Collection("Runtime")]
    public class LocalSiteTests : RuntimeTestBase
    {
        /// <summary>
        /// Blocks until the operation raises Completed or 10 seconds pass, failing the test on
        /// timeout; it returns the same operation so its status, result and error can be read.
        /// </summary>
        private static IRxAsyncOperation<T> Await<T>(IRxAsyncOperation<T> op)
        {
            using (var done = new ManualResetEventSlim())
            {
                op.Completed += done.Set;
                Assert.True(done.Wait(10000), "operation did not complete");
            }
            return op;
        }

        /// <summary>
        /// Depth first, each folder before its children, in the order Children gives them.
        /// </summary>
        private static IEnumerable<ISourceFolderCreateRequest> Walk(ISourceFolderCreateRequest folder)
        {
            return new[] { folder }.Concat(folder.Children.SelectMany(Walk));
        }

        [Fact]
        public void CreateLocalSite_ListsTheFolderTree_InNameOrder_WithoutHiddenFolders()
        {
            var rt = Boot("device-1");
            var site = Path.Combine(DataDir, "Photos");
            // .thumbs starts with a dot and must not appear in the tree; Trips/2023 gives one
            // nested level.
            foreach (var dir in new[] { "Trips/2023", "Family", ".thumbs" })
            {
                Directory.CreateDirectory(Path.Combine(site, dir));
            }
            foreach (var file in new[] { "c.jpg", "Trips/2023/a.jpg", "Family/b.jpg" })
            {
                File.WriteAllBytes(Path.Combine(site, file), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            }

            // The path is passed with a trailing slash, while the request's Path is expected
            // without it.
            var op = Await(rt.SiteManager.BeginCreateLocalSite(site + "/", TaskPriority.Normal));
            Assert.Equal(AsyncOperationStatus.Succeeded, op.Status);
            var req = op.Result;
            Assert.Equal((SiteType.Local, "LocalFolder", site, "Photos", "Photos"), (req.SiteType, req.ServerType, req.Path, req.Name, req.Caption));
            // The device id was written to the folder as a test and removed again.
            Assert.False(req.IsReadOnly);
            Assert.False(File.Exists(Path.Combine(site, ".scene")));
            // Device paths keep the folder names' case while relative paths are lower case;
            // siblings come in name order, Family before Trips.
            Assert.Equal(new[] { "/ /", "/Family /family", "/Trips /trips", "/Trips/2023 /trips/2023" },
                Walk(req.Root).Select(f => f.DevicePath + " " + f.RelativePath));
            Assert.Equal(new[] { "Photos", "Family", "Trips", "2023" }, Walk(req.Root).Select(f => f.Name));
        }

        [Fact]
        public void CreateLocalSite_RefusesAMissingFolder()
        {
            var rt = Boot("device-1");
            var op = Await(rt.SiteManager.BeginCreateLocalSite(Path.Combine(DataDir, "missing"), TaskPriority.Normal));
            Assert.Equal(AsyncOperationStatus.Failed, op.Status);
            Assert.Equal(ModelNet40Texts.Site_Create_NoFolder, Assert.IsType<SiteException>(op.Error).Message);
        }
    }
}
