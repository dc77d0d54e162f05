/*
 * Holds both the controller and the flow for the install-request page. The flow takes a
 * device-token flag at construction and keeps it read-only. The controller, which the flow creates
 * in Start and hosts, reads that flag through its host and hands it, with the local client, to the
 * view model. Completion travels from the view model to the controller, then to the flow and on to
 * the flow's host. Attach, Detach and Dump delegate to the controller and need Start first.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Commands;
using Scene.Mvvm.Flow;
using Scene.Mvvm.ViewModel;
using Scene.Runtime;
using System.IO;
using System.Windows;
using Scene.Resources;
using Scene.Views.Initial.RequestInstall;
using System.Linq.Expressions;
using Scene.Model;
using Scene.Model.Values;
using Scene.Model.Server;

namespace Scene.ViewModels.Initial.RequestInstall
{
    // インストールお願いコントローラ
    public class RequestInstallController : ViewController<RequestInstallViewModel, RequestInstallController.IHost>, RequestInstallView.IHost, RequestInstallViewModel.IHost
    {
        public RequestInstallController(IHost host)
            : base(host)
        {
            // インスタンスを作成する
            var view = new RequestInstallView(this);
            var viewModel = new RequestInstallViewModel(this);

            // 初期化する
            Initialize(view, viewModel);
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        public IUILocalClient Client
        {
            get { return Model.ThisClient; }
        }

        public bool IsDeviceTokenReady
        {
            // Read through the host on every access rather than cached, so it always matches the
            // flow's value.
            get { return Host.IsDeviceTokenReady; }
        }

        public new interface IHost : IViewControllerHost
        {
            void OnFinished();

            bool IsDeviceTokenReady { get; }
        }
    }


    // インストールお願いフロー
    public class RequestInstallFlow : FlowBase<RequestInstallFlow.IHost>, RequestInstallController.IHost, IInitialFlow
    {
        /// <summary>
        /// Set by Start and null until then.
        /// </summary>
        private RequestInstallController _controller;

        public RequestInstallFlow(IHost host, bool deviceTokenReady)
            : base(host)
        {
            // Fixed for the flow's lifetime; the private setter is used only here.
            IsDeviceTokenReady = deviceTokenReady;
        }

        public bool IsDeviceTokenReady { get; private set; }

        public UIElement Start()
        {
            _controller = new RequestInstallController(this);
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
            DumpFlow(w, Name, indent);

            DumpScene(w, _controller, true, indent + "\t");
        }

        public new interface IHost : IFlowHost
        {
            void OnFinished();
        }
    }
}
