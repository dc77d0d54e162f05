/*
 * Manages client rows that belong to one account: lookups by id or by server id within the
 * account, a list of the account's clients ordered by sysId, and create, update and delete
 * operations. A successful create, update or delete queues a record in a per-transaction event
 * collection. The dispatcher for that collection is attached to OnCommitted and raises
 * ClientCreated, ClientUpdated or ClientDeleted. A successful delete also calls the host's
 * OnClientDeleted at once, without waiting for commit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;

namespace Scene.Model.Core.Db.Mappers
{
	public class DbClientMapper: SqliteMapperBase, IClientMapper
	{
		public DbClientMapper(IHost host, int accountId): base(host)
		{
			_accountId = accountId;
			_sqls = new SyncLazyRef<ClientSqls>(() => new ClientSqls(this));
		}


		/// <summary>
		/// The cast holds because the constructor only accepts an IHost.
		/// </summary>
		private IHost Host { get { return (IHost)_host; } }


		public DbClient GetClientById(int id)
		{
			var sqls = _sqls.Value;
			return SelectFirst<DbClient>(sqls.SelectById, new object[] { id }, sqls.WhereId);
		}


		public DbClient GetClientByServerId(string serverId)
		{
			var sqls = _sqls.Value;
			// The values bind in the order accountId, serverId to match WhereServerId, which
			// limits the match to this mapper's account.
			return SelectFirst<DbClient>(sqls.SelectByServerId, new object[] { _accountId, serverId }, sqls.WhereServerId);
		}


		public IList<DbClient> GetClients()
		{
			var sqls = _sqls.Value;
			return SelectList<DbClient>(sqls.SelectAll, new object[] { _accountId }, sqls.WhereAccountId);
		}


		public void CreateClient(DbClient entity)
		{
			// Any AccountId the caller set is overwritten with the mapper's account.
			entity.AccountId = _accountId;
			Create(entity);
			OnClientCreated(entity);
		}


		public bool UpdateClient(DbClient entity, string[] properties, object cacheKey)
		{
			if(_sqls.Value.UpdateSqls.Update(entity, properties, cacheKey) <= 0){
				return false;
			}

			OnClientUpdated(entity, properties);
			return true;
		}


		public bool DeleteClient(int id)
		{
			var sqls = _sqls.Value;
			// When no row is deleted, false is returned before either the host or the event
			// collection is told.
			if(ExecuteNonQuery(sqls.DeleteById, new object[] { id }, sqls.WhereId) <= 0){
				return false;
			}

			// The host hears about the deletion immediately, while ClientDeleted waits for
			// DispatchUpdateEvents.
			Host.OnClientDeleted(id);
			OnClientDeleted(id);
			return true;
		}


		public void DeleteAll()
		{
			var sqls = _sqls.Value;
			// Unlike the account mapper, this binds _accountId to the accountId column, so it
			// removes every client of the account.
			ExecuteNonQuery(sqls.DeleteAll, new object[] { _accountId }, sqls.WhereAccountId);
		}


		protected virtual void OnClientCreated(DbClient entity)
		{
			UpdateEvents.Created(entity);
		}


		protected virtual void OnClientUpdated(DbClient entity, IEnumerable<string> properties)
		{
			UpdateEvents.Updated(entity, properties);
		}


		protected virtual void OnClientDeleted(int id)
		{
			// Deleted records carry only the id, and that id is what ClientDeleted subscribers
			// receive.
			UpdateEvents.Deleted(id);
		}


		protected UpdateEventCollection<DbClient, int> UpdateEvents
		{
			get
			{
				var events = (UpdateEventCollection<DbClient, int>)GetTransactionContext(UpdateEventsKey);
				if(events == null){
					events = new UpdateEventCollection<DbClient, int>(e => e.SysId);
					SetTransactionContext(UpdateEventsKey, events);
					// The dispatcher is attached only when the collection is first created in this
					// context.
					OnCommitted += DispatchUpdateEvents;
				}

				return events;
			}
		}


		protected void DispatchUpdateEvents()
		{
			var events = (UpdateEventCollection<DbClient, int>)GetTransactionContext(UpdateEventsKey);
			foreach(var e in events){
				// Each handler is copied to a local before the null check, so an unsubscribe on
				// another thread cannot null it between the check and the call.
				switch(e.Type){
				case UpdateEventType.Created:
					var created = ClientCreated;
					if(created != null){
						created(e.Entity);
					}
					break;
				case UpdateEventType.Updated:
					var updated = ClientUpdated;
					if(updated != null){
						updated(e.Entity, e.Properties);
					}
					break;
				case UpdateEventType.Deleted:
					var deleted = ClientDeleted;
					if(deleted != null){
						deleted(e.Id);
					}
					break;
				}
			}
		}


		public event Action<DbClient> ClientCreated;
		public event Action<DbClient, HashSet<string>> ClientUpdated;
		public event Action<int> ClientDeleted;


		internal static ILogger Log
		{
			get
			{
				return _log ?? Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbClientMapper)), null) ?? _log;
			}
		}
		
		private class ClientSqls: SqlBuilder
		{
			public ClientSqls(DbClientMapper owner): base(owner)
			{
				WhereId = new string[] { "sysId" };
				WhereAccountId = new string[] { "accountId" };
				// The column order must match the parameter order used in GetClientByServerId.
				WhereServerId = new string[] { "accountId", "serverId" };

				SelectById = SelectSql<DbClient>(WhereId);
				SelectByServerId = SelectSql<DbClient>(WhereServerId);
				SelectAll = SelectSql<DbClient>(WhereAccountId, OrderBy("sysId"));


				UpdateSqls = new TableUpdatorById<DbClient>(owner);
				DeleteById = DeleteSql<DbClient>(WhereId);
				DeleteAll = DeleteSql<DbClient>(WhereAccountId);
			}


			public readonly string[] WhereAccountId;
			public readonly string[] WhereServerId;
			public readonly string[] WhereId;

			public readonly CompiledSql SelectById;
			public readonly CompiledSql SelectByServerId;
			public readonly CompiledSql SelectAll;

			public readonly TableUpdatorById<DbClient> UpdateSqls;
			public readonly CompiledSql DeleteById;
			public readonly CompiledSql DeleteAll;
		}

		/// <summary>
		/// A host passed to DbClientMapper must also accept client-deletion notices.
		/// </summary>
		public interface IHost: IModelMapperHost
		{
			void OnClientDeleted(int clientId);
		}

		private readonly object UpdateEventsKey = new object();
		private readonly int _accountId;
		private readonly SyncLazyRef<ClientSqls> _sqls;

		private static ILogger _log;
	}
}
