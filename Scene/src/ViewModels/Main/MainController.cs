/*
 * Connects the main window's view and view model to an outer host. Most members forward straight
 * to that host: account, client, site, settings, folder-add and import-source requests. The alert
 * and dialog methods use ViewService to ask the user, then act through view model commands or host
 * calls. BeginShowError picks one reaction from an import source's status. BeginSynchronize asks
 * the user to confirm when the source's site status isn't Normal, and on OK chains two async
 * operations, synchronizing only if both succeed.
 */
namespace Scene.ViewModels.Main {
    using Zalritia.Common;
    using Zalritia.Common.Util;
    using Scene.Model.Site;
    using Scene.Model.UI;
    using Scene.Model.Values;
    using Scene.Model.Values.Requests;
    using Scene.Mvvm.Flow;
    using Scene.Mvvm.View;
    using Scene.Resources;
    using Scene.Views.Main;
    using System.Collections.Generic;
    using System.Windows;

    public class MainController
        : ViewController<MainViewModel, MainController.IHost>, MainViewModel.IHost, MainView.IHost, IViewHost,
            ImportSourceModel.IHost
    {
        public MainController(IHost host)
            : base(host)
        {

            // The view and view model both receive this controller as their host, so they are
            // created here before being handed to Initialize together.
            var mainView = new MainView(this);
            var mainViewModel = new MainViewModel(this);
            Initialize(mainView, mainViewModel);
        }

        public void ShowSettings() {
            Host.ShowSettings();
        }

        public IUILocalClient Client {
            get { return Host.Client; }
        }
        public IUIAccount Account {
            get { return Host.Account; }
        }
        public IUILocalSite LocalSite {
            get { return Host.LocalSite; }
        }
        public void StartFolderAdd(IList<IScanFolder> folders) {
            Host.StartFolderAdd(folders);
        }
        public void AddImportSource(IImportSourceCreateRequest request) {
            Host.AddImportSource(request);
        }

        /// <summary>
        /// Quota and obsolete-client alerts are left to the outer host.
        /// </summary>
        public void AlertQuotaExceeded() {
            Host.AlertQuotaExceeded();
        }
        /// <summary>
        /// The network alert is shown locally with an OK button only and no owner.
        /// </summary>
        public void AlertNetworkUnavailable() {
            ViewService.ShowMessageBoxOk(
                null,
                UITexts.NetworkUnavailableAlert_Message,
                UITexts.Caption_Error,
                AlertDialogIcon.Error);
        }
        public void AlertClientObsolete() {
            Host.ShowClientObsolete();
        }
        /// <summary>
        /// Shown locally as an error box with an OK button, like the network alert.
        /// </summary>
        public void AlertDragAndDrop() {
            ViewService.ShowMessageBoxOk(
                null,
                UITexts.DragAndDropAlert_Message,
                UITexts.Caption_Error,
                AlertDialogIcon.Error);
        }

        /// <summary>
        /// Returns this controller, which implements ImportSourceModel.IHost, so its explicitly
        /// implemented OpenFolder can be reached through this property.
        /// </summary>
        public ImportSourceModel.IHost ImportSourceModelHost {
            get { return this; }
        }
        /// <summary>
        /// An unauthorized state starts reauthentication through the host rather than showing a
        /// message.
        /// </summary>
        public void AlertUnauthorized() {
            Host.StartReauth();
        }
        void ImportSourceModel.IHost.OpenFolder(string path) {
            ViewService.OpenFolder(path);
        }

        /// <summary>
        /// Read from the model's server, not from the outer host.
        /// </summary>
        public bool IsNetworkAvailable {
            get { return Model.Server.IsNetworkAvailable; }
        }
        /// <summary>
        /// Three-button warning: Button1 deletes the source and Button2 re-points its folder path.
        /// Cancel, which is also the default result, and any other result do nothing.
        /// </summary>
        public void DeleteOrSetFolder(IUIImportSource source) {
            ViewService.ShowAlertDialog(
                result => {
                    switch (result) {
                        case AlertDialogResult.Button1: {
                            ViewModel.CommitDeleteSource.Execute(source);
                            break;
                        }
                        case AlertDialogResult.Button2: {
                            ViewModel.SetFolderPath.Execute(source);
                            break;
                        }
                    }
                },
                UITexts.DeleteOrSetFolder_Message,
                null,
                UITexts.DeleteOrSetFolder_Delete,
                UITexts.DeleteOrSetFolder_SetFolder,
                UITexts.Common_Cancel,
                AlertDialogIcon.Warning,
                AlertDialogResult.Canceled);
        }
        /// <summary>
        /// A source whose site status is Normal synchronizes at once. Otherwise the user is asked
        /// to confirm setting a new folder path. On OK, SetFolderPath runs asynchronously, and
        /// Synchronize runs only if both that command and the operation it yields succeed. Cancel,
        /// or a failure at either step, leaves the source unsynchronized.
        /// </summary>
        public void BeginSynchronize(IUIImportSource source) {
            if (source.SiteStatus == SiteStatus.Normal) {
                source.Synchronize();
                return;
            }
            ViewService.ShowMessageBoxOkCancel(
                result => {
                    // Any result other than OK, including the default when the box is dismissed,
                    // ends here.
                    if (result != MessageBoxResult.OK) {
                        return;
                    }
                    var op = ViewModel.SetFolderPath.ExecuteAsync(source);
                    op.Completed += () => {
                        if (op.Status != AsyncOperationStatus.Success) {
                            return;
                        }
                        // The command's result is the set-path popup's operation.
                        var setOp = (IRxAsyncOperation)op.Result;
                        // Synchronizing waits for this second operation, so it runs only after the
                        // set-path step itself has completed successfully.
                        setOp.Completed += () => {
                            if (setOp.Status == AsyncOperationStatus.Success) {
                                source.Synchronize();
                            }
                        };
                    };
                },
                RxStringUtil.SafeFormat(UITexts.SetFolderPath_MessageFormat, source.Caption),
                UITexts.Caption_Warning,
                AlertDialogIcon.Warning,
                MessageBoxResult.OK);
        }
        /// <summary>
        /// Returns the host's operation unchanged; the set-path command relies on it for the result
        /// cast in BeginSynchronize.
        /// </summary>
        public IRxAsyncOperation StartSetFolderPath(IUIImportSource source, IScanFolderCollection folders) {
            return Host.StartSetFolderPath(source, folders);
        }
        public void ShowImportSourceSettings(IUIImportSource source) {
            Host.ShowImportSourceSettings(source);
        }
        /// <summary>
        /// Asks for confirmation with Cancel as the default result; only OK commits deletion
        /// through the view model command.
        /// </summary>
        public void BeginDeleteSource(IUIImportSource source) {
            ViewService.ShowMessageBoxOkCancel(
                result => {
                    if (result == MessageBoxResult.OK) {
                        ViewModel.CommitDeleteSource.Execute(source);
                    }
                },
                string.Format(UITexts.DeleteSource_MessageFormat, source.Caption),
                UITexts.Main_DeleteSource,
                AlertDialogIcon.Warning,
                MessageBoxResult.Cancel);
        }

        /// <summary>
        /// Read from the host's client each time rather than cached.
        /// </summary>
        public bool IsSynchronizing {
            get { return Host.Client.IsSynchronizing; }
        }

        /// <summary>
        /// Maps the source's status to one reaction. Patch-required, quota and missing-directory
        /// statuses go to their alert methods, and Unsupported shows a generic error box. Any other
        /// status does nothing because alertMessage stays null.
        /// </summary>
        public void BeginShowError(IUIImportSource source) {
            string alertMessage = null;
            switch (source.Status) {
                case SourceStatus.ScanDirectoryUntraceable: {
                    // Reauth is started only when the account isn't authorized and the network is
                    // up. Every other combination, including an authorized account on a working
                    // network, shows the network alert.
                    if (!Account.IsAuthorized && IsNetworkAvailable) {
                        AlertUnauthorized();
                    }
                    else {
                        AlertNetworkUnavailable();
                    }
                    break;
                }
                case SourceStatus.LocalClientPatchRequired: {
                    AlertClientObsolete();
                    break;
                }
                case SourceStatus.LocalQuotaExceeded: {
                    AlertQuotaExceeded();
                    break;
                }
                case SourceStatus.ScanDirectoryMissing: {
                    DeleteOrSetFolder(source);
                    break;
                }
                case SourceStatus.Unsupported: {
                    alertMessage = UITexts.ImportSourceUnsupportedAlert_Message;
                    break;
                }
            }
            // Only the Unsupported case reaches here with a message; the other handled cases have
            // already shown their own dialogs.
            if (alertMessage != null) {
                ViewService.ShowMessageBoxOk(
                    null,
                    alertMessage,
                    UITexts.Caption_Error,
                    AlertDialogIcon.Error);
            }
        }

        /// <summary>
        /// Services the owner of this controller must supply; many MainController members forward
        /// to them one-for-one.
        /// </summary>
        public interface IHost : IViewControllerHost {
            IUIAccount Account { get; }
            IUILocalClient Client { get; }
            IUILocalSite LocalSite { get; }
            void ShowSettings();
            void StartFolderAdd(IList<IScanFolder> folders);
            void AddImportSource(IImportSourceCreateRequest request);
            IRxAsyncOperation StartSetFolderPath(IUIImportSource source, IScanFolderCollection folders);
            void ShowImportSourceSettings(IUIImportSource source);
            void ShowClientObsolete();
            void StartReauth();
            void AlertQuotaExceeded();
        }
    }
}
