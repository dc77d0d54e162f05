/*
 * Wraps a single ShowQrCodeController: Start creates and attaches it and returns its view, and the
 * controller's back and finish calls are relayed to the host. The controller's Token maps to the
 * host's DeviceToken, so the token is stored in the host, not here.
 */
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Model.Values;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Runtime;
using Scene.Views.Initial.ShowQrCode;
using System.Diagnostics.Contracts;
using System.IO;
using System.Windows;

namespace Scene.ViewModels.Initial.ShowQrCode
{
    public class ShowQrCodeFlow : FlowBase<ShowQrCodeFlow.IHost>,
        ShowQrCodeController.IHost, IInitialFlow
    {
        public ShowQrCodeFlow(IHost host)
            : base(host)
        {
        }

        public interface IHost : IFlowHost
        {
            void OnBack();
            void OnFinished();
            DeviceAuthToken DeviceToken { get; set; }
        }

        private ShowQrCodeController _controller;

        public UIElement Start()
        {
            // Start must run before Attach, Detach or Dump, because all three use _controller.
            // Each call to Start builds a new controller and replaces the previous one.
            _controller = new ShowQrCodeController(this);
            // Attaching here, before the view is returned, lets the controller fetch a QR code
            // when no token is held yet.
            _controller.Attach();
            return _controller.View;
        }

        public DeviceAuthToken Token
        {
            get { return Host.DeviceToken; }
            set { Host.DeviceToken = value; }
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }

        public void OnBack()
        {
            Host.OnBack();
        }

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
