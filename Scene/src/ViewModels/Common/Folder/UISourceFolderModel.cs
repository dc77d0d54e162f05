/*
 * Shows source folders and their scan settings as a checkable tree. It adds a per-folder flag,
 * _excludedInChildren, that marks a checked folder with some unchecked folder somewhere below it.
 * The flag lets a folder show as mixed before its children are loaded. It starts from the model's
 * IsExcludedInChildren, is recomputed from the loaded children whenever they are populated or
 * mixed state is refreshed, and is cleared when the folder's own check changes. CalcMixed reads
 * the children's flags in addition to the base rules.
 */
using Zalritia.Common.Util;

using Scene.Resources;
using Scene.Model.UI;
using Scene.Model.Util;
using Scene.Model.Values;
using Scene.Util;

namespace Scene.ViewModels.Common.Folder
{
    public class UISourceFolderModel : UIFolderModelBase
    {
        private readonly IUISourceFolder _model;

        // excludedInChidlren is the most likely to be unchecked if a parent is shown checked.
        // To show it, we have to populate all checked descendants.
        // note that it doesn't apply to uncheckedDescendants because that item is not shown even
        // after all children are populated.
        private bool _excludedInChildren;
        private string _toolTip;

        public UISourceFolderModel(IUISourceFolder folder)
        {
            _model = folder;

            Name = folder.Caption ?? folder.Name;
            SetChecked(folder.ScanType != FolderScanType.Excluded, false);

            // The tooltip gets total, uploaded and remaining counts; for 120 total and 100
            // uploaded, the third value is 20.
            _toolTip = RxStringUtil.SafeFormat(UITexts.UISourceFolderModel_ToolTipFormat,
                folder.TotalPhotoCount,
                folder.UploadedPhotoCount,
                folder.TotalPhotoCount - folder.UploadedPhotoCount);

            // Starts mixed from the model's summary, without loading any children.
            if (IsChecked && folder.IsExcludedInChildren)
            {
                _excludedInChildren = true;
                IsMixed = true;
            }
        }

        protected override void PopulateChildren()
        {
            foreach (var folder in _model.Children)
            {
                var child = new UISourceFolderModel(folder);

                // An unchecked parent forces every child unchecked; a checked parent keeps each
                // child's stored ScanType.
                if (! IsChecked)
                {
                    child.SetChecked(false, false);
                }
                else
                {
                    child.SetChecked(folder.ScanType != FolderScanType.Excluded, false);
                }

                AddChild(child);
            }
        }

        /// <summary>
        /// Sets the flag when any child is unchecked or has the flag itself. Reading Children loads
        /// the children first if needed. With refreshParent true the recalculation climbs through
        /// every ancestor. Parent is cast to UISourceFolderModel, so every folder in the tree must
        /// be of this type.
        /// </summary>
        private void updateExcludedInChildren(bool refreshParent)
        {
            bool updated = false;

            foreach (UISourceFolderModel child in Children)
            {
                // note that child can be _excludedInChildren=false here,
                // for newly added folders. Make sure to populate deeply & set _excludedInChildren
                // true everywhere accordingly.
                if (! child.IsChecked || child._excludedInChildren)
                {
                    updated = true;
                    break;
                }
            }

            if (updated != _excludedInChildren)
                _excludedInChildren = updated;

            if (refreshParent && Parent != null)
                ((UISourceFolderModel)Parent).updateExcludedInChildren(refreshParent);
        }
        
        protected override void OnCheckedChanged()
        {
            // A propagating check change sets every descendant to the same state, so nothing below
            // stays excluded. Clearing the flag first lets the parent's refresh inside
            // base.OnCheckedChanged see the new value.
            if (_excludedInChildren)
                _excludedInChildren = false;

            base.OnCheckedChanged();
        }

        protected override void OnChildrenPopulated()
        {
            updateExcludedInChildren(true);

            base.OnChildrenPopulated();
        }

        protected override void RefreshMixed(bool refreshParent)
        {
            // With refreshParent true, ancestors recompute their flags as base.RefreshMixed
            // reaches them, which happens only while mixed states keep changing. With false, the
            // flag walk itself climbs to the root.
            updateExcludedInChildren(! refreshParent);

            base.RefreshMixed(refreshParent);
        }

        protected override bool CalcMixed()
        {
            if (base.CalcMixed())
                return true;

            // Example: a checked folder whose children are all checked is still mixed if one child
            // has an unchecked folder below it. Only loaded children are inspected.
            if (IsChecked && IsChildrenPopulated)
            {
                foreach (UISourceFolderModel child in Children)
                {
                    if (child._excludedInChildren)
                        return true;
                }
            }

            return false;
        }

        public IUISourceFolder Model
        {
            get { return _model; }
        }

        public string ToolTip
        {
            get { return _toolTip; }
            set
            {
                Set(() => ToolTip, ref _toolTip, value);
            }
        }
    }
}
