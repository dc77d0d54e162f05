/*
 * Controller for the confirmation dialog shown before a folder is added. It pairs a task dialog
 * popup with AddFolderConfirmViewModel and takes the client and the finish call from its host. It
 * also stores the user's choice about being warned again in user settings.
 */
using Zalritia.Common.Logging;
using Scene.Model.UI;
using Scene.Model.Values.Requests;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Runtime;
using Scene.Views.Popup;
using System;

namespace Scene.ViewModels.Main.AddFolderConfirm
{
    public class AddFolderConfirmController : ViewController<AddFolderConfirmViewModel, AddFolderConfirmController.IHost>,
        TaskDialogPopup.IHost,
        AddFolderConfirmViewModel.IHost
    {
        public AddFolderConfirmController(IHost host, IImportSourceCreateRequest request)
            : base(host)
        {
            var view = new TaskDialogPopup(this);
            var vm = new AddFolderConfirmViewModel(this, request);

            Initialize(view, vm);
        }

        public interface IHost : IViewControllerHost
        {
            IUILocalClient ThisClient { get; }
            void OnFinished();
        }

        public virtual void OnFinished()
        {
            Host.OnFinished();
        }

        public IUILocalClient ThisClient
        {
            get { return Host.ThisClient; }
        }

        public bool IsWarnFolderAdd
        {
            get
            {
                // Read from the current user settings on every access; nothing is cached here.
                return Scene.Runtime.UserSettings.IsWarnFolderAdd(UserSettings);
            }
            set
            {
                try
                {
                    Scene.Runtime.UserSettings.SetWarnFolderAdd(UserSettings, value);
                }
                catch (Exception e)
                {
                    Log.Warn(e, "WarnFolderAdd save failed");
                }
            }
        }

    }
}
