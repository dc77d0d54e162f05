/*
 * Reads and writes profile rows for one account and queues a change record for each successful
 * create, update or delete. The constructor's account id is stamped on new rows and bound into
 * account-scoped queries. Statements are built once in the nested ProfileSqls and read through
 * _sqls. Records collect in the transaction context. DispatchUpdateEvents, attached to OnCommitted
 * when that collection is first made, raises ProfileCreated, ProfileUpdated or ProfileDeleted for
 * each record.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Util;
using Zalritia.Common.Logging;
using Scene.Model.Values;
using Scene.Model.Core;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Db.Entities;

namespace Scene.Model.Core.Db.Mappers
{
	//
	//  DbProfileMapper
	//

	public class DbProfileMapper : SqliteMapperBase, IProfileMapper
	{
		/// <summary>
		/// Bound into every account-scoped query and written onto each created profile.
		/// </summary>
		private readonly int _accountId;
		private readonly SyncLazyRef<ProfileSqls> _sqls;


		//
		//	Initialization
		//

		private readonly object UpdateEventsKey = new object();
		public DbProfileMapper(IModelMapperHost host, int accountId)
			: base(host)
		{
			_accountId = accountId;

			_sqls = new SyncLazyRef<ProfileSqls>(delegate
				{
					return new ProfileSqls(this);
				});
		}



		//
		//  IProfileMapper interface
		//

		public DbProfile GetProfileById(int id)
		{
			var s = _sqls.Value;
			return SelectFirst<DbProfile>(s.SelectById, new object[] { id }, s.WhereId);
		}


		public DbProfile GetProfileByServerId(string serverId)
		{
			var s = _sqls.Value;
			// The server id is compared with the userServerId column, and only among rows of this
			// account.
			return SelectFirst<DbProfile>(s.SelectByServerId, new object[] { _accountId, serverId }, s.WhereServerId);
		}

		public IList<DbProfile> GetProfiles()
		{
			var s = _sqls.Value;
			// Returns every profile of this account, ordered by sysId as SelectAll was built.
			return SelectList<DbProfile>(s.SelectAll, new object[] { _accountId }, s.WhereAccountId);
		}
		
		
		
		public void CreateProfile(DbProfile entity)
		{
			// Overwrites any caller value so the new row belongs to this account.
			entity.AccountId = _accountId;
			Create(entity);
			OnProfileCreated(entity);
		}
		
		public bool UpdateProfile(DbProfile entity, string[] properties, object cacheKey)
		{
			// If zero or fewer rows changed, false is returned and nothing is queued.
			if (_sqls.Value.UpdateSqls.Update(entity, properties, cacheKey) <= 0)
			{
				return false;
			}
			else
			{
				OnProfileUpdated(entity, properties);
				return true;
			}
		}


		public bool DeleteProfile(int id)
		{
			var s = _sqls.Value;
			// Matched by sysId alone; the delete record is queued only when a row was removed.
			if (ExecuteNonQuery(s.DeleteById, new object[] { id }, s.WhereId) <= 0)
			{
				return false;
			}
			else
			{
				OnProfileDeleted(id);
				return true;
			}
		}

		public void DeleteAll()
		{
			var s = _sqls.Value;
			// Removes this account's rows in bulk; no delete records are queued.
			ExecuteNonQuery(s.DeleteAll, new object[] { _accountId }, s.WhereAccountId);
		}
		
		
		
		//
		//	Update events
		//

		public event Action<DbProfile> ProfileCreated;
		public event Action<DbProfile, HashSet<string>> ProfileUpdated;
		public event Action<int> ProfileDeleted;
		
		protected virtual void OnProfileCreated(DbProfile entity)
		{
			UpdateEvents.Created(entity);
		}
		
		protected virtual void OnProfileUpdated(DbProfile entity, IEnumerable<string> properties)
		{
			UpdateEvents.Updated(entity, properties);
		}
		
		protected virtual void OnProfileDeleted(int id)
		{
			UpdateEvents.Deleted(id);
		}
		
		/// <summary>
		/// Makes one change collection per transaction context, keyed by SysId, on first use.
		/// DispatchUpdateEvents is attached to OnCommitted only when the collection is made, so
		/// each collection gets one handler.
		/// </summary>
		protected UpdateEventCollection<DbProfile, int> UpdateEvents
		{
			get
			{
				var coll = (UpdateEventCollection<DbProfile, int>)GetTransactionContext(UpdateEventsKey);
				if (coll == null)
				{
					coll = new UpdateEventCollection<DbProfile, int>(e => e.SysId);
					SetTransactionContext(UpdateEventsKey, coll);
					OnCommitted += DispatchUpdateEvents;
				}
				return coll;
			}
		}

		protected void DispatchUpdateEvents()
		{
			// Each event field is read into a local before the null check, so a handler removed
			// meanwhile is not invoked as null. Unlisted event types are ignored.
			foreach (UpdateEvent<DbProfile, int> e in (UpdateEventCollection<DbProfile, int>)GetTransactionContext(UpdateEventsKey))
			{
				switch (e.Type)
				{
					case UpdateEventType.Created:
						{
							var f = ProfileCreated;
							if (f != null)
							{
								f(e.Entity);
							}
							break;
						}

					case UpdateEventType.Updated:
						{
							var f = ProfileUpdated;
							if (f != null)
							{
								f(e.Entity, e.Properties);
							}
							break;
						}

					case UpdateEventType.Deleted:
						{
							var f = ProfileDeleted;
							if (f != null)
							{
								f(e.Id);
							}
							break;
						}
				}
			}
		}
		

		//
		//  SQL generators
		//

		private class ProfileSqls : SqlBuilder
		{
			public readonly string[] WhereAccountId;
			public readonly string[] WhereServerId;
			public readonly string[] WhereId;
			
			public readonly CompiledSql SelectById;
			public readonly CompiledSql SelectByServerId;
			public readonly CompiledSql SelectAll;
			public readonly TableUpdatorById<DbProfile> UpdateSqls;
			public readonly CompiledSql DeleteById;
			public readonly CompiledSql DeleteAll;

			public ProfileSqls(DbProfileMapper owner)
				: base(owner)
			{
				WhereId = new string[] { "sysId" };
				WhereAccountId = new string[] { "accountId" };
				// The second value bound by GetProfileByServerId goes to the userServerId column.
				WhereServerId = new string[] { "accountId", "userServerId" };

				SelectById = SelectSql<DbProfile>(WhereId);
				SelectByServerId = SelectSql<DbProfile>(WhereServerId);
				SelectAll = SelectSql<DbProfile>(WhereAccountId, OrderBy("sysId", true));
				UpdateSqls = new TableUpdatorById<DbProfile>(owner);
				DeleteById = DeleteSql<DbProfile>(WhereId);
				DeleteAll = DeleteSql<DbProfile>(WhereAccountId);
			}
		}


		//
		//	Logging
		//

		private static ILogger _log;
		internal static ILogger Log
		{
			get
			{
				if (_log == null)
				{
					// Racing threads may each fetch a logger, but only the first one stored is
					// kept.
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbProfileMapper)), null);
				}
				return _log;
			}
		}
	}
}
