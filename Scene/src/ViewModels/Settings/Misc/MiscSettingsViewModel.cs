/*
 * Backs the misc settings page: language choice, start-with-system toggle, version display, update
 * check and update. The client from the host holds the real values. Binder.Bind ties this view
 * model to the client, and PropertyMapping marks which properties name client members.
 * CalcVersionStatus derives VersionStatus from the pending check and the client, and it is
 * recomputed when a check starts and when it ends. That status gates the commands: CheckUpdate
 * runs only in LatestVersion or Unknown, while Update and NotifyNewVersion run only in
 * UpdateAvailable.
 */
using Zalritia.Common.Util;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Resources;
using Scene.Model.Validations;
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Scene.Model.UI;
using Scene.Model.Values;
using Scene.Model;

namespace Scene.ViewModels.Settings.Misc
{
    public class MiscSettingsViewModel : ViewModelBase
    {
        public interface IHost
        {
            void ShowRestartToSetLanguageGuidance();

            void NotifyNewVersion();

            IRxAsyncOperation Update();

            IUILocalClient Client { get; }
        }

        /// <summary>
        /// A single factory shared by every instance.
        /// </summary>
        private static readonly 
            ViewModelBinder<IUILocalClient, MiscSettingsViewModel>.Factory Binder = 
            new ViewModelBinder<IUILocalClient, MiscSettingsViewModel>.Factory(true);

        private readonly IHost _host = null;
        /// <summary>
        /// The language choices offered to the view, starting with PreferedLanguage. Labels come
        /// from UITexts each time an instance is constructed.
        /// </summary>
        private readonly KeyValuePair<UILanguage, string>[] _languages = new KeyValuePair<UILanguage, string>[]
        {
            new KeyValuePair<UILanguage, string>(UILanguage.PreferedLanguage, UITexts.Misc_Language_PreferedLanguage),
            new KeyValuePair<UILanguage, string>(UILanguage.English, UITexts.Misc_Language_English),
            new KeyValuePair<UILanguage, string>(UILanguage.Spanish, UITexts.Misc_Language_Spanish),
            new KeyValuePair<UILanguage, string>(UILanguage.Japanese, UITexts.Misc_Language_Japanese),
            new KeyValuePair<UILanguage, string>(UILanguage.Korean, UITexts.Misc_Language_Korean),
            new KeyValuePair<UILanguage, string>(UILanguage.Portuguese, UITexts.Misc_Language_Portuguese),
            new KeyValuePair<UILanguage, string>(UILanguage.Chinese_China, UITexts.Misc_Language_Chinese_China),
            new KeyValuePair<UILanguage, string>(UILanguage.Chinese_Taiwan, UITexts.Misc_Language_Chinese_Taiwan),
        };

        private readonly ViewModelBinder<IUILocalClient, MiscSettingsViewModel> _binder = null;

        /// <summary>
        /// Leaves _host and _binder unset; members that read Client need the host constructor.
        /// </summary>
        public MiscSettingsViewModel()
        {

        }

        public MiscSettingsViewModel(IHost host)
            : this()
        {
            // _host must be set first because Client reads it. The selection starts at the
            // client's current language, so SetLanguage stays disabled until another language is
            // picked. _updateCheckOp is still null here, so the initial status is never Checking.
            _host = host;
            _selectedLanguage = Client.UILanguage;
            _binder = Binder.Bind(Client, this);
            _versionStatus = CalcVersionStatus();
        }

        /// <summary>
        /// Called by the controller after it attaches.
        /// </summary>
        internal void OnAttached()
        {
            this.CheckUpdate.Execute(null);
        }

        protected void UpdateVersionStatus()
        {
            VersionStatus = CalcVersionStatus();
        }

        /// <summary>
        /// Checked in order: a pending check gives Checking, an available update gives
        /// UpdateAvailable, a missing latest version gives Unknown, and otherwise LatestVersion.
        /// For example, IsUpdateAvailable false with LatestVersion "2.0" gives LatestVersion.
        /// </summary>
        protected virtual MiscSettingsVersionStatus CalcVersionStatus()
        {
            if (_updateCheckOp != null)
                return MiscSettingsVersionStatus.Checking;

            var c = Client;
            if (c.IsUpdateAvailable)
                return MiscSettingsVersionStatus.UpdateAvailable;
            else if (c.LatestVersion == null)
                return MiscSettingsVersionStatus.Unknown;
            else
                return MiscSettingsVersionStatus.LatestVersion;
        }

        protected override void Dispose(bool disposing)
        {
            // Nulling the field after Cancel makes the check's Completed handler fail its identity
            // test, so it no longer updates this view model.
            if (_updateCheckOp != null)
            {
                _updateCheckOp.Cancel();
                _updateCheckOp = null;
            }

            _binder.Detach();

            base.Dispose(disposing);
        }

        IRxAsyncOperation _updateCheckOp = null;

        UILanguage _selectedLanguage = UILanguage.Unknown;
        public UILanguage SelectedLanguage
        {
            get
            {
                return _selectedLanguage;
            }
            set
            {
                // Only records the choice; SetLanguage applies it to the client.
                Set(() => SelectedLanguage, ref _selectedLanguage, value);
            }
        }

