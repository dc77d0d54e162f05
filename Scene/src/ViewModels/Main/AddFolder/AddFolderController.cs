/*
 * Creates the add-folder popup and its view model, passes the scan folders to the view model, and
 * acts as host for both. It relays finishing and new import source requests to its own host, and
 * exposes the local client and local site from the shared Model.
 */
using Zalritia.Common;
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Model.Values.Requests;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Views.Main.AddFolder;
using System.Collections.Generic;

namespace Scene.ViewModels.Main.AddFolder
{
    public class AddFolderController : ViewController<AddFolderViewModel, AddFolderController.IHost>,
        AddFolderPopup.IHost,
        AddFolderViewModel.IHost
    {
        public AddFolderController(IHost host, IList<IScanFolder> folders)
            : base(host)
        {
            var view = new AddFolderPopup(this);
            var vm = new AddFolderViewModel(this, folders);
            Initialize(view, vm);
        }

        public interface IHost : IViewControllerHost
        {
            void OnFinished();
            void AddImportSource(IImportSourceCreateRequest request);
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        public IUILocalClient Client
        {
            get { return Model.ThisClient; }
        }

        public IUILocalSite LocalSite
        {
            get { return Model.LocalSite; }
        }

        /// <summary>
        /// Hands the request built by the view model to the host; this controller does not register
        /// it itself.
        /// </summary>
        public void AddImportSource(IImportSourceCreateRequest request)
        {
            Host.AddImportSource(request);
        }

    }
}
