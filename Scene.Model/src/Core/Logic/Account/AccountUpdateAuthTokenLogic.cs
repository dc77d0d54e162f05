/*
 * Stores a new auth token on a local account. BeginExecute only queues UpdateLocal as a database
 * write, and UpdateLocal reads the account row and updates its token inside a transaction.
 */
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
	public class AccountUpdateAuthTokenLogic : ModelLogicBase<DbAccount, IAccountLogicHost>
	{
		private int _accountId;
		private string _authToken;


		public AccountUpdateAuthTokenLogic(IAccountLogicHost host, int accountId, string authToken, TaskPriority priority)
			:base(host, priority)
		{
			_accountId = accountId;
			_authToken = authToken;
		}

		protected override void BeginExecute()
		{
			QueueWrite(UpdateLocal, "UpdateLocal", Priority);
		}

		protected virtual DbAccount UpdateLocal() // on Db thred
		{
			DbAccount result;
			var mapper = Host.Account;
			
			using (var tr = BeginTransaction()) {
				result = mapper.GetAccountById(_accountId);
				// A missing row means the account was deleted locally. The exception ends the
				// write before anything is saved.
				if (result == null) throw new ModelDeletedException();

				result.UpdateAuthToken(mapper, _authToken);

				tr.Commit();
			}

			// Reported after the transaction is committed, so observers see the saved token.
			Succeeded(result);

			return result;
		}
	}
}
