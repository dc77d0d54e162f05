/*
 * Keeps a UI-side copy of a core account entity in observable properties. The values are copied
 * through a shared binder built from the [UIModelMapping] attributes: the constructor does a full
 * copy, and the Updator later copies either the named model properties it is handed or everything.
 * Account actions are forwarded to the entity at high priority and wrapped in
 * UIDelegatingOperation, and a successful login or device-token registration is reported to the
 * host.
 */
using System;
using System.Collections.Generic;
using EntityType = Scene.Model.Core.Entities.CAccount;
using VStatus = Scene.Model.Values.AccountStatus;

using Zalritia.Common;
using Scene.Model.Values;

namespace Scene.Model.UI.Impl {
    public class UIAccount : UIModelEntity, IUIAccount {
        /// <summary>
        /// Built once per type in a static initializer, with no Custom setters, so every binding
        /// comes from the mapping attributes below (null section, case-insensitive names); a bad
        /// mapping makes the Factory throw, which surfaces as a TypeInitializationException on
        /// first use of UIAccount.
        /// </summary>
        private static readonly UIModelBinder<EntityType, UIAccount> AccountBinder =
            new UIModelBinder<EntityType, UIAccount>.Factory()
                .Create();

        private readonly EntityType _entity;
        private readonly Updator _updator;

        public UIAccount(IAccountHost host, EntityType account) : base(host)
        {
            _entity = account;
            _updator = new Updator(account, this);
            // initial is true only here; the Updator's refreshes pass false.
            UpdateValues(true);
        }

        /// <summary>
        /// Full copy of every bound property: BeginUpdate/EndUpdate surround the step, while the
        /// entity's read bracket surrounds only the binder copy and is closed in finally, so it is
        /// released even if a setter throws.
        /// </summary>
        protected virtual void UpdateValues(bool initial)
        {
            BeginUpdate(initial);
            _entity.BeginRead();
            try {
                AccountBinder.UpdateUI(_entity, this);
            }
            finally {
                _entity.EndRead();
            }
            EndUpdate();
        }

        /// <summary>
        /// Every mapped property has a setter that goes through SetUI, because the binder writes
        /// through it by reflection and the Factory rejects read-only mapped properties.
        /// </summary>
        [UIModelMapping] public int Id { get { return _id; } set { SetUI(() => Id, ref _id, value); } }
        int _id;

        [UIModelMapping] public string ServerId { get { return _serverId; } set { SetUI(() => ServerId, ref _serverId, value); } }
        string _serverId;

        [UIModelMapping] public bool IsAuthorized { get { return _authorized; } set { SetUI(() => IsAuthorized, ref _authorized, value); } }
        bool _authorized;

        [UIModelMapping] public bool IsQuotaExceeded { get { return _quotaExceeded; } set { SetUI(() => IsQuotaExceeded, ref _quotaExceeded, value); } }
        bool _quotaExceeded;

        [UIModelMapping] public bool IsQuotaLimited { get { return _quotaLimited; } set { SetUI(() => IsQuotaLimited, ref _quotaLimited, value); } }
        bool _quotaLimited;

        [UIModelMapping] public string LanguageCode { get { return _languageCode; } set { SetUI(() => LanguageCode, ref _languageCode, value); } }
        string _languageCode;

        /**
         * 이메일 주소(ID).
         */
        [UIModelMapping]
        public string Email { get { return _email; } set { SetUI(() => Email, ref _email, value); } }
        string _email;

        /**
         * 본명.
         */
        [UIModelMapping]
        public string Name { get { return _name; } set { SetUI(() => Name, ref _name, value); } }
        string _name;

        [UIModelMapping]
        public DateTime? Birthday { get { return _birthday; } set { SetUI(() => Birthday, ref _birthday, value); } }
        DateTime? _birthday;

        [UIModelMapping]
        public Gender Gender { get { return _gender; } set { SetUI(() => Gender, ref _gender, value); } }
        Gender _gender;

        [UIModelMapping]
        public bool IsAdvertisable { get { return _advertisable; } set { SetUI(() => IsAdvertisable, ref _advertisable, value); } }
        bool _advertisable;

