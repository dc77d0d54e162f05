/*
 * Flow that hosts the activation-code page. Start creates the controller, attaches it and returns
 * its view for display. The flow then acts as that controller's host and forwards page completion
 * to its own host. Attach, Detach and Dump all delegate to the controller, so they rely on Start
 * having run first, because the controller field is set only there.
 */
using System.IO;
using System.Windows;
using Zalritia.Common.Util;
using Scene.Mvvm.Flow;
using Scene.ViewModels.Initial.Login.AboutNewAccount;

namespace Scene.ViewModels.Initial.ActivationCode
{
    // アクティベーションコードページのフロー
    public class ActivationCodeFlow : FlowBase<ActivationCodeFlow.IHost>, ActivationCodeController.IHost, IInitialFlow
    {
        private ActivationCodeController _controller;

        public ActivationCodeFlow(IHost host)
            : base(host)
        {
        }

        public UIElement Start()
        {
            _controller = new ActivationCodeController(this);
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
