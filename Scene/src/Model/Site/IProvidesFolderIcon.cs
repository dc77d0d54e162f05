/*
 * Supplies a WPF bitmap for a folder icon of a given state and size.
 */
using System.Windows.Media.Imaging;

namespace Scene.Model.Site {
    public interface IProvidesFolderIcon {
        BitmapSource GetIcon(FolderIconType type, FolderIconSize size);
    }
}
