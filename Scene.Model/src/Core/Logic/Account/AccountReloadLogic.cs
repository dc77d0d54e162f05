/*
 * Refreshes the current account from the server and writes the result to the local database. The
 * steps run in a fixed chain: BeginExecute checks the account, BeginGetAccount fetches the server
 * account, and BeginGetClient fetches this client's server record. BeginUpdateLocal then queues
 * UpdateLocal as a database write. Each step starts the next one only after its operation runs to
 * completion. The server results are kept in fields so the queued write can read them later.
 */
using System;
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Util;
using Scene.Model.Values;
using Scene.Model.Core.Db.Mappers;
using Zalritia.Common.Util;

namespace Scene.Model.Core.Logic.Account
{
	public class AccountReloadLogic : ModelLogicBase<DbAccount, IAccountLogicHost>
	{
		private readonly IModelServerAccessor _server;
		private readonly int _accountId;
		private RnAccount _serverAccount;
		private RnClient _serverClient;

		public AccountReloadLogic(IAccountLogicHost host, IModelServerAccessor server, int accountId, TaskPriority priority) : base(host, priority)
		{
			_server = server;
			_accountId = accountId;
		}

		protected override void BeginExecute()
		{
			// Only the account that is current in the host may be reloaded, because every server
			// call below is made with CurrentAccount.
			if (_accountId != CurrentAccount.Id) throw new InvalidOperationException("not current account.");

			BeginGetAccount();
		}

		protected virtual void BeginGetAccount()
		{
			var op = _server.Account.GetAccount(CurrentAccount, Priority);
			SetCurrentOperation(op);

			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.RanToCompletion) {
					_serverAccount = op.Result;
					BeginGetClient();
				}
			};
		}

		protected virtual void BeginGetClient()
		{
			var ac = CurrentAccount;
			var op = _server.Sync.GetClient(ac, ac.ClientServerId, Priority);
			SetCurrentOperation(op);

			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.RanToCompletion) {
					_serverClient = op.Result;
					// A missing client record means the server no longer knows this client, so the
					// local client is marked deleted, observers are notified, and the logic fails
					// without touching the database.
					if (_serverClient == null) {
						CurrentAccount.Client.SetClientDeleted(true /* immidiate */ , true /* notify */ );
						Failed(new ServerException(ServerErrorType.ClientNotRegistered, Resources.ModelTexts.Server_ClientDeleted));

					} else {
						BeginUpdateLocal();
					}
				}
			};
		}

		#region Account timestamps

		/// <summary>
		/// アカウント情報取得のキー
		/// </summary>
		private readonly string[] AccountProps = new string[] { "Lang", "TimeZoneOffset", "Email", "Birthday", "Gender", "Advertisable", "LastFetch", "SyncPhotoCount", "SyncPhotoLimit", "Status" };

		/// <summary>
		/// プロフィール情報取得のキー
		/// </summary>
		private readonly string[] ProfileProps = new string[] { "Name", "Nickname", "ImageId", "Color", "LastFetch" };

		protected void BeginUpdateLocal()
		{
			QueueWrite(UpdateLocal, "UpdateLocal", Priority);
		}

		/// <summary>
		/// Runs as a queued write inside a transaction, and fails with ModelDeletedException if the
		/// local account row is gone.
		/// </summary>
		protected virtual DbAccount UpdateLocal()
		{
			DbAccount result;
			var now = DateTime.UtcNow; // 現在時刻

			var accMapper = Host.Account;
			var profMapper = Host.Profile;
			var cliMapper = Host.Client;

			using (var tx = BeginTransaction()) {
				// アカウント情報の更新
				result = accMapper.GetAccountById(_accountId);
				if (result == null) throw new ModelDeletedException();

				var updated = false;

				if (!object.Equals(result.Lang, _serverAccount.Lang)) {
					updated = true;
					result.Lang = _serverAccount.Lang;
				}

				// After the first field that differs, updated stays true, so every later field is
				// copied as well. For example, if only Email differs, Email and every field after
				// it through Status are rewritten from the server.
				if (updated || !object.Equals(result.TimeZoneOffset, _serverAccount.TimeZoneOffset)) {
					updated = true;
					result.TimeZoneOffset = _serverAccount.TimeZoneOffset;
				}

				if (updated || !object.Equals(result.Email, _serverAccount.Email)) {
					updated = true;
					result.Email = _serverAccount.Email;
				}

				// Birthday and Gender are stored as parsed values, so they are compared after
				// parsing. A Gender string that cannot be parsed becomes Gender.Unknown.
				if (updated || !object.Equals(result.Birthday, _serverAccount.Birthday.ParseShortDateLocalOrNull())) {
					updated = true;
					result.Birthday = _serverAccount.Birthday.ParseShortDateLocalOrNull();
				}

				if (updated || !object.Equals(result.Gender, _serverAccount.Gender.ToEnum(true /* ignore case */ , Gender.Unknown))) {
					updated = true;
					result.Gender = _serverAccount.Gender.ToEnum(true /* ignore case */ , Gender.Unknown);
				}

				if (updated || !object.Equals(result.Advertisable, _serverAccount.IsAdvertisable)) {
					updated = true;
					result.Advertisable = _serverAccount.IsAdvertisable;
				}

				if (updated || !object.Equals(result.SyncPhotoLimit, _serverAccount.SyncPhotoLimit)) {
					updated = true;
					result.SyncPhotoLimit = _serverAccount.SyncPhotoLimit;
				}

				var stts = _serverAccount.IsVerified ? AccountStatus.Verified : AccountStatus.NotVerified;
				if (updated || !object.Equals(result.Status, stts)) {
					updated = true;
					result.Status = stts;
				}

				// A changed account writes the full property set with a fresh LastFetch. Otherwise
				// only the photo count goes through UpdateSyncPhotoCount.
				if (updated) {
					result.SyncPhotoCount = _serverAccount.SyncPhotoCount;
					result.LastFetch = now;
					accMapper.UpdateAccount(result, AccountProps, AccountProps);
				} else {
					result.UpdateSyncPhotoCount(accMapper, _serverAccount.SyncPhotoCount, now);
				}

				// プロフィールの更新
				var prof = profMapper.GetProfileById(result.ProfileId);

				// Profile fields and the client name are copied without comparison and saved on
				// every reload.
				var rnProf = _serverAccount.Profile;
				prof.Name = rnProf.Name;
				prof.Nickname = rnProf.Nickname;
				prof.ImageId = rnProf.ProfileImageId;
				prof.Color = rnProf.ProfileColor;
				prof.LastFetch = now;

				profMapper.UpdateProfile(prof, ProfileProps);

				var client = cliMapper.GetClientById(result.ClientId);
				client.UpdateName(cliMapper, _serverClient.Name);

				tx.Commit();
			}

			// Success is reported only after the commit. The quota flag and upload count on the
			// in-memory account are updated after that, from the saved row.
			Succeeded(result);

			// 状態変化を通知
			CurrentAccount.SetQuotaExceeded(result.IsQuotaExceeded, true /* notify */ );
			CurrentAccount.TotalUploadedPhotoCount = result.SyncPhotoCount;

			return result;
		}	

		#endregion 
	}
}
