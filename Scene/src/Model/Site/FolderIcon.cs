/*
 * Icon state and size choices; Closed equals Normal, so the two compare equal.
 */
namespace Scene.Model.Site {
    public enum FolderIconType { Normal, Open, Closed = Normal }
    public enum FolderIconSize { Small, Large }
}
