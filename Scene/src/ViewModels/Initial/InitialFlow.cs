/*
 * Drives the first-run screens by holding one active child flow at a time in _current and swapping
 * it as each child reports back through its host interface. Start picks the first child from
 * SceneConstants.InitialFlow. After that, the activation code screen leads to the install request
 * screen, which leads to the QR code screen, and the QR code screen's back action returns to the
 * install request screen. Each swap starts the new child and hands its view to Host.ReplaceView.
 * The old child is cleaned up only in that call's completion callback. The device token is kept
 * here, and the QR code flow reads and writes it.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Values;
using Scene.Mvvm.Flow;
using Scene.ViewModels.Initial.ActivationCode;
using Scene.ViewModels.Initial.Login;
using Scene.ViewModels.Initial.RequestInstall;
using Scene.ViewModels.Initial.ShowQrCode;
using Scene.Runtime;
using System.Windows;

namespace Scene.ViewModels.Initial
{
    public class InitialFlow : FlowBase<InitialFlow.IHost>,
        ActivationCodeFlow.IHost,
        LoginFlow.IHost,
        RequestInstallFlow.IHost,
        ShowQrCodeFlow.IHost
    {
        public InitialFlow(IHost host)
            : base(host)
        {
        }

        public interface IHost : IFlowHost
        {
            void ReplaceView(UIElement view, Action completed);
            void OnAuthSucceeded();
        }

        #region Member variables

        /// <summary>
        /// The child flow whose view is on screen. It is null until Start runs, so Attach, Detach
        /// and Dump must not be called before Start.
        /// </summary>
        private IInitialFlow _current;

        #endregion

        /// <summary>
        /// Shared with the children: RequestInstallFlow is told whether it is set, and
        /// ShowQrCodeFlow reads and writes it through its host's DeviceToken.
        /// </summary>
        public DeviceAuthToken DeviceToken { get; set; }

        public UIElement Start()
        {
            // Start may run only once; a second call throws because a child already exists.
            if (_current != null)
                throw new InvalidOperationException("started");

            // The first screen follows SceneConstants.InitialFlow.
            switch (SceneConstants.InitialFlow)
            {
                case InitialFlowType.ActivationCode_QrCode:
                    _current = new ActivationCodeFlow(this);
                    break;
                case InitialFlowType.Login:
                    _current = new LoginFlow(this);
                    break;
                // Any other flow type, including values not listed here, starts at the install
                // request screen.
                default:
                    _current = new RequestInstallFlow(this, DeviceToken != null);
                    break;
            }
            return _current.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // Cleans up the active child before the base disposes; the result is stored back in
            // _current.
            _current = RxTypeUtil.CleanUp(_current);
            base.Dispose(disposing);
        }

        public override void Attach()
        {
            _current.Attach();
        }

        public override void Detach()
        {
            _current.Detach();
        }

        public override void Dump(TextWriter w, string indent)
        {
            DumpFlow(w, Name, indent);
            DumpScene(w, _current, true, indent + "\t");
        }

        /// <summary>
        /// Replaces the active child with a new install request flow. The outgoing flow, cur, stays
        /// alive until the host reports that the view swap is done.
        /// </summary>
        private void beginRequestInstall(IInitialFlow cur)
        {
            _current = new RequestInstallFlow(this, DeviceToken != null);

            var v = _current.Start();
            Host.ReplaceView(v, () =>
            {
                RxTypeUtil.CleanUp(cur);
            });
        }

        private void beginShowQrCode(IInitialFlow cur)
        {
            _current = new ShowQrCodeFlow(this);
            var v = _current.Start();
            Host.ReplaceView(v, () =>
            {
                RxTypeUtil.CleanUp(cur);
            });
        }

        #region ActivationCodeFlow methods

        void ActivationCodeFlow.IHost.OnFinished()
        {
            var cur = _current as ActivationCodeFlow;
            // Ignores the call unless the activation code flow is still the active child, so a
            // late callback from a replaced flow changes nothing.
            if (cur == null) return;

            beginRequestInstall(cur);
        }

        #endregion

        #region RequestInstallFlow methods

        void RequestInstallFlow.IHost.OnFinished()
        {
            // Passes no token, so DeviceToken keeps its previous value when the QR code screen
            // opens.
            endRequestInstall(null);
        }

        private void endRequestInstall(DeviceAuthToken token)
        {
            var cur = _current as RequestInstallFlow;
            if (cur == null) return;

            // A non-null token overwrites the shared one; null leaves it unchanged.
            if (token != null)
            {
                DeviceToken = token;
            }
            beginShowQrCode(cur);
        }

        #endregion

        #region ShowQrCodeFlow methods

        void ShowQrCodeFlow.IHost.OnBack()
        {
            var cur = _current as ShowQrCodeFlow;
            if (cur == null) return;

            beginRequestInstall(cur);
        }

        /// <summary>
        /// Finishing the QR code screen and a successful login both end the initial flow the same
        /// way, through Host.OnAuthSucceeded.
        /// </summary>
        void ShowQrCodeFlow.IHost.OnFinished()
        {
            Host.OnAuthSucceeded();
        }

        #endregion

        #region LoginFlow methods

        void LoginFlow.IHost.OnLoginSucceeded()
        {
            Host.OnAuthSucceeded();
        }

        #endregion
    }
}
