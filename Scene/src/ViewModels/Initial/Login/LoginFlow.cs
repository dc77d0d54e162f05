/*
 * Flow for the login page that also owns the new-account popup. Start creates and attaches the
 * login controller once. The flow then hosts that controller, reporting login success upward and
 * opening the popup on request. The popup lives in a nested popup flow that hosts the new-account
 * flow, closes its view when that flow finishes, and on stop tells the owner to drop its reference
 * so the popup can be opened again. Dump writes the login page and, while it is shown, the popup.
 */
using System;
using System.IO;
using System.Windows;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.ViewModels.Initial.Login.AboutNewAccount;

namespace Scene.ViewModels.Initial.Login
{
    // ログインページのフロー
    public class LoginFlow : FlowBase<LoginFlow.IHost>, LoginController.IHost, IInitialFlow
    {
        private LoginController _login;
        private AboutNewAccountPopupFlow _aboutNewAccount;

        public LoginFlow(IHost host)
            : base(host)
        {
        }

        public UIElement Start()
        {
            // A second Start would replace a live controller, so it is refused.
            if (_login != null)
            {
                throw new InvalidOperationException("started");
            }

            _login = new LoginController(this);
            _login.Attach();

            return _login.View;
        }

        protected override void Dispose(bool disposing)
        {
            // The helper's result is stored back in the field before the base disposal runs.
            _login = RxTypeUtil.CleanUp(_login);

            // 親クラスの処理
            base.Dispose(disposing);
        }

        public override void Attach()
        {
            _login.Attach();
        }

        public override void Detach()
        {
            _login.Detach();
        }

        public override void Dump(TextWriter w, string indent)
        {
            // フローのダンプ
            DumpFlow(w, Name, indent);

            // ページのダンプ
            DumpScene(w, _login, true, indent + "\t");

            if (_aboutNewAccount != null)
            {
                _aboutNewAccount.Dump(w, indent + "\t");
            }
        }

        public void OnLoginSucceeded()
        {
            Host.OnLoginSucceeded();
        }

        public virtual void ShowAboutNewAccount()
        {
            // While a popup is already tracked, further requests are ignored, so repeated clicks
            // show only one.
            if (_aboutNewAccount != null)
            {
                return;
            }

            _aboutNewAccount = new AboutNewAccountPopupFlow(this);
            _aboutNewAccount.Start();
        }

        private void onConfirmUpdateHidden(AboutNewAccountPopupFlow value)
        {
            // Only the popup currently tracked is cleared, so a stop notice from an older instance
            // cannot drop a newer one.
            if (_aboutNewAccount == value)
            {
                _aboutNewAccount = null;
            }
        }

        private class AboutNewAccountPopupFlow : PopupFlowBase<AboutNewAccountFlow>, AboutNewAccountFlow.IHost
        {
            private readonly LoginFlow _owner;

            public AboutNewAccountPopupFlow(LoginFlow owner)
                : base(owner.Host, false)
            {
                _owner = owner;
            }

            protected override AboutNewAccountFlow StartFlow(out UIElement view)
            {
                var flow = new AboutNewAccountFlow(this);
                view = flow.Start();
                return flow;
            }

            protected override void OnStopped(AboutNewAccountFlow flow)
            {
                _owner.onConfirmUpdateHidden(this);
            }

            void AboutNewAccountFlow.IHost.OnFinished()
            {
                // When the new-account flow reports it is finished, the popup view is removed with
                // no transition.
                PopView(ViewTransition.None, null);
            }
        }

        public new interface IHost : IFlowHost
        {
            void OnLoginSucceeded();
        }
    }
}
