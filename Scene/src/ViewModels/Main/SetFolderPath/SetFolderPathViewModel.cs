/*
 * Backs the folder picker for changing an import source's path: it wraps the scan folders' roots
 * as folder models, preselects the chain of folders leading to the source's current path, and runs
 * SetPath against the chosen folder. A set that the site wants confirmed is retried with force
 * after the host's confirmation, and the host hears OnFinished(true) on success or
 * OnFinished(false) on Cancel.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.ViewModels.Common.Folder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scene.ViewModels.Main.SetFolderPath
{
    public class SetFolderPathViewModel : ViewModelBase
    {
        private readonly IHost _host;

        private readonly IList<IUIFolderModel> _folders;
        private readonly IList<IUIFolderModel> _initialSelections;

        private string _selectedFolder;

        private RelayAsyncCommandP _setPath;
        private RelayCommand _cancel;

        public SetFolderPathViewModel(IHost host, IScanFolderCollection folders)
        {
            _host = host;

            _folders = new List<IUIFolderModel>();
            foreach (var folder in folders.Root)
            {
                _folders.Add(new UILocalScanFolderModel(folder));
            }

            // Walks the folder chain for the current path one level at a time, matching each scan
            // folder by reference among the current level's models and then descending into its
            // Children; for a chain A, A/B, A/B/C the selections become A, then B under A, then C
            // under B, stopping at the first level with no match.
            _initialSelections = new List<IUIFolderModel>();
            IList<IScanFolder> subs;
            folders.TryGetFolderTreeByPath(Source.Path, out subs);
            var rs = _folders;
            foreach (var model in subs)
            {
                var r = rs.FirstOrDefault(f => ((UILocalScanFolderModel)f).Model == model);
                if (r == null) { break; }
                _initialSelections.Add(r);
                rs = r.Children;
            }
        }

        public IList<IUIFolderModel> InitialSelections
        {
            get { return _initialSelections; }
        }

        public IUIImportSource Source
        {
            get { return _host.Source; }
        }

        public string SourceName
        {
            get { return Source.Caption; }
        }

        public IList<IUIFolderModel> Folders
        {
            get { return _folders; }
        }


        public string SelectedFolder
        {
            get { return _selectedFolder; }
            set { Set(() => SelectedFolder, ref _selectedFolder, value); }
        }

        public RelayAsyncCommandP SetPath
        {
            get { return _setPath ?? (_setPath = new RelayAsyncCommandP(ExecuteSetPath, o => CanSetPath)); }
        }

        protected virtual bool CanSetPath
        {
            get { return SelectedFolder != null; }
        }

        protected virtual IRxAsyncOperation ExecuteSetPath(object o)
        {
            // A null parameter means an unforced set; otherwise the value goes through
            // Convert.ToBoolean, so true or "True" forces it.
            var force = o != null ? Convert.ToBoolean(o) : false;

            var retOp = new DelegatingAsyncOperation<object>();

            retOp.AttachCompletedVoid(Source.SetPath(SelectedFolder, force), op =>
            {
                switch (op.Status)
                {
                    case AsyncOperationStatus.Succeeded:
                        retOp.Succeeded(null);
                        _host.OnFinished(true);
                        break;

                    case AsyncOperationStatus.Failed:
                        // Only an unforced attempt asks for confirmation, so a forced retry that
                        // fails is reported as an error rather than asking again.
                        if (!force && op.Error is SiteRequiresConfirmationException)
                        {
                            // This attempt ends as succeeded; if the user confirms, SetPath runs
                            // again with true, and otherwise nothing further happens and
                            // OnFinished is not called.
                            retOp.Succeeded(null);
                            var confirmOp = _host.ConfirmForceSetPath(Source);
                            confirmOp.Completed += () =>
                            {
                                if (confirmOp.Status == AsyncOperationStatus.Succeeded && confirmOp.Result)
                                {
                                    SetPath.ExecuteAsync(true);
                                }
                            };
                        }
                        else
                        {
                            retOp.Failed(op.Error);
                        }
                        break;

                    default:
                        retOp.Canceled();
                        break;
                }
            });

            return retOp;
        }

        public RelayCommand Cancel
        {
            // Ends the step through the host with OnFinished(false), without touching the source's
            // path.
            get { return _cancel ?? (_cancel = new RelayCommand(() => _host.OnFinished(false))); }
        }

        public interface IHost
        {
            void OnFinished(bool succeeded);

            IRxAsyncOperation<bool> ConfirmForceSetPath(IUIImportSource source);

            IUIImportSource Source { get; }

            IUILocalClient Client { get; }

            IUILocalSite LocalSite { get; }
        }
    }
}
