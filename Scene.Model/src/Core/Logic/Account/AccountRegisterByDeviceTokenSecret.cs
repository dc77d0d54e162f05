/*
 * Authorizes an existing local account with a device token secret and then hands over to
 * AccountAuthLogicBase. From there the base class fetches the server account, registers the client
 * and updates the local rows.
 */
namespace Scene.Model.Core.Logic.Account
{
	using Scene.Model.Server;
	using Scene.Resources;
	using Zalritia.Common;


	/// <summary>
	/// DeviceTokenSecretでAccountの認証・既存アカウントの更新. reinstall後にuploadTokenが
	/// 残っている状態にして新課金Purchaseの処理やreinstall後のLogonに使用.
	/// </summary>
	public class AccountRegisterByDeviceTokenSecret : AccountAuthLogicBase
	{
		private string _deviceTokenSecret;

		public AccountRegisterByDeviceTokenSecret(IAccountLogicHost host, IModelServerAccessor server, int accountId, string deviceTokenSecret, TaskPriority priority)
			: base(host, server, accountId, priority)
		{
			_deviceTokenSecret = deviceTokenSecret;
		}

		protected override void BeginAuthorize()
		{
			var op = _server.Account.RegisterByDeviceTokenSecret(CurrentAccount, _deviceTokenSecret, Priority);
			// Known server errors become ServerUnauthorizedException with a matching text.
			// BadRequest and Unauthorized share the invalid-secret text, and anything else is
			// failed unchanged.
			SetCurrentOperation(op, e =>
			{
				var type = ServerException.GetErrorType(e);
				switch (type)
				{
					case ServerErrorType.UserDeleted:
						Failed(new ServerUnauthorizedException(type, ModelTexts.Server_AccountDeleted, e));
						break;
					case ServerErrorType.DeviceUnauthorized:
						Failed(new ServerUnauthorizedException(type, ModelTexts.Model_Account_DeviceAuthToken_Unauthorized, e));
						break;
					case ServerErrorType.BadRequest:
					case ServerErrorType.Unauthorized:
						Failed(new ServerUnauthorizedException(type, ModelTexts.Model_Account_DeviceTokenSecret_Invalid, e));
						break;
					case ServerErrorType.ExpiredDeviceAuthToken:
						Failed(new ServerUnauthorizedException(type, ModelTexts.Model_Account_DeviceAuthToken_Expired, e));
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
					// Must be set before BeginGetAccount, which builds its server context from
					// these tokens.
					_authResult = op.Result;
					BeginGetAccount();
				}
			};
		}
	}
}
