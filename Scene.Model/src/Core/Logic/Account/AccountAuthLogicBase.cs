/*
 * Finishes an account sign-in in fixed steps once a subclass has authorized. BeginExecute checks
 * the account, and the subclass's BeginAuthorize must fill _authResult and call BeginGetAccount.
 * BeginGetAccount fetches the server account, BeginCreateClient then registers this client, and
 * UpdateLocal copies both results into the local account, profile and client rows in one
 * transaction. Each step starts the next only from its Completed handler, and only when the
 * operation ran to completion, so the order comes from this chaining. The protected fields carry
 * results between steps, and _tempServerContext is built in BeginGetAccount and reused by
 * BeginCreateClient.
 */
namespace Scene.Model.Core.Logic.Account
{
	using System;
	using Zalritia.Common;
	using Zalritia.Common.Async;
	using Zalritia.Common.Logging;
	using Zalritia.Common.Util;
	using Scene.Model;
	using Scene.Model.Core;
	using Scene.Model.Core.Db;
	using Scene.Model.Core.Db.Mappers;
	using Scene.Model.Core.Db.Entities;
	using Scene.Model.Server;
	using Scene.Model.Server.Values;
	using Scene.Model.Util;
	using Scene.Model.Values;


	/// <summary>
	/// Accountの認証処理の内補クラス。
	/// </summary>
	public abstract class AccountAuthLogicBase : ModelLogicBase<DbAccount, IAccountLogicHost>
	{
		protected readonly IModelServerAccessor _server;
		protected int _accountId;
		protected RnAccountAuthorizationResult _authResult;
		protected RnAccount _serverAccount;
		protected RnClient _serverClient;
		private TempServerContext _tempServerContext;

		/// <summary>
		/// Names of the account properties that UpdateLocal assigns, passed with the entity to
		/// UpdateAccount; keep it matching those assignments. AccessToken is not listed, because it
		/// is only set on CurrentAccount.
		/// </summary>
		private readonly string[] AccountProps = new string[]
		{
			"ServerId", "Status", "Lang", "TimeZoneOffset", "Email", "Birthday", "Gender", "Advertisable", "RegisteredAt", "AuthToken", "LastFetch", "SyncPhotoCount", "SyncPhotoLimit",
		};
		private readonly string[] ProfileProps = new string[]
		{
			"UserServerId", "Name", "Nickname", "ImageId", "Color", "LastFetch"
		};
		private readonly string[] ClientProps = new string[]
		{
			"ServerId", "Name"
		};

		public AccountAuthLogicBase(IAccountLogicHost host, IModelServerAccessor server, int accountId, TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_accountId = accountId;
		}

		protected override void BeginExecute()
		{
			// Throws rather than calling Failed, so a logic built for another account id never
			// reaches the server.
			if (_accountId != this.CurrentAccount.Id)
			{
				throw new InvalidOperationException("not current account.");
			}
			BeginAuthorize();
		}

		/// <summary>
		/// Implementations must set _authResult and then call BeginGetAccount, since
		/// BeginGetAccount and UpdateLocal both read its tokens and user id.
		/// </summary>
		protected abstract void BeginAuthorize();

		protected virtual void BeginGetAccount()
		{
			// 認証に成功したら、Accountの情報を取得して次へ。
			_tempServerContext = new TempServerContext(CurrentAccount);
			// Takes the fresh tokens from _authResult instead of relying on CurrentAccount, whose
			// AccessToken is only set later in UpdateLocal.
			_tempServerContext.RefreshToken = _authResult.RefreshToken;
			_tempServerContext.AccessToken = _authResult.AccessToken;
			_tempServerContext.UserServerId = _authResult.UserId;
			// Thisデバイスのアカウント情報と、ClientInFoのサーバ登録
			var op = _server.Account.GetAccount(_tempServerContext, Priority);
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				// Only a completed call moves on; any other status stops the chain in this
				// handler.
				if (op.Status == AsyncOperationStatus.RanToCompletion)
				{
					_serverAccount = op.Result;
					BeginCreateClient();
				}
			};
		}

		protected virtual void BeginCreateClient()
		{
			var localClient = CurrentAccount.Client;
			var op = _server.Sync.AddThisClient(_tempServerContext, localClient.Type, localClient.Name, Priority);
			SetCurrentOperation(op);
			op.Completed += () =>
			{
				if (op.Status == AsyncOperationStatus.RanToCompletion)
				{
					_serverClient = op.Result;
					BeginUpdateLocal();
				}
			};
		}

		protected void BeginUpdateLocal()
		{
			// The database work runs as a queued write instead of inside the server callback.
			QueueWrite(UpdateLocal, "UpdateLocal", Priority);
		}

		protected virtual DbAccount UpdateLocal()
		{
			// Taken once, so the account and profile rows get the same LastFetch value.
			var tick = DateTime.UtcNow;

			DbAccount account;
			var modelAccount = Host.Account;
			var modelProfile = Host.Profile;
			var modelClient = Host.Client;
			using (var tx = BeginTransaction())
			{
				account = modelAccount.GetAccountById(_accountId);
				// The account may have been removed while the server calls ran; throwing inside
				// the using block leaves the transaction uncommitted.
				if (account == null)
				{
					throw new ModelDeletedException();
				}

				// Accountに反映.
				account.ServerId = _serverAccount.Id;
				account.Status = _serverAccount.IsVerified ? AccountStatus.Verified : AccountStatus.NotVerified;
				account.Lang = _serverAccount.Lang;
				account.TimeZoneOffset = _serverAccount.TimeZoneOffset;
				account.Email = _serverAccount.Email;
				account.Birthday = ModelUtil.ParseShortDateLocalOrNull(_serverAccount.Birthday);
				account.Gender = _serverAccount.Gender.ToEnum(true, Gender.Unknown);
				account.Advertisable = _serverAccount.IsAdvertisable;
				DateTime registeredAt;
				// RegisteredAt keeps its stored value when the server string does not parse,
				// whereas Birthday becomes null through ParseShortDateLocalOrNull.
				if (ModelUtil.TryParseLongDateUtc(_serverAccount.RegisteredAt, out registeredAt))
				{
					account.RegisteredAt = registeredAt;
				}
				// The refresh token is what gets persisted as AuthToken, while the access token
				// stays on CurrentAccount.
				account.AuthToken = _authResult.RefreshToken;
				account.SyncPhotoCount = _serverAccount.SyncPhotoCount;
				account.SyncPhotoLimit = _serverAccount.SyncPhotoLimit;
				account.LastFetch = tick;
				CurrentAccount.AccessToken = _authResult.AccessToken;
				modelAccount.UpdateAccount(account, AccountProps, null);

				// ProfileをUpdate.
				var profile = modelProfile.GetProfileById(account.ProfileId);
				var serverProfile = _serverAccount.Profile;
				profile.UserServerId = serverProfile.Id;
				profile.Name = serverProfile.Name;
				profile.Nickname = serverProfile.Nickname;
				profile.ImageId = serverProfile.ProfileImageId;
				profile.Color = serverProfile.ProfileColor;
				profile.LastFetch = tick;
				modelProfile.UpdateProfile(profile, ProfileProps, null);

				// Clientを更新
				var client = modelClient.GetClientById(account.ClientId);
				client.ServerId = _serverClient.Id;
				client.Name = _serverClient.Name;
				modelClient.UpdateClient(client, ClientProps, null);

				// Succeeded is called only after Commit, so callers never receive an account whose
				// rows were rolled back.
				tx.Commit();
			}

			Succeeded(account);

			return account;
		}
	}
}
