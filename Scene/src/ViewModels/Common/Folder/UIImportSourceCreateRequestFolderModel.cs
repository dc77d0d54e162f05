/*
 * Builds the folder check tree over an import-source create request. Each folder's check state is
 * written back into its request's Scan value: Scan when checked, Excluded when not.
 */
using Scene.Model.Values.Requests;

namespace Scene.ViewModels.Common.Folder
{
    public class UIImportSourceCreateRequestFolderModel :
        UIFolderModelBase
    {
        private readonly ISourceFolderCreateRequest _sourceFolder;

        /// <summary>
        /// Root node: starts checked, set without propagation.
        /// </summary>
        public UIImportSourceCreateRequestFolderModel(IImportSourceCreateRequest request)
        {
            _sourceFolder = request.Root;

            Name = request.Name;
            SetChecked(true, false);
        }

        /// <summary>
        /// Child node: starts checked unless its request is Excluded, though PopulateChildren then
        /// overrides this with the parent's state.
        /// </summary>
        protected UIImportSourceCreateRequestFolderModel(ISourceFolderCreateRequest source)
        {
            _sourceFolder = source;

            Name = source.Caption ?? source.Name;
            SetChecked(source.Scan != SourceFolderScanType.Excluded, false);
        }

        protected override void PopulateChildren()
        {
            foreach (var folder in _sourceFolder.Children)
            {
                var child = new UIImportSourceCreateRequestFolderModel(folder);
                // Each new child copies this folder's check, whatever its own Scan value was.
                child.SetChecked(IsChecked, false);
                AddChild(child);
            }
        }

        protected override void OnCheckedChanged()
        {
            base.OnCheckedChanged();

            _sourceFolder.Scan = IsChecked ? SourceFolderScanType.Scan : SourceFolderScanType.Excluded;
        }

        protected override void ensureChecked()
        {
            base.ensureChecked();

            // A checked child checks this folder without OnCheckedChanged, so its request folder
            // is scanned here.
            _sourceFolder.Scan = SourceFolderScanType.Scan;
        }
    }
}
