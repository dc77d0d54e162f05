/*
 * Runs the set-folder-path step as a flow: Start creates the controller, attaches it and returns
 * its view, and afterwards Attach, Detach and Dump act on that controller. Source and OnFinished
 * are relayed between the controller and this flow's host.
 */
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using System.IO;
using System.Windows;

namespace Scene.ViewModels.Main.SetFolderPath
{
    public class SetFolderPathFlow : FlowBase<SetFolderPathFlow.IHost>, SetFolderPathController.IHost
    {
        private readonly IScanFolderCollection _folders;

        private SetFolderPathController _controller;

        public SetFolderPathFlow(IHost host, IScanFolderCollection folders) : base(host) { _folders = folders; }

        /// <summary>
        /// Must run before Attach, Detach or Dump, which all use _controller and would throw while
        /// it is null.
        /// </summary>
        public UIElement Start()
        {
            _controller = new SetFolderPathController(this, _folders);
            _controller.Attach();
            return _controller.View;
        }

        public IUIImportSource Source
        {
            get { return Host.Source; }
        }

        public void OnFinished(bool succeeded)
        {
            Host.OnFinished(succeeded);
        }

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
            // The controller is written one tab deeper than the flow's own line.
            base.DumpScene(w, _controller, active: true, indent: indent + "\t");
        }

        public new interface IHost : IFlowHost
        {
            void OnFinished(bool succeeded);

            IUIImportSource Source { get; }
        }
    }
}
