/*
 * Wraps the update-confirmation controller in a flow. Start creates and attaches the controller
 * and returns its view for the caller to show. Attach, Detach and Dump all hand their work to that
 * controller, so Start must run before any of them.
 */
using System.IO;
using System.Windows;
using Zalritia.Common;
using Scene.Mvvm.Flow;

namespace Scene.ViewModels.ConfirmUpdate {
    public class ConfirmUpdateFlow : FlowBase<ConfirmUpdateFlow.IHost>, ConfirmUpdateController.IHost {

        /// <summary>
        /// This stays null until Start runs.
        /// </summary>
        private ConfirmUpdateController _controller;

        // view

        public interface IHost : IFlowHost {
            void OnFinished();
        }

        // constructor

        public ConfirmUpdateFlow(IHost host)
            : base(host) {
        }

        public UIElement Start() {
            _controller = new ConfirmUpdateController(this);
            _controller.Attach();
            return _controller.View;
        }

        public void OnFinished() {
            Host.OnFinished();
        }

        public override void Attach() {
            _controller.Attach();
        }

        public override void Detach() {
            _controller.Detach();
        }

        public override void Dump(TextWriter w, string indent) {
            DumpFlow(w, Name, indent);
            // The controller's scene is dumped one tab deeper than the flow line, so it shows up
            // nested under the flow.
            DumpScene(w, _controller, true, indent + "\t");
        }
    }
}
