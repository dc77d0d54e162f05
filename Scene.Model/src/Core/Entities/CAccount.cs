/*
 * Wraps one stored account row, its profile row and its client, and exposes their fields as
 * read-only properties while passing login, reload, registration and token requests on to the
 * host. Row changes come in through TryUpdate and are handed to an updator. The updator batches
 * the changed property names and later calls UpdateInModel, which swaps the row under the write
 * lock and raises change notifications. Changes in authorization, quota and deletion state are
 * reported to the host as they happen. The class also keeps a running upload count that can
 * trigger a throttled reload, and caches redirect tokens until shortly before they expire.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Zalritia.Common.Logging;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Util;
using Scene.Model.Values;

namespace Scene.Model.Core.Entities
{
	public class CAccount : CoreModelEntity, IServerContext
	{
		/// <summary>
		/// Callbacks the account relies on; each On* method receives the new state plus the
		/// caller's forceEvents flag.
		/// </summary>
		public interface IAccountHost : CoreModelEntity.IHost
		{
			IRxAsyncOperation UpdateAccessToken(int accountId, string accessToken, TaskPriority priority);
			IRxAsyncOperation Reload(int accountId, TaskPriority priority);
			IRxAsyncOperation Login(string email, string password, TaskPriority priority);
			IRxAsyncOperation Reauthorize(string email, string password, TaskPriority priority);
			IRxAsyncOperation RegisterByDeviceTokenSecret(string deviceTokenSecret, TaskPriority priority);
			IRxAsyncOperation<RnRedirectToken> GetRedirectToken(CAccount account, TaskPriority priority);
			void OnAuthorized(bool authorized, bool forceEvents);
			void OnQuotaExceeded(bool exceeded, bool forceEvents);
			void OnAccountDeleted(bool deleted, bool forceEvents);
		}

		/// <summary>
		/// Milliseconds, so 3 * 60 * 1000 = 180000, compared against differences of
		/// RxTypeUtil.JavaTimeNow.
		/// </summary>
		private const long QuotaLimitCheckInterval = 3 * 60 * 1000; // 3 minutes

		private DbAccount _account;
		private DbProfile _profile;
		private CClient _client;

		private readonly AccountUpdator _accountUpdate;
		private readonly ProfileUpdator _profileUpdate;
		private readonly RedirectTokenExecutor _redirectToken;

		/// <summary>
		/// Running upload count, seeded from the row's SyncPhotoCount and then adjusted atomically,
		/// so it can differ from the row until a quota detail or reload brings them back in line.
		/// </summary>
		private int _totalUploadedPhotoCount;
		/// <summary>
		/// Time of the last quota-triggered reload; 0 lets the next over-limit increment reload at
		/// once.
		/// </summary>
		private long _lastQuotaLimitCheck = 0;
		/// <summary>
		/// Kept as 0/1 ints rather than bools so Interlocked.Exchange can detect real transitions.
		/// </summary>
		private int _quotaExceeded = 0;
		private int _accountDeleted = 0;
		private string _accessToken;

		public CAccount(IAccountHost host, DbAccount account, DbProfile profile, CClient client)
			: base(host)
		{
			_account = account;
			_profile = profile;
			_client = client;
			_client.SetAccount(this);

			_totalUploadedPhotoCount = _account.SyncPhotoCount;
			_accountUpdate = new AccountUpdator(this);
			_profileUpdate = new ProfileUpdator(this);
			_redirectToken = new RedirectTokenExecutor(this);
		}

		/// <summary>
		/// Base disposal marks the entity disposed first; cancelling the updators drops any
		/// pending, not yet executed operation, so its Execute becomes a no-op.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			RxTypeUtil.SafeDispose(_client);
			_accountUpdate.Cancel();
			_profileUpdate.Cancel();
			_redirectToken.Cancel();
		}

		/// <summary>
		/// Rejects the very same instance, since it carries nothing new, and rows of another
		/// account. A null property list queues a full reset; otherwise only the named properties
		/// are merged. The row itself is applied later, when the dispatched operation executes.
		/// </summary>
		internal bool TryUpdate(DbAccount account, ICollection<string> properties)
		{
			if (object.ReferenceEquals(account, _account))
				return false;

			if (account.SysId != _account.SysId)
				return false;

			if (properties != null)
				_accountUpdate.Changed(account, properties);
			else
				_accountUpdate.Reset(account);

			return true;
		}

		/// <summary>
		/// A profile is matched through the account's ProfileId; unlike the account overload, the
		/// same instance is accepted again.
		/// </summary>
		internal bool TryUpdate(DbProfile profile, ICollection<string> properties)
		{
			if (profile.SysId != _account.ProfileId)
				return false;

			if (properties != null)
				_profileUpdate.Changed(profile, properties);
			else
				_profileUpdate.Reset(profile);

			return true;
		}

		/// <summary>
		/// Called from the updator operation's Execute. A non-null but empty set means nothing
		/// changed, so nothing is raised; a null set passes through to NotifyChanged, which turns
		/// it into a full reset.
		/// </summary>
		protected virtual void UpdateInModel(DbProfile newEntity, HashSet<string> properties)
		{
			bool notifyChanged = true;

			BeginWrite();
			try {
				System.Threading.Interlocked.Exchange(ref _profile, newEntity);

				if (properties != null && properties.Count == 0)
					notifyChanged = false;
			} finally {
				EndWrite();
			}

			if (notifyChanged)
				_profileUpdate.NotifyChanged(properties);
		}

		protected virtual void UpdateInModel(DbAccount newEntity, HashSet<string> properties)
		{
			bool notifyChanged = true;

			BeginWrite();
			bool authorizationChanged;
			try {
				// Authorization is derived from the row's AuthToken, so it is sampled before and
				// after the swap to detect a flip.
				bool wasAuthorized = this.IsAuthorized;
				System.Threading.Interlocked.Exchange(ref _account, newEntity);
				authorizationChanged = (wasAuthorized != this.IsAuthorized);

				if (properties != null) {
					if (properties.Count == 0) {
						notifyChanged = false;
					} else if (properties.Contains("SyncPhotoLimit")) {
						properties.Add("IsQuotaLimited");
					}
				}
			} finally {
				EndWrite();
			}

			// The host is told outside the lock, and an authorization flip forces a notification
			// even when the property set was empty.
			if (authorizationChanged) {
				notifyChanged = true;
				Host.OnAuthorized(this.IsAuthorized, true);
				if (properties != null)
					properties.Add("IsAuthorized");
			}

			if (notifyChanged)
				_accountUpdate.NotifyChanged(properties);
		}

		private class AccountUpdator : ModelUpdator<CAccount, DbAccount>
		{
			public AccountUpdator(CAccount owner)
				: base(owner)
			{
			}

			protected override void Update(DbAccount entity, HashSet<string> properties)
			{
				_owner.UpdateInModel(entity, properties);
			}
		}

		private class ProfileUpdator : ModelUpdator<CAccount, DbProfile>
		{
			public ProfileUpdator(CAccount owner)
				: base(owner)
			{
			}

			protected override void Update(DbProfile entity, HashSet<string> properties)
			{
				_owner.UpdateInModel(entity, properties);
			}
		}

		/// <summary>
		/// Reuses one redirect token until it nears expiry; the lock on this keeps the token and
		/// its expiry consistent with each other.
		/// </summary>
		private class RedirectTokenExecutor : SingleAsyncExecutor<RnRedirectToken>
		{
			private readonly CAccount _owner;
			private string _redirectToken;
			private DateTime _expiresUtc;

			public RedirectTokenExecutor(CAccount owner)
				: base(false)
			{
				_owner = owner;
			}

			/// <summary>
			/// A fresh cached token returns at once; otherwise a request is started through Begin
			/// and only the Token string of its result is passed on.
			/// </summary>
			public IRxAsyncOperation<string> GetAsync(TaskPriority priority)
			{
				lock (this) {
					if (_redirectToken != null
							&& _expiresUtc > DateTime.UtcNow)
						return CompletedOperation<string>.Succeeded(_redirectToken);
				}

				var retOp = new DelegatingAsyncOperation<string>();
				retOp.AttachSucceeded(Begin(priority), r => retOp.Succeeded(r.Token));
				return retOp;
			}

			protected override IRxAsyncOperation<RnRedirectToken> DoBegin(TaskPriority priority, out object state)
			{
				state = null;
				return _owner.GetRedirectTokenCore(priority);
			}

			protected override void OnCompleted(IRxAsyncOperation<RnRedirectToken> op, object state)
			{
				base.OnCompleted(op, state);
				switch (op.Status) {
					case AsyncOperationStatus.Succeeded:
						// If Expires cannot be parsed, the caller still gets the token but it is
						// not cached.
						var expires = ModelUtil.ParseLongDateUtcOrNull(op.Result.Expires);
						if (expires == null)
							break;

						lock (this) {
							_redirectToken = op.Result.Token;
							// Cached for one minute less than the server expiry: a token expiring
							// at 10:30 UTC is reused only until 10:29.
							_expiresUtc = expires.Value.AddMinutes(-1.0);
						}
						break;
					case AsyncOperationStatus.Failed:
						// Failures are only logged; any cached token stays as it was.
						CAccount.Log.Info(op.Error, "Check update failed. {0}", _owner);
						break;
				}
			}
		}

		/// <summary>
		/// Clearing the timestamp lets the next over-limit upload reload immediately.
		/// </summary>
		internal void OnSynchronizeAllRequested()
		{
			System.Threading.Interlocked.Exchange(ref _lastQuotaLimitCheck, 0);
		}

		public CClient Client
		{
			get { return _client; }
		}

		protected IAccountHost Host
		{
			get { return (IAccountHost)_host; }
		}

		public int Id
		{
			get { return _account.SysId; }
		}

		public string ServerId
		{
			get { return _account.ServerId; }
		}

		public string LocalId
		{
			get { return _account.LocalId; }
		}

		public string LanguageCode
		{
			get { return _account.Lang; }
		}

		public int TimeZoneOffset
		{
			get { return _account.TimeZoneOffset; }
		}

		public AccountStatus AccountStatus
		{
			get { return _account.Status; }
		}

		public int ClientId
		{
			get { return _client.Id; }
		}

		public string ClientServerId
		{
			get { return _client.ServerId; }
		}

		public string Name
		{
			get { return _profile.Name; }
		}

		public string Email
		{
			get { return _account.Email; }
		}

		public DateTime? Birthday
		{
			get { return _account.Birthday; }
		}

		public Gender Gender
		{
			get { return _account.Gender; }
		}

		public bool IsAdvertisable
		{
			get { return _account.Advertisable; }
		}

		public int SyncPhotoLimit
		{
			get { return _account.SyncPhotoLimit; }
		}

		internal int SyncPhotoCount
		{
			get { return _account.SyncPhotoCount; }
		}

		public int TotalUploadedPhotoCount
		{
			get { return _totalUploadedPhotoCount; }
			set {
				// Raises the notification only when the stored value actually changed.
				if (System.Threading.Interlocked.Exchange(ref _totalUploadedPhotoCount, value) == value)
					return;

				_accountUpdate.NotifyChanged("TotalUploadedPhotoCount");
			}
		}

		/// <summary>
		/// Adds diff with a compare-and-swap loop: if another thread changes the count between the
		/// read and the swap, the loop rereads and retries, so no increment is lost.
		/// </summary>
		internal void IncrementTotalUploadedPhotoCount(int diff)
		{
			if (diff == 0)
				return;

			for (;;) {
				int oldCount = _totalUploadedPhotoCount;
				int newCount = oldCount + diff;
				if (System.Threading.Interlocked.CompareExchange(ref _totalUploadedPhotoCount, newCount, oldCount) == oldCount)
					break;
			}

			// Reloads only when limited, over the limit and authorized, and at most once per
			// interval. Example: limit 100, count reaches 101, last check 0, so Reload runs;
			// another increment a minute later is skipped. The compare-and-swap lets only one of
			// several racing threads issue the reload.
			if (IsQuotaLimited
					&& _totalUploadedPhotoCount > SyncPhotoLimit
					&& IsAuthorized) {
				long nowUtc = RxTypeUtil.JavaTimeNow;
				long lastUtc = _lastQuotaLimitCheck;
				if (nowUtc - lastUtc > QuotaLimitCheckInterval
						&& System.Threading.Interlocked.CompareExchange(ref _lastQuotaLimitCheck, nowUtc, lastUtc) == lastUtc)
					Reload(TaskPriority.Normal);
			}

			_accountUpdate.NotifyChanged("TotalUploadedPhotoCount");
		}

		public bool IsAuthorized
		{
			// Authorized exactly when the row holds a non-null AuthToken.
			get { return _account.AuthToken != null; }
		}

		public bool IsQuotaExceeded
		{
			get { return _quotaExceeded > 0; }
		}

		/// <summary>
		/// With a detail, the row's count and limit are overwritten in place under the lock and the
		/// running total is reset to the reported count. The flag then flips. On a real transition
		/// the host is notified and IsQuotaExceeded is raised, and clearing the flag also resets
		/// the reload throttle. Without a transition the host is still called, but the property is
		/// raised only if forceEvents is set. Returns whether the flag changed.
		/// </summary>
		internal bool SetQuotaExceeded(bool exceeded, bool forceEvents, IProvidesQuotaExceededDetail detail = null)
		{
			if (exceeded && detail != null) {
				bool changed = false;
				BeginWrite();
				try {
					if (_account.SyncPhotoCount != detail.SyncPhotoCount) {
						changed = true;
						_account.SyncPhotoCount = detail.SyncPhotoCount;
					}
					if (_account.SyncPhotoLimit != detail.SyncPhotoLimit) {
						changed = true;
						_account.SyncPhotoLimit = detail.SyncPhotoLimit;
					}
				} finally {
					EndWrite();
				}

				if (changed) {
					// This setter raises its own TotalUploadedPhotoCount notification when the
					// value differs.
					TotalUploadedPhotoCount = detail.SyncPhotoCount;
					_accountUpdate.NotifyChanged("SyncPhotoCount");
					_accountUpdate.NotifyChanged("SyncPhotoLimit");
					_accountUpdate.NotifyChanged("IsQuotaLimited");
				}
			}

			int value = exceeded ? 1 : 0;
			if (System.Threading.Interlocked.Exchange(ref _quotaExceeded, value) != value) {
				if (!exceeded)
					System.Threading.Interlocked.Exchange(ref _lastQuotaLimitCheck, 0);

				Host.OnQuotaExceeded(exceeded, forceEvents);
				_accountUpdate.NotifyChanged("IsQuotaExceeded");
				return true;
			}

			Host.OnQuotaExceeded(exceeded, forceEvents);
			if (forceEvents)
				_accountUpdate.NotifyChanged("IsQuotaExceeded");
			return false;
		}

		public bool IsQuotaLimited
		{
			// A negative limit means unlimited; a limit of 0 still counts as limited.
			get { return _account.SyncPhotoLimit >= 0; }
		}

		public bool IsAccountDeleted
		{
			get { return _accountDeleted > 0; }
		}

		/// <summary>
		/// Same transition pattern as SetQuotaExceeded, except that without a transition no
		/// property event is raised even when forceEvents is set.
		/// </summary>
		public bool SetAccountDeleted(bool deleted, bool forceEvents)
		{
			int value = deleted ? 1 : 0;
			if (System.Threading.Interlocked.Exchange(ref _accountDeleted, value) != value) {
				Host.OnAccountDeleted(deleted, forceEvents);
				_accountUpdate.NotifyChanged("IsAccountDeleted");
				return true;
			}

			Host.OnAccountDeleted(deleted, forceEvents);
			return false;
		}

		public string AccessToken
		{
			get { return _accessToken; }
			set { System.Threading.Interlocked.Exchange(ref _accessToken, value); }
		}

		string IServerContext.RefreshToken
		{
			get { return _account.AuthToken; }
		}

		string IServerContext.UserServerId
		{
			get { return this.ServerId; }
		}

		IRxAsyncOperation IServerContext.SetRefreshToken(string newRefreshToken)
		{
			// Compares references: only the identical string instance short-circuits,
			// re-signalling the host and succeeding at once. Any other value, even an equal one,
			// goes to the host to be stored.
			if (object.ReferenceEquals(_account.AuthToken, newRefreshToken)) {
				Host.OnAuthorized(this.IsAuthorized, true);
				return CompletedOperation<object>.Succeeded(null);
			}
			return Host.UpdateAccessToken(this.Id, newRefreshToken, TaskPriority.High);
		}

		public IRxAsyncOperation Login(string email, string password, TaskPriority priority)
		{
			var op = Host.Login(email, password, priority);
			// After a successful login the client applies server sources; the returned operation
			// is the host's, unchanged.
			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.Succeeded)
					this.Client.ApplyServerSources(TaskPriority.Normal);
			};
			return op;
		}

		public IRxAsyncOperation Reauthorize(string email, string password, TaskPriority priority)
		{
			return Host.Reauthorize(email, password, priority);
		}

		public IRxAsyncOperation RegisterByDeviceTokenSecret(string deviceTokenSecret, TaskPriority priority)
		{
			return Host.RegisterByDeviceTokenSecret(deviceTokenSecret, priority);
		}

		public IRxAsyncOperation Reload(TaskPriority priority)
		{
			return Host.Reload(this.Id, priority);
		}

		public IRxAsyncOperation<string> GetRedirectToken(TaskPriority priority)
		{
			return _redirectToken.GetAsync(priority);
		}

		protected virtual IRxAsyncOperation<RnRedirectToken> GetRedirectTokenCore(TaskPriority priority)
		{
			// Fails at once without contacting the host when no auth token is present.
			if (!this.IsAuthorized)
				return CompletedOperation<RnRedirectToken>.Failed(new ServerUnauthorizedException());

			return Host.GetRedirectToken(this, priority);
		}

		/// <summary>
		/// Created lazily; the compare-and-swap keeps the first logger that was published if two
		/// threads race.
		/// </summary>
		internal static ILogger Log {
			get {
				if (_log == null)
					System.Threading.Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(CAccount)), null);
				return _log;
			}
		}

		public override string ToString()
		{
			return "CAccount[id=" + _account.SysId + ", serverId=" + _account.ServerId + ", localId=" + _account.LocalId + ", status=" + _account.Status + "]";
		}

		private static ILogger _log;
	}
}
