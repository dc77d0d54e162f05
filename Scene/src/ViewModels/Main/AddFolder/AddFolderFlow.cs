/*
 * Flow around one AddFolderController. The constructor stores the scan folders, and Start builds
 * and attaches the controller with them and returns its view. The controller's finish and import
 * source calls are passed on to the flow's host. Start must run before Attach, Detach or Dump,
 * since these use the controller it creates.
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Model.Values.Requests;
using Scene.Mvvm.Flow;
using Scene.Runtime;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Windows;

namespace Scene.ViewModels.Main.AddFolder
{
    public class AddFolderFlow : FlowBase<AddFolderFlow.IHost>,
        AddFolderController.IHost
    {
        public AddFolderFlow(IHost host, IList<IScanFolder> folders)
            : base(host)
        {
            _folders = folders;
        }

        public interface IHost : IFlowHost
        {
            void OnFinished();
            void AddImportSource(IImportSourceCreateRequest request);
        }

        public UIElement Start()
        {
            _controller = new AddFolderController(this, _folders);
            _controller.Attach();
            return _controller.View;
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        public void AddImportSource(IImportSourceCreateRequest request)
        {
            Host.AddImportSource(request);
        }

        #region Fields

        /// <summary>
        /// Kept only for Start, which gives the list to the controller it creates.
        /// </summary>
        private IList<IScanFolder> _folders;

        private AddFolderController _controller;

        #endregion

        #region Infrastructures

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
