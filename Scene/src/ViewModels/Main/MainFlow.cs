/*
 * Runs the main window's flow: it builds the main controller, returns its view, and opens the
 * popups, message boxes and alerts that the controller, the menus or model events ask for. Each
 * popup is a nested wrapper that builds an inner flow, hands that flow's view to the popup base,
 * and pops the view when the inner flow finishes. When a wrapper stops, it reports back through an
 * identity-checked callback that clears the matching field. Client and account deletion go through
 * a message box, then a model delete operation and, on success, an application restart. Start must
 * run once before Attach or Detach, which both reach the controller it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Model.Values.Requests;
using Scene.Resources;
using Scene.ViewModels.Main.AddFolder;
using Scene.ViewModels.Main.AddFolderConfirm;
using Scene.ViewModels.Main.ImportSourceSettings;
using Scene.ViewModels.Main.SetFolderPath;
using Scene.ViewModels.Popup;
using Scene.ViewModels.Settings;
using Scene.Runtime;
using Scene.ViewModels.About;
using Scene.ViewModels.ConfirmUpdate;
using Scene.ViewModels.Reauth;

namespace Scene.ViewModels.Main
{
    /// <summary>
    /// Acts as the host of the main controller and as the owner of every popup wrapper below; the
    /// wrappers reach back into its private callbacks and its Model and ViewService.
    /// </summary>
    public class MainFlow : FlowBase<MainFlow.IHost>, MainController.IHost, IViewControllerHost
    {
        #region Views & Popup Flows
        /// <summary>
        /// Set only by Start; null until then, which is what Start checks to reject a second call.
        /// </summary>
        private MainController _main;
        private SettingsPopupFlow _settings;
        private AboutPopupFlow _about;
        private AddFolderPopupFlow _addFolder;
        private AddFolderConfirmPopupFlow _addFolderConfirm;
        private ImportSourceSettingsPopupFlow _importSourceSettings;
        private ReauthPopupFlow _reauth;
        private SetFolderPathPopupFlow _setNewPath;
        private ConfirmUpdatePopupFlow _confirmUpdate;
        private DeleteClientFlow _deleteClient;
        private DeleteAccountFlow _deleteAccount;
        private QuotaExceededAlertPresentor _quotaExceeded;

        public MainFlow(IHost host) : base(host)
        {
            
        }

        /// <summary>
        /// Releases the controller and the popup and alert wrappers. Each helper's result is
        /// written back into its field, so a later Dump or Detach acts on that value and not on the
        /// released object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _main = RxTypeUtil.CleanUp(_main);
            _settings = RxTypeUtil.CleanUp(_settings);
            _about = RxTypeUtil.CleanUp(_about);
            _addFolder = RxTypeUtil.CleanUp(_addFolder);
            _addFolderConfirm = RxTypeUtil.CleanUp(_addFolderConfirm);
            _importSourceSettings = RxTypeUtil.CleanUp(_importSourceSettings);
            _reauth = RxTypeUtil.CleanUp(_reauth);
            _setNewPath = RxTypeUtil.CleanUp(_setNewPath);
            _confirmUpdate = RxTypeUtil.CleanUp(_confirmUpdate);
            _quotaExceeded = RxTypeUtil.CleanUp(_quotaExceeded);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Throws InvalidOperationException if called twice. The controller is attached before its
        /// view is returned, so the caller gets a view that is already wired.
        /// </summary>
        public UIElement Start()
        {
            if (_main != null)
                throw new InvalidOperationException("started");

            _main = new MainController(this);
            _main.Attach();

            return _main.View;
        }

        /// <summary>
        /// Only reattaches the controller; popups released by Detach are not recreated. Calling
        /// this before Start throws, because _main is still null.
        /// </summary>
        public override void Attach()
        {
            _main.Attach();
        }

        /// <summary>
        /// Detaches the controller, then tears down every open popup so none is left over a
        /// detached main view. The two delete flows are cancelled instead of disposed, which goes
        /// through DeleteClientFlowBase.Cancel and stops a delete operation that is in progress.
        /// </summary>
        public override void Detach()
        {
            _main.Detach();

            _addFolder = RxTypeUtil.SafeDispose(_addFolder);
            _addFolderConfirm = RxTypeUtil.SafeDispose(_addFolderConfirm);
            _settings = RxTypeUtil.SafeDispose(_settings);
            _about = RxTypeUtil.SafeDispose(_about);
            _importSourceSettings = RxTypeUtil.SafeDispose(_importSourceSettings);
            _reauth = RxTypeUtil.SafeDispose(_reauth);
            _setNewPath = RxTypeUtil.SafeDispose(_setNewPath);
            _confirmUpdate = RxTypeUtil.SafeDispose(_confirmUpdate);
            _deleteClient = RxTypeUtil.SafeCancel(_deleteClient);
            _deleteAccount = RxTypeUtil.SafeCancel(_deleteAccount);
            _quotaExceeded = RxTypeUtil.CleanUp(_quotaExceeded);
        }

        /// <summary>
        /// Writes the flow name, then the main scene one tab deeper, then each open popup at that
        /// deeper indent. The quota alert has no Dump of its own, so only a fixed label is written,
        /// at the caller's indent.
        /// </summary>
        public override void Dump(TextWriter w, string indent)
        {
            DumpFlow(w, Name, indent);

            DumpScene(w, _main, true, indent + "\t");

            if (_settings != null)
                _settings.Dump(w, indent + "\t");
            if (_about != null)
                _about.Dump(w, indent + "\t");
            if (_addFolder != null)
                _addFolder.Dump(w, indent + "\t");
            if (_addFolderConfirm != null)
                _addFolderConfirm.Dump(w, indent + "\t");
            if (_importSourceSettings != null)
                _importSourceSettings.Dump(w, indent + "\t");
            if (_reauth != null)
                _reauth.Dump(w, indent + "\t");
            if (_setNewPath != null)
                _setNewPath.Dump(w, indent + "\t");
            if (_confirmUpdate != null)
                _confirmUpdate.Dump(w, indent + "\t");
            if (_quotaExceeded != null)
            {
                w.Write(indent);
                w.Write("QuotaExceeded");
                w.WriteLine();
            }
        }

        /// <summary>
        /// Account, Client and LocalSite pass straight through to the shared Model.
        /// </summary>
        public IUIAccount Account
        {
            get { return Model.Account; }
        }

        public IUILocalClient Client
        {
            get { return Model.ThisClient; }
        }

        public IUILocalSite LocalSite
        {
            get { return Model.LocalSite; }
        }

        /// <summary>
        /// Has no already-open check: a second call replaces the field. When the older popup later
        /// stops, onAddFolderHidden ignores it, because it is no longer the current instance.
        /// </summary>
        public void StartFolderAdd(IList<IScanFolder> folders)
        {
            _addFolder = new AddFolderPopupFlow(this, folders);
            _addFolder.Start();
        }

        /// <summary>
        /// Called when the add import source popup is hidden.
        /// </summary>
        /// <param name="settings">Popup.</param>
        private void onAddFolderHidden(AddFolderPopupFlow settings)
        {
            // Identity check: a popup replaced by a newer one may stop later, and must not clear
            // the reference to its successor.
            if (_addFolder != settings)
                return;
            _addFolder = null;
        }

        /// <summary>
        /// Returns the operation that the wrapper's StartFlow creates during Start. The operation
        /// succeeds when the inner flow reports success and is cancelled when the popup stops. Like
        /// StartFolderAdd, this replaces any open instance without a check.
        /// </summary>
        public IRxAsyncOperation StartSetFolderPath(IUIImportSource source, IScanFolderCollection folders)
        {
            _setNewPath = new SetFolderPathPopupFlow(this, source, folders);
            _setNewPath.Start();

            return _setNewPath.Operation;
        }

        /// <summary>
        /// Called when the new path popup is hidden.
        /// </summary>
        /// <param name="popup">Popup.</param>
        private void onSetFolderPathHidden(SetFolderPathPopupFlow popup)
        {
            if (_setNewPath != popup)
                return;
            _setNewPath = null;
        }

        /// <summary>
        /// A read-only request first shows an OK/Cancel warning. Only OK continues to
        /// addImportSourceImpl; any other result drops the request. The early return keeps the
        /// request from being added while the warning is still open.
        /// </summary>
        public void AddImportSource(IImportSourceCreateRequest request)
        {
            if (request.IsReadOnly)
            {
                ViewService.ShowMessageBoxOkCancel(
                    (MessageBoxResult res) =>
                    {
                        if (res == MessageBoxResult.OK)
                            addImportSourceImpl(request);
                    },
                    UITexts.AddFolder_ReadOnlyWarning,
                    UITexts.Caption_Warning,
                    AlertDialogIcon.Warning,
                    MessageBoxResult.Cancel);
                return;
            }

            addImportSourceImpl(request);
        }

        /// <summary>
        /// When the user setting asks for a warning, the confirm popup gets the request and nothing
        /// is executed here. Otherwise the controller's view model command adds the source at once.
        /// </summary>
        private void addImportSourceImpl(IImportSourceCreateRequest request)
        {
            // For example, with the warning setting on, a writable request opens the confirm
            // popup. With it off, the same request goes straight to AddImportSourceToModel.
            if (UserSettings.IsWarnFolderAdd())
            {
                _addFolderConfirm = new AddFolderConfirmPopupFlow(this, request);
                _addFolderConfirm.Start();
                return;
            }

            _main.ViewModel.AddImportSourceToModel.Execute(request);
        }

        private void onAddFolderConfirmHidden(AddFolderConfirmPopupFlow settings)
        {
            if (_addFolderConfirm != settings)
                return;
            _addFolderConfirm = null;
        }

        /// <summary>
        /// Opens a fresh settings popup for the given source each time and replaces any earlier
        /// reference without a check.
        /// </summary>
        public void ShowImportSourceSettings(IUIImportSource source)
        {
            _importSourceSettings = new ImportSourceSettingsPopupFlow(this, source);
            _importSourceSettings.Start();
        }

        /// <summary>
        /// Called when the settings popup is hidden.
        /// </summary>
        /// <param name="settings">Popup.</param>
        private void onImportSourceSettingsHidden(ImportSourceSettingsPopupFlow settings)
        {
            if (_importSourceSettings != settings)
                return;
            _importSourceSettings = null;
        }

        /// <summary>
        /// Called when the application menu / system menu / dock menu requests displaying settings.
        /// </summary>
        public virtual void ShowSettings()
        {
            if (_settings != null)
                return;

            _settings = new SettingsPopupFlow(this);
            _settings.Start();
        }

        /// <summary>
        /// Called when the settings popup is hidden.
        /// </summary>
        /// <param name="settings">Popup.</param>
        private void onSettingsHidden(SettingsPopupFlow settings)
        {
            // After the current settings popup closes, the account is reloaded so the main view
            // reflects any change made in settings. The reload is skipped once the model reports
            // shutdown.
            if (_settings != settings)
                return;
            _settings = null;

            if (!Model.IsShutdown)
                Model.Account.Reload();
        }

        /// <summary>
        /// Called when the application menu / system menu / dock menu requests displaying about.
        /// </summary>
        public virtual void ShowAbout()
        {
            if (_about != null)
                return;

            _about = new AboutPopupFlow(this);
            _about.Start();
        }

        /// <summary>
        /// Called when the about popup is hidden.
        /// </summary>
        /// <param name="flow">Popup.</param>
        private void onAboutHidden(AboutPopupFlow flow)
        {
            if (_about != flow)
                return;
            _about = null;
        }

        /// <summary>
        /// Called when unauthorized error detected.
        /// </summary>
        public virtual void StartReauth()
        {
            if (_reauth != null)
                return;
            
            _reauth = new ReauthPopupFlow(this);
            _reauth.Start();
        }

        /// <summary>
        /// Called when the reauth popup is hidden.
        /// </summary>
        /// <param name="reauth">Reauth Popup.</param>
        private void onReauthHidden(ReauthPopupFlow reauth)
        {
            if (_reauth != reauth)
                return;
            _reauth = null;
        }

        /// <summary>
        /// Called when there is new version.
        /// </summary>
        public virtual void ShowConfirmUpdate()
        {
            if (_confirmUpdate != null)
                return;

            _confirmUpdate = new ConfirmUpdatePopupFlow(this);
            _confirmUpdate.Start();
        }

        /// <summary>
        /// Called when the confirm update popup is hidden.
        /// </summary>
        /// <param name="value">Popup.</param>
        private void onConfirmUpdateHidden(ConfirmUpdatePopupFlow value)
        {
            if (_confirmUpdate != value)
                return;
            _confirmUpdate = null;
        }

        /// <summary>
        /// Is not tracked in a field and has no guard, so each call shows another message box. OK
        /// opens the predefined app update URL.
        /// </summary>
        public virtual void ShowClientObsolete()
        {
            ViewService.ShowMessageBoxOk((MessageBoxResult res) =>
            {
                if (res == MessageBoxResult.OK)
                    ViewService.OpenUrl(PredefinedUrls.AppUpdate);
            }, UITexts.ClientObsolete_Message, UITexts.Caption_Error, AlertDialogIcon.Error);
        }

        /// <summary>
        /// Guarded while a delete client flow is pending. The field stays set until the flow's
        /// OnCompleted runs, which happens after the delete operation ends, not when the message
        /// box closes.
        /// </summary>
        public void StartDeleteClient()
        {
            if (_deleteClient != null)
                return;

            _deleteClient = new DeleteClientFlow(this);
            _deleteClient.Start();
        }

        /// <summary>
        /// Called when the delete client popup is hidden.
        /// </summary>
        /// <param name="value">Popup.</param>
        private void onDeleteClientHidden(DeleteClientFlow value)
        {
            if (_deleteClient != value)
                return;
            _deleteClient = null;
        }

        /// <summary>
        /// Works like StartDeleteClient, with its own field, so both flows can be pending at the
        /// same time.
        /// </summary>
        public void StartDeleteAccount()
        {
            if (_deleteAccount != null)
                return;

            _deleteAccount = new DeleteAccountFlow(this);
            _deleteAccount.Start();
        }

        /// <summary>
        /// Called when the delete account popup is hidden.
        /// </summary>
        /// <param name="value">Popup.</param>
        private void onDeleteAccountHidden(DeleteAccountFlow value)
        {
            if (_deleteAccount != value)
                return;
            _deleteAccount = null;
        }

        /// <summary>
        /// Shows the alert at most once at a time. The field is cleared when the presenter reports
        /// OnClosed.
        /// </summary>
        public void AlertQuotaExceeded()
        {
            if (_quotaExceeded != null)
                return;

            _quotaExceeded = new QuotaExceededAlertPresentor(this);
            _quotaExceeded.Show();
        }

        private void onQuotaExceededAlertHidden(QuotaExceededAlertPresentor value)
        {
            if (_quotaExceeded != value)
                return;
            _quotaExceeded = null;
        }
        #endregion

        // Inner Add Folder Flow
        private class AddFolderPopupFlow : PopupFlowBase<AddFolderFlow>, AddFolderFlow.IHost
        {
            private readonly MainFlow _owner;
            private readonly IList<IScanFolder> _folders;

            /// <summary>
            /// Keeps the owner for callbacks, while the popup base is built on the owner's host.
            /// </summary>
            public AddFolderPopupFlow(MainFlow owner, IList<IScanFolder> folders) : base(owner.Host, true)
            {
                _owner = owner;
                _folders = folders;
            }

            protected override AddFolderFlow StartFlow(out UIElement view)
            {
                // The inner flow's view goes out through the out parameter, and the flow is
                // returned for the base to keep.
                var flow = new AddFolderFlow(this, _folders);
                view = flow.Start();
                return flow;
            }

            protected override void OnStopped(AddFolderFlow flow)
            {
                // Runs when the popup base stops this flow, however the popup was closed.
                _owner.onAddFolderHidden(this);
            }

            /// <summary>
            /// The view model calls OnFinished, which pops the add-folder popup, before it forwards
            /// the request. This way the read-only warning or the confirm popup that follows does
            /// not open on top of it.
            /// </summary>
            void AddFolderFlow.IHost.AddImportSource(IImportSourceCreateRequest request)
            {
                _owner.AddImportSource(request);
            }

            /// <summary>
            /// Pops this popup; the stop that follows reaches the owner through OnStopped.
            /// </summary>
            void AddFolderFlow.IHost.OnFinished()
            {
                PopView();
            }
        }

        // Inner SetNewPath Flow
        private class SetFolderPathPopupFlow : PopupFlowBase<SetFolderPathFlow>, SetFolderPathFlow.IHost
        {
            private readonly MainFlow _owner;
            private readonly IScanFolderCollection _folders;
            private readonly IUIImportSource _source;
            /// <summary>
            /// Created fresh in each StartFlow, so Operation is null before Start and belongs to
            /// the latest start afterwards.
            /// </summary>
            private DelegatingAsyncOperation<Object> _operation;

            public IRxAsyncOperation Operation
            {
                get { return _operation; }
            }

            public SetFolderPathPopupFlow(MainFlow owner, IUIImportSource source, IScanFolderCollection folders)
                : base(owner.Host, true)
            {
                _owner = owner;
                _folders = folders;
                _source = source;
            }

            protected override SetFolderPathFlow StartFlow(out UIElement view)
            {
                _operation = new DelegatingAsyncOperation<object>();

                var flow = new SetFolderPathFlow(this, _folders);
                view = flow.Start();
                return flow;
            }

            protected override void OnStopped(SetFolderPathFlow flow)
            {
                // OnFinished(false) leaves the operation alone, so for a failed or dismissed popup
                // this Canceled call is the only completion signal the caller of
                // StartSetFolderPath gets.
                _operation.Canceled();

                _owner.onSetFolderPathHidden(this);
            }

            void SetFolderPathFlow.IHost.OnFinished(bool succeeded)
            {
                // Success is reported before the view is popped, so it is set before OnStopped
                // issues its Canceled call.
                if (succeeded) _operation.Succeeded(null);
                PopView();
            }

            IUIImportSource SetFolderPathFlow.IHost.Source
            {
                get { return _source; }
            }
        }

        // Inner Confirm Add Folder Flow
        private class AddFolderConfirmPopupFlow : PopupFlowBase<AddFolderConfirmFlow>, AddFolderConfirmFlow.IHost
        {
            private readonly MainFlow _owner;
            private readonly IImportSourceCreateRequest _request;
            /// <summary>
            /// Holds the container title from before this popup opened, or null when there was none
            /// or nothing is left to restore.
            /// </summary>
            private string _title;

            /// <summary>
            /// Writes straight to the container and does not touch _title, so the saved original is
            /// still what restoreTitle puts back.
            /// </summary>
            public string Title
            {
                set
                {
                    var vc = ViewContainer;
                    if (vc != null) vc.Title = value;
                }
            }

            public AddFolderConfirmPopupFlow(MainFlow owner, IImportSourceCreateRequest request) : base(owner.Host, false)
            {
                _owner = owner;
                _request = request;
            }

            protected override AddFolderConfirmFlow StartFlow(out UIElement view)
            {
                // Saves the current title before the inner flow starts, because the inner flow may
                // set its own title through the Title setter.
                var vc = ViewContainer;
                _title = vc != null ? vc.Title : null;

                var flow = new AddFolderConfirmFlow(this);
                view = flow.Start(_request);
                return flow;
            }

            protected override void OnStopped(AddFolderConfirmFlow flow)
            {
                // Covers a popup closed some other way than OnFinished; if OnFinished already
                // restored the title, this is a no-op.
                restoreTitle();

                _owner.onAddFolderConfirmHidden(this);
            }

            void AddFolderConfirmFlow.IHost.OnFinished()
            {
                // Restores the title before popping, so the container shows its old title as soon
                // as this popup leaves.
                restoreTitle();
                PopView();
            }

            private void restoreTitle()
            {
                if (_title == null)
                    return;

                var vc = ViewContainer;
                if (vc != null)
                    vc.Title = _title;
                // Clearing the saved title makes restoreTitle run once, although both OnFinished
                // and OnStopped call it.
                _title = null;
            }
        }

        // Inner Import Source Settings Flow
        private class ImportSourceSettingsPopupFlow : PopupFlowBase<ImportSourceSettingsFlow>, ImportSourceSettingsFlow.IHost
        {
            private readonly MainFlow _owner;
            private readonly IUIImportSource _source;

            public ImportSourceSettingsPopupFlow(MainFlow owner, IUIImportSource source) : base(owner.Host, true)
            {
                _owner = owner;
                _source = source;
            }

            protected override ImportSourceSettingsFlow StartFlow(out UIElement view)
            {
                var flow = new ImportSourceSettingsFlow(this, _source);
                view = flow.Start();
                return flow;
            }

            protected override void OnStopped(ImportSourceSettingsFlow flow)
            {
                _owner.onImportSourceSettingsHidden(this);
            }

            void ImportSourceSettingsFlow.IHost.OnFinished()
            {
                PopView();
            }
        }

        // Inner Settings Flow
        private class SettingsPopupFlow : PopupFlowBase<SettingsFlow>, SettingsFlow.IHost
        {
            private readonly MainFlow _owner;

            public SettingsPopupFlow(MainFlow owner) : base(owner.Host, true)
            {
                _owner = owner;
            }

            protected override SettingsFlow StartFlow(out UIElement view)
            {
                var flow = new SettingsFlow(this);
                view = flow.Start();

                // The title is set only on Windows 10 or later, and only after the inner flow has
                // started and built its view.
                if (ResKeys.IsWindows10OrGreater)
                    ViewContainer.Title = UITexts.Settings_Title;

                return flow;
            }

            protected override void OnStopped(SettingsFlow flow)
            {
                _owner.onSettingsHidden(this);
            }

            void SettingsFlow.IHost.Back()
            {
                PopView();
            }

            /// <summary>
            /// Exposes the popup base's container to the inner settings flow.
            /// </summary>
            IViewContainer SettingsFlow.IHost.ViewContainer
            {
                get { return ViewContainer; }
            }

            /// <summary>
            /// Forwards to the owner, whose guard keeps a second confirm-update popup from opening.
            /// </summary>
            public void ConfirmUpdate()
            {
                _owner.ShowConfirmUpdate();
            }
        }

        // Inner About Flow
        private class AboutPopupFlow : PopupFlowBase<AboutFlow>, AboutFlow.IHost
        {
            private readonly MainFlow _owner;

            /// <summary>
            /// The only wrapper here that passes PopupType.Dialog to the popup base.
            /// </summary>
            public AboutPopupFlow(MainFlow owner) : base(owner.Host, false, PopupType.Dialog)
            {
                _owner = owner;
            }

            protected override AboutFlow StartFlow(out UIElement view)
            {
                var flow = new AboutFlow(this);
                view = flow.Start();
                return flow;
            }

            protected override void OnStopped(AboutFlow flow)
            {
                _owner.onAboutHidden(this);
            }

            void AboutFlow.IHost.OnFinished()
            {
                PopView();
            }
        }

        private class ReauthPopupFlow : PopupFlowBase<ReauthFlow>, ReauthFlow.IHost
        {
            private readonly MainFlow _owner;

            public ReauthPopupFlow(MainFlow owner) : base(owner.Host, false)
            {
                _owner = owner;
            }

            protected override ReauthFlow StartFlow(out UIElement view)
            {
                var flow = new ReauthFlow(this);
                view = flow.Start();
                return flow;
            }

            protected override void OnStopped(ReauthFlow flow)
            {
                _owner.onReauthHidden(this);
            }

            void ReauthFlow.IHost.OnFinished()
            {
                PopView();
            }
        }

        private class ConfirmUpdatePopupFlow : PopupFlowBase<ConfirmUpdateFlow>, ConfirmUpdateFlow.IHost
        {
            private readonly MainFlow _owner;

            public ConfirmUpdatePopupFlow(MainFlow owner) : base(owner.Host, false)
            {
                _owner = owner;
            }

            protected override ConfirmUpdateFlow StartFlow(out UIElement view)
            {
                var flow = new ConfirmUpdateFlow(this);
                view = flow.Start();
                return flow;
            }

            protected override void OnStopped(ConfirmUpdateFlow flow)
            {
                _owner.onConfirmUpdateHidden(this);
            }

            void ConfirmUpdateFlow.IHost.OnFinished()
            {
                PopView();
            }
        }

        // Inner Delete Client Base Flow
        protected abstract class DeleteClientFlowBase : ICancelable
        {
            protected readonly MainFlow _owner;
            private IRxAsyncOperation _deleteOp;
            /// <summary>
            /// Set by Cancel. It tells a confirmation that arrives later to finish without starting
            /// a delete.
            /// </summary>
            private bool _canceling;

            public DeleteClientFlowBase(MainFlow owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Takes and clears the pending operation under the lock that OnConfirmed uses. A
            /// cancel that comes before confirmation sets the flag so no delete starts, and one
            /// that comes after finds the stored operation. The cancel itself runs outside the
            /// lock. It always returns false.
            /// </summary>
            public virtual bool Cancel()
            {
                IRxAsyncOperation op;
                lock (this)
                {
                    _canceling = true;
                    op = _deleteOp;
                    _deleteOp = null;
                }
                op.SafeCancel();
                return false;
            }

            /// <summary>
            /// Called with the message box result, but the result's value is not checked; the box
            /// offers OK only.
            /// </summary>
            protected virtual void OnConfirmed(MessageBoxResult result)
            {
                lock (this)
                {
                    if (_canceling)
                    {
                        OnCompleted();
                        return;
                    }

                    // The operation is stored under the lock before the handler is attached, so a
                    // concurrent Cancel either sees it or has already set _canceling.
                    var op = _deleteOp = _owner.Model.DeleteClient();
                    // The handler uses the local op because Cancel may have cleared _deleteOp by
                    // then. OnCompleted runs for every outcome, and the restart only follows a
                    // successful delete.
                    op.Completed += () =>
                    {
                        OnCompleted();
                        if (op.Status == AsyncOperationStatus.Succeeded)
                            // NOTE: Nothing to do even if restart fails
                            _owner.Model.RestartApplication();
                    };
                }
            }

            protected abstract void OnCompleted();
        }

        // Inner Delete Client Flow
        protected class DeleteClientFlow : DeleteClientFlowBase
        {
            public DeleteClientFlow(MainFlow owner) : base(owner)
            {
            }

            /// <summary>
            /// Shows an OK-only error box whose message is formatted with the app name; OnConfirmed
            /// runs when it closes.
            /// </summary>
            public void Start()
            {
                _owner.ViewService.ShowMessageBoxOk(OnConfirmed, 
                    UITexts.ClientDeleted_Message.SafeFormat(UITexts.AppName),
                    UITexts.Caption_Error, AlertDialogIcon.Error);
            }

            /// <summary>
            /// Clears the owner's _deleteClient, so StartDeleteClient can run again.
            /// </summary>
            protected override void OnCompleted()
            {
                _owner.onDeleteClientHidden(this);
            }
        }

        // Inner Delete Account Flow
        protected class DeleteAccountFlow : DeleteClientFlowBase
        {
            public DeleteAccountFlow(MainFlow owner) : base(owner)
            {
            }

            public void Start()
            {
                _owner.ViewService.ShowMessageBoxOk(OnConfirmed,
                    UITexts.AccountDeleted_Message.SafeFormat(UITexts.AppName),
                    UITexts.Caption_Error, AlertDialogIcon.Error);
            }

            /// <summary>
            /// Clears the owner's _deleteAccount, so StartDeleteAccount can run again.
            /// </summary>
            protected override void OnCompleted()
            {
                _owner.onDeleteAccountHidden(this);
            }
        }

        private class QuotaExceededAlertPresentor : TaskDialogPresenter
        {
            private readonly MainFlow _owner;

            /// <summary>
            /// Builds the view model first, because it has to be passed to the base constructor
            /// before _owner is assigned.
            /// </summary>
            public QuotaExceededAlertPresentor(MainFlow owner)
                : base(owner, new QuotaExceededAlertViewModel(owner))
            {
                _owner = owner;
            }

            protected override void OnClosed()
            {
                // Clears the owner's field before the base close logic runs.
                _owner.onQuotaExceededAlertHidden(this);

                base.OnClosed();
            }
        }

        /// <summary>
        /// A one-button task dialog for an exceeded quota, using a confirm title and fixed main and
        /// body messages.
        /// </summary>
        private class QuotaExceededAlertViewModel : TaskDialogViewModelBase
        {
            private readonly MainFlow _owner;

            public QuotaExceededAlertViewModel(MainFlow owner)
            {
                _owner = owner;
                Title = UITexts.Common_Confirm;
                MainMessage = UITexts.QuotaExceededAlert_MainMessage;
                BodyMessage = UITexts.QuotaExceededAlert_BodyMessage;
            }

            public override string Button1Text
            {
                get { return UITexts.Common_Ok; }
            }

            /// <summary>
            /// The OK button closes the dialog and returns an operation that has already succeeded,
            /// so there is nothing to wait for.
            /// </summary>
            protected override IRxAsyncOperation ExecuteButton1()
            {
                Close();

                return CompletedOperation<object>.Succeeded(null);
            }

            public override string Button2Text
            {
                // Buttons 2 and 3 get no caption; only the first button has text.
                get { return null; }
            }

            public override string Button3Text
            {
                get { return null; }
            }
        }

        /// <summary>
        /// Hides the base flow host interface and adds a logout callback to what IFlowHost
        /// requires.
        /// </summary>
        public new interface IHost : IFlowHost
        {
            void OnLogout();
        }
    }
}
