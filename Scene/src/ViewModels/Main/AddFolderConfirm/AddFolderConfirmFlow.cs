/*
 * Flow around one AddFolderConfirmController. Start builds and attaches it for the given create
 * request, copies the view model's title to the host and returns the view. Finishing is passed to
 * the host, and the client comes from the shared Model.
 */
using Zalritia.Common;
using Scene.Model.UI;
using Scene.Model.Values.Requests;
using Scene.Mvvm.Flow;
using System.Diagnostics.Contracts;
using System.IO;
using System.Windows;

namespace Scene.ViewModels.Main.AddFolderConfirm
{
    public class AddFolderConfirmFlow : FlowBase<AddFolderConfirmFlow.IHost>,
        AddFolderConfirmController.IHost
    {
        private AddFolderConfirmController _controller;

        public AddFolderConfirmFlow(IHost host)
            : base(host)
        {
        }

        public interface IHost : IFlowHost
        {
            string Title { set; }
            void OnFinished();
        }

        public UIElement Start(IImportSourceCreateRequest request)
        {
            _controller = new AddFolderConfirmController(this, request);
            _controller.Attach();
            // The title is read after the controller is built, when the view model's constructor
            // has already set it.
            Host.Title = _controller.ViewModel.Title;
            return _controller.View;
        }

        public virtual void OnFinished()
        {
            Host.OnFinished();
        }

        public IUILocalClient ThisClient
        {
            get { return Model.ThisClient; }
        }

        #region Infrastructures

        /// <summary>
        /// Start must run first; until then _controller is null.
        /// </summary>
        public override void Attach()
        {
            _controller.Attach();
        }

        public override void Detach()
        {
            _controller.Detach();
        }

        public override void Dump(TextWriter w, string indent)
        {
            DumpFlow(w, Name, indent);
            DumpScene(w, _controller, true, indent + "\t");
        }

        #endregion

    }
}
