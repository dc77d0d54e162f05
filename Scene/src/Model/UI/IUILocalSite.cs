/*
 * Local-disk site functions for the UI: a create request for a path, the scan folder collection
 * and the default folder icon.
 */
using Zalritia.Common;
using Scene.Model.Values.Requests;
using Scene.Model.Site;
using System.Windows.Media.Imaging;

namespace Scene.Model.UI {
    public interface IUILocalSite {
        IRxAsyncOperation<IImportSourceCreateRequest> CreateCreateRequest(string path);
        IRxAsyncOperation<IScanFolderCollection> GetScanFolders();

        BitmapSource GetDefaultFolderIcon(FolderIconType type, FolderIconSize size);
    }
}
