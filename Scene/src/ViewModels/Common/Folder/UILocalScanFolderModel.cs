/*
 * Shows local scan folders as a checkable tree in which every folder starts checked and children
 * load from GetSubFolders on demand. It also exposes the folder path and an open or closed icon.
 */
using System;

using Scene.Model.Site;

namespace Scene.ViewModels.Common.Folder
{
    public class UILocalScanFolderModel : UIFolderModelBase
    {
        private IScanFolder _folder;

        public UILocalScanFolderModel(IScanFolder folder)
        {
            _folder = folder;

            Name = folder.Caption ?? folder.Name;
            SetChecked(true, false);
        }

        protected override void PopulateChildren()
        {
            foreach (var folder in _folder.GetSubFolders())
            {
                var child = new UILocalScanFolderModel(folder);
                // New children take this folder's current check, so under an unchecked folder they
                // appear unchecked.
                child.SetChecked(IsChecked, false);
                AddChild(child);
            }
        }

        public IScanFolder Model
        {
            get { return _folder; }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            // Icon depends on IsExpanded, so a change of IsExpanded also announces Icon.
            if ("IsExpanded".Equals(propertyName, StringComparison.Ordinal))
                NotifyPropertyChanged("Icon");
        }

        public string FullPath
        {
            get { return _folder.Path; }
        }

        public object Icon
        {
            // The wrapped folder must also implement IProvidesFolderIcon, or the cast throws.
            get { return ((IProvidesFolderIcon)_folder).GetIcon(IsExpanded ? FolderIconType.Open : FolderIconType.Closed, FolderIconSize.Small); }
        }
    }
}
