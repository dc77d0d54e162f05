/*
 * Builds a three-level create request, wraps it in the add-folder tree model and checks that
 * checkbox changes on the nodes are written back to the request folders' Scan values: unchecking a
 * node sets Excluded, and checking its child re-checks that node and sets its Scan back to Scan.
 */
using System.Linq;
using Scene.Model.Site.Plugins.Util;
using Scene.Model.Values.Requests;
using Scene.ViewModels.Common.Folder;
using Xunit;

namespace Scene.Tests.ViewModels
{
    public class FolderTreeTests
    {
        /// <summary>
        /// The add-folder tree over a create request: checking a folder under an unchecked one
        /// checks the parent, and the parent's request folder is scanned again.
        /// </summary>
        [Fact]
        public void CheckingAChildOfAnUncheckedFolder_ScansTheParentsRequestFolder()
        {
            var child = new SourceFolderCreateRequest { Name = "Beach", Scan = SourceFolderScanType.Scan };
            var parent = new SourceFolderCreateRequest { Name = "Trips", Scan = SourceFolderScanType.Scan };
            parent.Children.Add(child);
            var root = new SourceFolderCreateRequest { Name = "Photos", Scan = SourceFolderScanType.Scan };
            root.Children.Add(parent);
            var tree = new UIImportSourceCreateRequestFolderModel(new ImportSourceCreateRequest { Name = "Photos", Root = root });

            var parentNode = tree.Children.Single();
            // Unchecking the middle node writes Excluded into its request folder at once.
            parentNode.IsChecked = false;
            Assert.Equal(SourceFolderScanType.Excluded, parent.Scan);
            // The child's request folder was still Scan, so its Scan stays as it was.
            parentNode.Children.Single().IsChecked = true;

            Assert.True(parentNode.IsChecked);
            Assert.Equal(SourceFolderScanType.Scan, child.Scan);
            Assert.Equal(SourceFolderScanType.Scan, parent.Scan);
        }
    }
}
