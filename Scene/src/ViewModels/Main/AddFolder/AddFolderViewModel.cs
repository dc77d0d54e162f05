/*
 * View model for picking a folder to add. It wraps each scan folder in a folder model for display
 * and enables Ok once a folder path is selected. On Ok it asks the local site to build a create
 * request for that path. The request is handed to the host only after the host has been told the
 * popup is finished.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Model.Values.Requests;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.ViewModels.Common.Folder;
using System.Collections.Generic;

namespace Scene.ViewModels.Main.AddFolder
{
    public class AddFolderViewModel : ViewModelBase
    {
        public interface IHost
        {
            void OnFinished();
            IUILocalClient Client { get; }
            IUILocalSite LocalSite { get; }
            void AddImportSource(IImportSourceCreateRequest request);
        }

        private readonly IHost _host;
        private readonly IList<IUIFolderModel> _folders;

        /// <summary>
        /// Folders are wrapped once here, in list order, into a new list, so later changes to the
        /// passed list are not seen.
        /// </summary>
        public AddFolderViewModel(IHost host, IList<IScanFolder> folders)
        {
            _host = host;
            _folders = new List<IUIFolderModel>();
            foreach (IScanFolder folder in folders)
                _folders.Add(new UILocalScanFolderModel(folder));
        }

        public IList<IUIFolderModel> Folders
        {
            get { return _folders; }
        }

        private string _selectedFolder;
        public string SelectedFolder
        {
            get { return _selectedFolder; }
            set { Set(() => SelectedFolder, ref _selectedFolder, value); }
        }

        private RelayAsyncCommand _ok;
        public RelayAsyncCommand Ok
        {
            get
            {
                // Created on first read and then reused, so every binding shares one command.
                return _ok = _ok ?? new RelayAsyncCommand(
                    () => ExecuteOk(),
                    () => CanOk
                    );
            }
        }

        protected virtual bool CanOk
        {
            // Any non-null path enables Ok, including an empty string.
            get { return SelectedFolder != null; }
        }


        protected virtual IRxAsyncOperation ExecuteOk()
        {
            var r = new DelegatingAsyncOperation<object>();
            // Once the site has built the request, the popup is closed, the returned operation
            // completes, and only then is the request passed to the host.
            r.AttachSucceeded(_host.LocalSite.CreateCreateRequest(SelectedFolder), request =>
            {
                _host.OnFinished();
                r.Succeeded(null);
                _host.AddImportSource(request);
            });
            return r;
        }

        #region Cancel

        private RelayCommand _cancel;
        public RelayCommand Cancel
        {
            get
            {
                return _cancel = _cancel ?? new RelayCommand(
                    _host.OnFinished
                    );
            }
        }

        #endregion

    }
}
