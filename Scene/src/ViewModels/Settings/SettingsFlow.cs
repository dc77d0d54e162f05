/*
 * Runs the settings screen. SettingsController supplies the view model whose Type selects a page
 * and the container that page views go into. This flow keeps one sub-flow per SettingsType
 * (Account and Misc) and swaps the container's content when the type changes. Start must run once
 * first: Attach and Detach use _settings without checking it. Only the settings controller and the
 * current sub-flow are attached; a replaced sub-flow is detached when the fade finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Zalritia.Common.Util;
using Scene.Mvvm.Commands;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.ViewModels.Settings.Account;
using Scene.ViewModels.Settings.Misc;

namespace Scene.ViewModels.Settings
{
    public class SettingsFlow : FlowBase<SettingsFlow.IHost>, SettingsController.IHost, AccountSettingsFlow.IHost, MiscSettingsFlow.IHost
    {
        public interface IHost : IFlowHost
        {
            /// <summary>
            /// The container that the settings view is shown in.
            /// </summary>
            IViewContainer ViewContainer { get; }

            void Back();

            void ConfirmUpdate();
        }

        private SettingsController _settings = null;
        
        private ISettingsFlow _current = null;
        /// <summary>
        /// Keyed by SettingsType in enum order, which is also the order Dispose cleans the
        /// sub-flows up.
        /// </summary>
        private IDictionary<SettingsType, ISettingsFlow> _flows =
            new SortedDictionary<SettingsType, ISettingsFlow>();

        public SettingsFlow(IHost host)
            : base(host)
        {

        }

        public UIElement Start()
        {
            // A second Start throws.
            if (_settings != null)
                throw new InvalidOperationException("started");

            _settings = new SettingsController(this);
            _flows[SettingsType.Account] = new AccountSettingsFlow(this);
            _flows[SettingsType.Misc] = new MiscSettingsFlow(this);

            var vm = _settings.ViewModel;
            vm.Type = SettingsType.Account;
            _settings.Attach();
            // If setting Type already made the Account flow current, showFlow returns at its
            // reference check, so the page is never shown twice.
            showFlow(vm.Type);

            return _settings.View;
        }

        private void showFlow(SettingsType type)
        {
            // A type with no entry, such as Unknown, makes the indexer throw KeyNotFoundException.
            var flow = _flows[type];

            if (object.ReferenceEquals(flow, _current))
                return;

            var old = _current;
            _current = flow;

            // The new flow is attached at once. Both flows are blocked from input until the
            // transition completes.
            _current.Attach();
            _current.BlockInput();
            if (old != null)
                old.BlockInput();

            _settings.ViewContainer.Replace(
                _current.RootView,
                ViewTransition.FadeIn,
                () =>
                {
                    // Dispose nulls _current, so a transition that ends after disposal neither
                    // unblocks nor detaches anything. The callback uses the captured flow and old
                    // rather than _current, so each switch unblocks its own pair.
                    if (_current == null)
                        return;
                    flow.UnblockInput(false);
                    if (old != null)
                    {
                        old.UnblockInput(false);
                        // A quick switch back can make the old flow current again; it stays attached.
                        if (!object.ReferenceEquals(old, _current))
                            old.Detach();
                    }
                });
        }

        /// <summary>
        /// Controller requests are routed here: a type change switches the page, while Back and
        /// ViewContainer go to this flow's host.
        /// </summary>
        void SettingsController.IHost.OnTypeChanged(SettingsType type)
        {
            showFlow(type);
        }

        void SettingsController.IHost.Back()
        {
            Host.Back();
        }

        IViewContainer SettingsController.IHost.ViewContainer
        {
            get { return Host.ViewContainer; }
        }

        void MiscSettingsFlow.IHost.ConfirmUpdate()
        {
            Host.ConfirmUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            // _current is cleared first so a pending transition callback returns early. Each
            // sub-flow is cleaned up, then the controller, and CleanUp's result is assigned back
            // to _settings.
            _current = null;
            foreach (var c in _flows.Values)
            {
                c.CleanUp();
            }
            _flows.Clear();
            _settings = _settings.CleanUp();

            base.Dispose(disposing);
        }

        public override void Attach()
        {
            // Only the controller and the current sub-flow are attached or detached; inactive
            // sub-flows are left as they are.
            _settings.Attach();
            if (_current != null)
                _current.Attach();
        }

        public override void Detach()
        {
            _settings.Detach();
            if (_current != null)
                _current.Detach();
        }

        public override void Dump(System.IO.TextWriter w, string indent)
        {
            // Writes this flow, then the settings scene one tab deeper; sub-flows are not dumped.
            DumpFlow(w, Name, indent);

            DumpScene(w, _settings, true, indent + "\t");
        }
    }
}
