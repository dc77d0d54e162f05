/*
 * Reads, updates, deletes and creates account rows through SQL statements that are built on first
 * use and kept in a lazily initialized holder. An update that changes at least one row is recorded
 * in an event collection stored in the current transaction context. When that collection is first
 * created, DispatchUpdateEvents is attached to OnCommitted, and DispatchUpdateEvents is what
 * raises AccountUpdated. Creating an account also inserts a default profile and writes the
 * profile's id back onto the account.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Util;

namespace Scene.Model.Core.Db.Mappers
{
	public class DbAccountMapper: SqliteMapperBase, IAccountMapper
	{
		public DbAccountMapper(IModelMapperHost host, int accountId): base(host)
		{
			_accountId = accountId;
			// The statements are compiled the first time _sqls.Value is read, with this mapper as
			// their owner.
			_sqls = new SyncLazyRef<AccountSqls>(() => new AccountSqls(this));
		}


		public DbAccount GetAccountById(int id)
		{
			var sqls = _sqls.Value;
			return SelectFirst<DbAccount>(sqls.SelectById, new object[] { id }, sqls.WhereId);
		}


		public bool UpdateAccount(DbAccount entity, string[] properties, object cacheKey)
		{
			// A count of zero or less means no row changed, so no event is queued and false is
			// returned.
			if(_sqls.Value.UpdateSqls.Update(entity, properties, cacheKey) <= 0){
				return false;
			}

			OnAccountUpdated(entity, properties);
			return true;
		}


		public void DeleteAll()
		{
			var sqls = _sqls.Value;
			// This binds _accountId, not a caller-supplied id, to the sysId column, so it deletes
			// this mapper's own account row.
			ExecuteNonQuery(sqls.DeleteAll, new object[] { _accountId }, sqls.WhereId);
		}


		public DbProfile CreateAccount(DbAccount account)
		{
			// The profile is built from account.SysId after this call, so the account must be
			// inserted first.
			Create(account);
			
			// also create a default profile
			var profile = new DbProfile{
				AccountId = account.SysId,
				UserServerId = account.ServerId,
				LocalId = ModelUtil.NewId(),
				SortKey = RxSortKeyUtil.GetSortKey(null, null)
			};
			Create(profile);
			
			account.ProfileId = profile.SysId;
			// The account is updated last because it needs profile.SysId. This also queues an
			// Updated event for ProfileId, and its return value is ignored.
			UpdateAccount(account, new string[]{ "ProfileId" }, null);
			
			return profile;
		}


		protected virtual void OnAccountUpdated(DbAccount entity, IEnumerable<string> properties)
		{
			UpdateEvents.Updated(entity, properties);
		}


		protected UpdateEventCollection<DbAccount, int> UpdateEvents
		{
			get
			{
				// The key is a per-instance object, so each mapper keeps its own collection in the
				// transaction context.
				var events = (UpdateEventCollection<DbAccount, int>)GetTransactionContext(UpdateEventsKey);
				if(events == null){
					events = new UpdateEventCollection<DbAccount, int>(e => e.SysId);
					SetTransactionContext(UpdateEventsKey, events);
					// The handler is attached only when no collection was found, so it is not
					// added again for the same context.
					OnCommitted += DispatchUpdateEvents;
				}

				return events;
			}
		}


		protected void DispatchUpdateEvents()
		{
			var events = (UpdateEventCollection<DbAccount, int>)GetTransactionContext(UpdateEventsKey);
			var handler = AccountUpdated;
			if(handler != null){
				foreach(var e in events){
					// Only Updated records are forwarded, because this mapper raises no created or
					// deleted account events.
					if(e.Type == UpdateEventType.Updated){
						handler(e.Entity, e.Properties);
					}
				}
			}
		}


		public event Action<DbAccount, HashSet<string>> AccountUpdated;


		internal static ILogger Log
		{
			get
			{
				// CompareExchange stores the new logger only if _log is still null. It returns
				// null to the winning thread, which then falls through to _log. If two threads
				// race, both build a logger but both return the one that was stored.
				return _log ?? Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbAccountMapper)), null) ?? _log;
			}
		}
		
		private class AccountSqls: SqlBuilder
		{
			public AccountSqls(DbAccountMapper owner): base(owner)
			{
				WhereId = new string[] { "sysId" };
				SelectById = SelectSql<DbAccount>(WhereId);
				DeleteAll = DeleteSql<DbAccount>(WhereId);
				UpdateSqls = new TableUpdatorById<DbAccount>(owner);
			}


			public readonly string[] WhereId;
			public readonly CompiledSql SelectById;
			public readonly TableUpdatorById<DbAccount> UpdateSqls;
			public readonly CompiledSql DeleteAll;
		}

		private readonly object UpdateEventsKey = new object();
		private readonly int _accountId;
		private readonly SyncLazyRef<AccountSqls> _sqls;

		private static ILogger _log;
	}
}
