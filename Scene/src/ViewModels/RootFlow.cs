/*
 * Chooses and swaps the application's top-level screen between an initial flow and a main flow,
 * and keeps the active one in Current. StartMain picks the first screen from the account's
 * registration status. OnAuthSucceeded moves from initial to main, and OnLogout moves back again.
 * Each hands the outgoing flow to the container's completion callback for cleanup. The window is
 * resizable only while the main flow is shown. The internal command methods forward to the main
 * flow, and they return false when another flow is current.
 */
using System;
using System.Windows;
using Zalritia.Common.Util;
using Scene.Model;
using Scene.Mvvm;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.ViewModels.Initial;
using Scene.ViewModels.ConfirmUpdate;
using Scene.ViewModels.Main;
using Scene.Views;
using Scene.Views.Initial;

namespace Scene.ViewModels {

    public class RootFlow : SingleSceneFlowBase<RootFlow.IHost, IScene>, MainFlow.IHost, InitialFlow.IHost {

        // view

        public interface IHost : IFlowHost {
            IRootViewContainer ViewContainer { get; }
            bool IsResizable { get; set; }
        }

        // ctor
        public RootFlow(IHost host)
            : base(host) {
        }

        public override UIElement Start() {
            // Callers must use StartMain instead, which puts the view into the host container
            // itself rather than returning it.
            throw new InvalidOperationException("use StartMain");
        }

        public void StartMain() {
            // StartMain may run only once; a second call throws because Current is already set.
            if(Current != null) {
                throw new InvalidOperationException("started");
            }

            if (Model.Account.Status.IsRegistered()) {
                // 認証済なのでMainFlowを開始
                var viewVM = new MainFlow(this);
                var view = viewVM.Start();
                // On first display there is no transition and no completion callback, because
                // there is no earlier screen to clean up.
                Host.ViewContainer.Replace(view, ViewTransition.None, null);
                Current = viewVM;
            }
            else {
                // Accounts that are not registered start at the initial flow with no transition.
                showInitial(ViewTransition.None, null);
            }
        }

        private void showInitial(ViewTransition transition, IScene toDispose) {
            Host.IsResizable = false;
            var viewVM = new InitialFlow(this);
            // Current is set before Start runs. That way ReplaceView, which refuses calls unless
            // Current is an InitialFlow, accepts any call made while the flow is starting.
            Current = viewVM;
            var view = viewVM.Start();
            // The outgoing flow is cleaned up only once the container reports that the replacement
            // is done.
            Host.ViewContainer.Replace(view, transition, () => {
                toDispose.CleanUp();
            });
        }

        private void showMain(IFlow current) {
            var viewVM = new MainFlow(this);
            var view = viewVM.Start();
            Host.IsResizable = true;
            // The view fades in only when there is a previous flow. When current is null, there is
            // no transition and the cleanup step is skipped.
            Host.ViewContainer.Replace(view, current == null ? ViewTransition.None : ViewTransition.FadeIn, () => {
                if (current != null) {
                    current.CleanUp();
                }
            });
            Current = viewVM;
        }

        /// <summary>
        /// Lets the initial flow swap its own sub-screens with a fade. A call that arrives after
        /// the main flow has taken over is logged and dropped.
        /// </summary>
        void InitialFlow.IHost.ReplaceView(UIElement view, Action completed) {
            if (!(Current is InitialFlow)) {
                Log.Warn("Current is not Initial.{}", Current);
                return;
            }

            Host.ViewContainer.Replace(view, ViewTransition.FadeIn, completed);
        }

        public void OnAuthSucceeded() {
            // A successful authentication counts only while the initial flow is current. For
            // example, a second report that arrives after main is already shown is logged and
            // ignored.
            var current = Current as InitialFlow;
            if (current == null) {
                Log.Warn("Current is not Initial.{}", Current);
                return;
            }

            showMain(current);
        }

        public void OnLogout() {
            // Logout mirrors OnAuthSucceeded: it is honoured only from the main flow, fades back
            // to initial, and cleans up the main flow after the transition.
            var current = Current as MainFlow;
            if(current == null) {
                Log.Warn("Current is not Main.{}", Current);
                return;
            }

            showInitial(ViewTransition.FadeIn, current);
        }

        /// <summary>
        /// Returns false without doing anything when the main flow is not current. Every command
        /// method below follows the same pattern.
        /// </summary>
        internal bool ShowSettings() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.ShowSettings();
            return true;
        }

        internal bool ShowAbout() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.ShowAbout();
            return true;
        }

        internal bool StartReauth() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.StartReauth();
            return true;
        }

        internal bool StartDeleteClient() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.StartDeleteClient();
            return true;
        }

        internal bool StartDeleteAccount() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.StartDeleteAccount();
            return true;
        }

        internal bool ShowConfirmUpdate() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.ShowConfirmUpdate();
            return true;
        }

        internal bool ShowClientObsolete() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.ShowClientObsolete();
            return true;
        }

        internal bool AlertQuotaExceeded() {
            var current = Current as MainFlow;
            if (current == null) {
                return false;
            }

            current.AlertQuotaExceeded();
            return true;
        }
    }
}
