/*
 * Logs an account in with an email and password by hooking into the shared authorization flow of
 * AccountAuthLogicBase. BeginExecute validates and normalizes both credentials before handing
 * control to the base flow. The base flow then calls BeginAuthorize, which sends the login request
 * and maps its failures. On success the auth result is stored and the account fetch begins.
 * UpdateLocal later refuses to save an account the server reports as unverified.
 */
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Server;
using Scene.Model.Validations;

namespace Scene.Model.Core.Logic.Account
{
	public class AccountLoginLogic : AccountAuthLogicBase
	{
		private string _email;
		private string _password;

		public AccountLoginLogic(IAccountLogicHost host, IModelServerAccessor server, int accountId, string email, string password, TaskPriority priority)
			: base(host, server, accountId, priority)
		{
			_email = email;
			_password = password;
		}

		protected override void BeginExecute()
		{
			// The validator results replace the stored credentials, so the login request uses the
			// validated values; this runs before base.BeginExecute so invalid input fails before
			// any server call.
			_email = (string)UserValidation.Email.Validate(_email);
			_password = (string)UserValidation.Password.Validate(_password);

			base.BeginExecute();
		}

		protected override void BeginAuthorize()
		{
			var op = _server.Account.Login(CurrentAccount, _email, _password, Priority);
			SetCurrentOperation(op, e => {
				var errorType = ServerException.GetErrorType(e);
				// Both errors become one login-failed exception with the original error kept as
				// its inner exception, so a wrong password and a deleted user look the same to the
				// caller.
				if (errorType == ServerErrorType.Unauthorized || errorType == ServerErrorType.UserDeleted) {
					Failed(new ServerUnauthorizedException(errorType, Resources.ModelTexts.Model_Account_LoginFailed, e));
				} else {
					Failed(e);
				}
			});

			// Only a run to completion stores the result and moves on; other outcomes are left to
			// the handler given to SetCurrentOperation.
			op.Completed += () => {
				if (op.Status == AsyncOperationStatus.RanToCompletion) {
					_authResult = op.Result;
					BeginGetAccount();
				}
			};
		}

		protected override DbAccount UpdateLocal() // on Db thred
		{
			// Throwing here stops the base local update, so nothing is saved for an unverified
			// account.
			if (!_serverAccount.IsVerified) {
				throw new ModelException(Resources.ModelTexts.Model_Account_NotVerified);
			}

			return base.UpdateLocal();
		}
	}
}