        /// <summary>
        /// Unlike the other mappings this one passes a name to the attribute; the Factory binds it
        /// under mappingAttribute.Model when that is set, otherwise under the property name Status.
        /// </summary>
        [UIModelMapping("AccountStatus")]
        public VStatus Status { get { return _status; } set { SetUI(() => Status, ref _status, value); } }
        VStatus _status;

        [UIModelMapping]
        public int TotalUploadedPhotoCount
        {
            get { return _totalUploadedPhotoCount; }
            set { SetUI(() => TotalUploadedPhotoCount, ref _totalUploadedPhotoCount, value); }
        }
        int _totalUploadedPhotoCount;
        [UIModelMapping]
        public int SyncPhotoLimit
        {
            get { return _syncPhotoLimit; }
            set { SetUI(() => SyncPhotoLimit, ref _syncPhotoLimit, value); }
        }
        int _syncPhotoLimit;


        public IRxAsyncOperation Reload() {
            return new UIDelegatingOperation<object>(this, true).AttachVoid(_entity.Reload(TaskPriority.High));
        }

        /// <summary>
        /// The Completed handler checks Status, so the host hears OnLoggedIn only when the login
        /// succeeds, not when it fails or ends otherwise.
        /// </summary>
        public IRxAsyncOperation Login(string email, string password) {
            var op = new UIDelegatingOperation<object>(this, true).AttachVoid(_entity.Login(email, password, TaskPriority.High));
            op.Completed += () => {
                if (op.Status == AsyncOperationStatus.Completed) {
                    ((IAccountHost)_host).OnLoggedIn();
                }
            };
            return op;
        }

        /// <summary>
        /// Same entity call shape as Login, but the host is not told of a reauthorization.
        /// </summary>
        public IRxAsyncOperation Reauthorize(string email, string password) {
            return new UIDelegatingOperation<object>(this, true).AttachVoid(_entity.Reauthorize(email, password, TaskPriority.High));
        }

        /// <summary>
        /// Attach rather than AttachVoid, so the entity's string result is passed on to the caller.
        /// </summary>
        public IRxAsyncOperation<string> GetRedirectToken() {
            return new UIDelegatingOperation<string>(this, true).Attach(_entity.GetRedirectToken(TaskPriority.High));
        }

        public IRxAsyncOperation RegisterByDeviceTokenSecret(string deviceTokenSecret) {
            var op = new UIDelegatingOperation<object>(this, true).AttachVoid(_entity.RegisterByDeviceTokenSecret(deviceTokenSecret, TaskPriority.High));
            // The QR sign-in is a login too: the host is told of it on success, as in Login.
            op.Completed += () => {
                if (op.Status == AsyncOperationStatus.Completed) {
                    ((IAccountHost)_host).OnLoggedIn();
                }
            };
            return op;
        }

        /// <summary>
        /// Reads the entity directly, so it can differ from the UI copies between refreshes.
        /// </summary>
        public override string ToString()
        {
            return "UIAccount[id=" + _entity.Id + ", serverId=" + _entity.ServerId + ", status=" + _entity.AccountStatus + "]";
        }

        private class Updator : UIUpdator<EntityType, UIAccount> {
            public Updator(EntityType model, UIAccount ui) : base(model, ui) {
            }

            /// <summary>
            /// A reset always does the full copy.
            /// </summary>
            protected override void ResetUI(UIAccount ui) {
                ui.UpdateValues(false);
            }

            /// <summary>
            /// Each name is bound on its own; the first name the binder doesn't know triggers a
            /// full copy and ends the loop, since that copy covers the rest. E.g.
            /// {"Email","Other"}: Email is copied, then "Other" returns false and everything is
            /// refreshed.
            /// </summary>
            protected override void UpdateUI(UIAccount ui, HashSet<string> modelProperties) {
                foreach (var prop in modelProperties) {
                    if (!AccountBinder.UpdateUI(_model, ui, prop)) {
                        ui.UpdateValues(false);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The constructor hands an IAccountHost to the base, which is why Login can cast _host
        /// back to it.
        /// </summary>
        public interface IAccountHost : IHost {
            void OnLoggedIn();
        }
    }
}