        MiscSettingsVersionStatus _versionStatus = MiscSettingsVersionStatus.Unknown;
        public MiscSettingsVersionStatus VersionStatus
        {
            get
            {
                return _versionStatus;
            }
            set
            {
                Set(() => VersionStatus, ref _versionStatus, value);
            }
        }

        /// <summary>
        /// The getter always reads the client's IsAutoRun. The setter stores nothing and runs the
        /// command, so the value read back follows the client, not the assignment.
        /// </summary>
        [PropertyMapping("IsAutoRun")]
        public bool IsRegisterSceneAsStartup
        {
            get
            {
                return Client.IsAutoRun;
            }
            set
            {
                RegisterSceneAsStartup.Execute(value);
            }
        }

        private RelayAsyncCommandP _registerSceneAsStartup = null;
        public RelayAsyncCommandP RegisterSceneAsStartup
        {
            get
            {
                return _registerSceneAsStartup ?? (_registerSceneAsStartup = new RelayAsyncCommandP(ExecuteRegisterSceneAsStartup));
            }
        }

        /// <summary>
        /// args must be a boxed bool: any other type throws InvalidCastException, and null throws
        /// NullReferenceException.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteRegisterSceneAsStartup(object args)
        {
            return Client.SetAutoRun((bool)args);
        }

        public KeyValuePair<UILanguage, string>[] Languages
        {
            get
            {
                return _languages;
            }
        }

        protected IUILocalClient Client
        {
            get
            {
                return _host.Client;
            }
        }

        private RelayAsyncCommand _setLanguage = null;
        public RelayAsyncCommand SetLanguage
        {
            get
            {
                return _setLanguage ?? 
                    (_setLanguage = new RelayAsyncCommand(ExecuteSetLanguage, () => { return CanSetLanguage; }));
            }
        }

        protected virtual bool CanSetLanguage
        {
            get
            {
                // Enabled only when the selection differs from the client's language; English
                // selected while the client is English disables it.
                return !Client.UILanguage.Equals(this.SelectedLanguage);
            }
        }

        protected virtual IRxAsyncOperation ExecuteSetLanguage()
        {
            var op = Client.SetUILanguage(this.SelectedLanguage);
            // Only a successful change shows the restart guidance through the host.
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.RanToCompletion)
                {
                    _host.ShowRestartToSetLanguageGuidance();
                }
            };
            return op;
        }

        [PropertyMapping]
        public string CurrentVersion
        {
            get
            {
                return Client.CurrentVersion;
            }
        }

        [PropertyMapping]
        public string LatestVersion
        {
            get
            {
                return Client.LatestVersion;
            }
        }

        private RelayAsyncCommand _checkUpdate = null;
        public RelayAsyncCommand CheckUpdate
        {
            get
            {
                return _checkUpdate ?? (_checkUpdate = new RelayAsyncCommand(ExecuteCheckUpdate, 
                    () => { return CanCheckUpdate; }));
            }
        }

        public bool CanCheckUpdate
        {
            get
            {
                // Disabled while a check is running (Checking) and while an update is already
                // known (UpdateAvailable).
                return VersionStatus == MiscSettingsVersionStatus.LatestVersion ||
                    VersionStatus == MiscSettingsVersionStatus.Unknown;
            }
        }

        protected virtual IRxAsyncOperation ExecuteCheckUpdate()
        {
            // An unfinished check is returned instead of starting another. A completed one still
            // held in the field lets a new check start.
            if (_updateCheckOp != null && !_updateCheckOp.Status.IsCompleted())
                return _updateCheckOp;

            var op = Client.CheckUpdate();
            _updateCheckOp = op;
            // A check that was superseded, or dropped by Dispose, fails the identity test and
            // changes nothing. The current check clears the field before recomputing, so the
            // status moves off Checking.
            op.Completed += () =>
            {
                if (_updateCheckOp != op)
                    return;

                _updateCheckOp = null;
                this.UpdateVersionStatus();
            };

            // Runs after the field is set, so the status becomes Checking, which also disables
            // CheckUpdate.
            UpdateVersionStatus();

            return op;
        }

        private RelayCommand _notifyNewVersion = null;
        public RelayCommand NotifyNewVersion
        {
            get
            {
                // Shares the CanUpdate guard with Update, but forwards to the host for
                // confirmation instead of opening the update URL.
                return _notifyNewVersion ?? (_notifyNewVersion = new RelayCommand(ExecuteNotifyNewVersion, () => { return CanUpdate; }));
            }
        }

        protected virtual void ExecuteNotifyNewVersion()
        {
            _host.NotifyNewVersion();
        }

        private RelayAsyncCommand _update = null;
        public RelayAsyncCommand Update
        {
            get
            {
                return _update ?? (_update = new RelayAsyncCommand(ExecuteUpdate, () => { return CanUpdate; }));
            }
        }

        public bool CanUpdate
        {
            get
            {
                return VersionStatus == MiscSettingsVersionStatus.UpdateAvailable;
            }
        }

        protected virtual IRxAsyncOperation ExecuteUpdate()
        {
            return _host.Update();
        }

    }
}
