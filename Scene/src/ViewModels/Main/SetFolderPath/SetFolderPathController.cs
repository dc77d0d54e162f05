/*
 * Ties the set-folder-path view and its view model together: both get this controller as their
 * host, and it passes Source and OnFinished on to its own host while serving Client and LocalSite
 * from its Model. It also asks the user, through a yes/no warning box, whether to force a path
 * change.
 */
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Views.Main.SetFolderPath;
using System.Windows;

namespace Scene.ViewModels.Main.SetFolderPath
{
    public class SetFolderPathController : ViewController<SetFolderPathViewModel, SetFolderPathController.IHost>,
            SetFolderPathControl.IHost, SetFolderPathViewModel.IHost
    {
        /// <summary>
        /// The base constructor runs first, which matters because the view model's constructor
        /// reads Source through this controller's Host.
        /// </summary>
        public SetFolderPathController(IHost host, Model.Site.IScanFolderCollection folders)
            : base(host)
        {
            var view = new SetFolderPathControl(this);
            var model = new SetFolderPathViewModel(this, folders);
            Initialize(view, model);
        }

        public void OnFinished(bool succeeded)
        {
            Host.OnFinished(succeeded);
        }

        public IUIImportSource Source
        {
            get { return Host.Source; }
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
        /// Yes completes with true, No with false, and any other box result cancels; the source's
        /// caption is formatted into the warning text.
        /// </summary>
        public Zalritia.Common.IRxAsyncOperation<bool> ConfirmForceSetPath(IUIImportSource source)
        {
            var retOp = new Zalritia.Common.Async.DelegatingAsyncOperation<bool>();
            ViewService.ShowMessageBoxYesNo(res =>
            {
                switch (res)
                {
                    case MessageBoxResult.Yes:
                        retOp.Succeeded(true);
                        break;
                    case MessageBoxResult.No:
                        retOp.Succeeded(false);
                        break;
                    default:
                        retOp.Canceled();
                        break;
                }
            }, Resources.UITexts.SetFolderPath_ConfirmMessageFormat.SafeFormat(source.Caption), Resources.UITexts.Caption_Warning, Mvvm.View.AlertDialogIcon.Warning, MessageBoxResult.No);

            return retOp;
        }

        public interface IHost : IViewControllerHost
        {
            IUIImportSource Source { get; }
            void OnFinished(bool succeeded);
        }
    }
}
