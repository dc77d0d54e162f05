/*
 * Re-authenticates the current account with email and password. The inputs are validated, the
 * server login runs, and the returned user id must equal the account's stored ServerId. Only after
 * that check are the tokens saved, through a queued write. Three known login error types become
 * ServerUnauthorizedException with user-facing texts, and any other error is passed on unchanged.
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
	using Scene.Model.Validations;
	using Scene.Model.Values;
	using Scene.Resources;


	/// <summary>
	/// アカウントログイン処理を行うLogic。
	/// 今バージョンは、端末の認証なしEmailログインの場合。
	/// AuthTokenを取得し、内部のDBに保存する。
	/// </summary>
	public class AccountReauthorizeLogic : ModelLogicBase<DbAccount, IAccountLogicHost>
	{
		private readonly IModelServerAccessor _server;
		private int _accountId;
		private string _email;
		private string _password;
		private RnAccountAuthorizationResult _authResult;

		public AccountReauthorizeLogic(
			IAccountLogicHost host, IModelServerAccessor server,
			int accountId, string email, string password, TaskPriority priority)
			: base(host, priority)
		{
			_server = server;
			_accountId = accountId;
			_email = email;
			_password = password;
		}

		protected override void BeginExecute()
		{
			// Throws when the id is not that of the current account, before any validation or
			// server call is made.
			if (_accountId != this.CurrentAccount.Id)
			{
				throw new InvalidOperationException("not current account.");
			}
			// Validate returns object, hence the casts; the validated values replace the raw
			// inputs that BeginLogin sends.
			_email = (string)UserValidation.Email.Validate(_email);
			_password = (string)UserValidation.Password.Validate(_password);
			BeginLogin();
		}

		protected virtual void BeginLogin()
		{
			var op = _server.Account.Login(CurrentAccount, _email, _password, Priority);
			// This handler turns server errors into Failed calls. Unauthorized and UserDeleted log
			// the same message but get different texts.
			SetCurrentOperation(op, e =>
            {
                var type = ServerException.GetErrorType(e);
                switch (type)
                {
                    case ServerErrorType.Unauthorized:
						Log.Info("Login failed.{0}", e.Message);
                        Failed(new ServerUnauthorizedException(type, ModelTexts.Model_Account_LoginFailed, e));
                        break;
                    case ServerErrorType.AuthorizedUserDoesNotMatch:
						Log.Info("User unmatch.{0}", e.Message);
                        Failed(new ServerUnauthorizedException(type, ModelTexts.Server_AuthorizedUserDoesNotMatch, e));
                        break;
                    case ServerErrorType.UserDeleted:
                        Log.Info("Login failed.{0}", e.Message);
						Failed(new ServerUnauthorizedException(type, ModelTexts.Server_AccountDeleted, e));
						break;
                    default:
                        Failed(e);
                        break;
                }
            });
			op.Completed += () =>
			{
				if (op.Status == AsyncOperationStatus.RanToCompletion)
				{
					// serverIdが違う場合は、ログイン失敗とする。
					if (!string.Equals(CurrentAccount.ServerId, op.Result.UserId, StringComparison.Ordinal))
					{
						// The comparison is ordinal. A login that succeeds for another user, for
						// example stored ServerId "A" and returned UserId "B", fails with
						// AuthorizedUserDoesNotMatch instead of saving that user's tokens.
						Log.Info("User unmatch.self={0}, authorized={1}", CurrentAccount.ServerId, op.Result.UserId);
						Failed(new ServerUnauthorizedException(ServerErrorType.AuthorizedUserDoesNotMatch, ModelTexts.Server_AuthorizedUserDoesNotMatch));
						return;
					}

					// 認証に成功したら、認証情報を保存して次へ。
					_authResult = op.Result;
					BeginUpdateLocal();
				}
			};
		}

		protected void BeginUpdateLocal()
		{
			QueueWrite(UpdateLocal, "UpdateLocal", Priority);
		}

		protected virtual DbAccount UpdateLocal()
		{
			DbAccount account;
			var modelAccount = Host.Account;
			using (var tx = BeginTransaction())
			{
				account = modelAccount.GetAccountById(_accountId);
				// A missing row throws inside the transaction, so nothing is committed.
				if (account == null)
				{
					throw new ModelDeletedException();
				}

				// Accountに保存. 更に、TokenInfoもDbAccountへ保存. UpdateAccount.
				account.UpdateAuthToken(modelAccount, _authResult.RefreshToken);
				// Only the refresh token reaches the database, through UpdateAuthToken on the line
				// above; the access token is kept on CurrentAccount.
				CurrentAccount.AccessToken = _authResult.AccessToken;

				tx.Commit();
			}

			// Reached only after Commit.
			Succeeded(account);

			return account;
		}
	}
}
