/*
 * Flow that hosts the new-account popup page. Start creates and attaches the controller and
 * returns its view, and the flow then serves as that controller's host, forwarding completion
 * upward. Attach, Detach and Dump delegate to the controller and so need Start to have run first,
 * since the controller field is null until then.
 */
using System.IO;
using System.Windows;
using Zalritia.Common.Util;
using Scene.Mvvm.Flow;

namespace Scene.ViewModels.Initial.Login.AboutNewAccount
{
    // 新規アカウント発行ページのフロー
    public class AboutNewAccountFlow : FlowBase<AboutNewAccountFlow.IHost>, AboutNewAccountController.IHost
    {
        private AboutNewAccountController _controller;

        public AboutNewAccountFlow(IHost host)
            : base(host)
        {
        }

        public UIElement Start()
        {
            _controller = new AboutNewAccountController(this);
            _controller.Attach();
            return _controller.View;
        }

        public void OnFinished()
        {
            Host.OnFinished();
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
            // フローのダンプ
            DumpFlow(w, Name, indent);

            // ページのダンプ
            DumpScene(w, _controller, true, indent + "\t");
        }

        public new interface IHost : IFlowHost
        {
            void OnFinished();
        }
    }
}
