/*
 * Stores sync operation rows for one account, selected by group type, group id and operation type,
 * and queues a change record for each successful create, update or delete. Queries by operation
 * can return all matching rows, only their sysIds, the rows for one data id, or a page after a
 * given sysId. The constructor's account id is stamped on new rows and bound first in every
 * account-scoped query. Statements are built once in the nested SyncDataSqls. Change records wait
 * in the transaction context until DispatchUpdateEvents, attached to OnCommitted, raises the
 * matching event for each.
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
	//  DbSyncDataMapper
	//

	public class DbSyncDataMapper : SqliteMapperBase, ISyncDataMapper
	{
		/// <summary>
		/// Bound first into every account-scoped query and written onto each created row.
		/// </summary>
		private readonly int _accountId;
		private readonly SyncLazyRef<SyncDataSqls> _sqls;


		//
		//	Initialization
		//

		private readonly object UpdateEventsKey = new object();
		public DbSyncDataMapper(IModelMapperHost host, int accountId)
			: base(host)
		{
			_accountId = accountId;

			_sqls = new SyncLazyRef<SyncDataSqls>(delegate
				{
					return new SyncDataSqls(this);
				});
		}



		//
		//  ISyncDataMapper interface
		//

		public DbSyncData GetSyncDataById(long id)
		{
			var s = _sqls.Value;
			return SelectFirst<DbSyncData>(s.SelectById, new object[] { id }, s.WhereId);
		}

		public IList<DbSyncData> GetSyncDataByOperation(SyncGroupType group, int groupId, SyncOperationType op)
		{
			var s = _sqls.Value;
			// The enums are cast to int before binding, and the four values follow the order of
			// WhereOperation.
			return SelectList<DbSyncData>(s.SelectByOperation, new object[] { _accountId, (int)group, groupId, (int)op }, s.WhereOperation);
		}

		/// <summary>
		/// Paging is driven by the caller: this returns at most count rows whose sysId is strictly
		/// above exclusiveSysId. Example: exclusiveSysId 0 with count 20 gives the first 20
		/// matching rows; if the last of them has SysId 57, passing 57 next time continues after
		/// it.
		/// </summary>
		public IList<DbSyncData> GetSyncDataByOperation(SyncGroupType group, int groupId, SyncOperationType op, long exclusiveSysId, int count)
		{
			var s = _sqls.Value;
			return SelectList<DbSyncData>(s.SelectByOperationLimit, new object[] { _accountId, (int)group, groupId, (int)op, exclusiveSysId }, s.WhereOperationLimit, 0, count);
		}
		
		public IList<long> GetSyncDataIdsByOperation(SyncGroupType group, int groupId, SyncOperationType op)
		{
			var s = _sqls.Value;
			// Reads only the sysId column, ordered by sysId, so whole rows are not loaded.
			return SelectSingleList<long>(s.SelectIdByOperation, new object[] { _accountId, (int)group, groupId, (int)op }, s.WhereOperation);
		}

		public IList<DbSyncData> GetSyncDataByOperationDataId(SyncGroupType group, int groupId, SyncOperationType op, long dataId)
		{
			var s = _sqls.Value;
			// Same filter as the operation query, plus an exact dataId match.
			return SelectList<DbSyncData>(s.SelectByOperationDataId, new object[] { _accountId, (int)group, groupId, (int)op, dataId }, s.WhereOperationDataId);
		}
		
		
		public void CreateSyncData(DbSyncData entity)
		{
			// Overwrites any caller value so the row belongs to this account.
			entity.AccountId = _accountId;
			Create(entity);
			OnSyncDataCreated(entity);
		}
		
		public bool UpdateSyncData(DbSyncData entity, string[] properties, object cacheKey)
		{
			// If zero or fewer rows changed, false is returned and no update record is queued.
			if (_sqls.Value.UpdateSqls.Update(entity, properties, cacheKey) <= 0)
			{
				return false;
			}
			else
			{
				OnSyncDataUpdated(entity, properties);
				return true;
			}
		}
		
		
		public bool DeleteSyncData(long id)
		{
			var s = _sqls.Value;
			// Matched by sysId alone; the delete record is queued only when a row was removed.
			if (ExecuteNonQuery(s.DeleteById, new object[] { id }, s.WhereId) <= 0)
			{
				return false;
			}
			else
			{
				OnSyncDataDeleted(id);
				return true;
			}
		}

		public void DeleteAll()
		{
			var s = _sqls.Value;
			// Removes every row of this account at once; queues no delete records.
			ExecuteNonQuery(s.DeleteAll, new object[] { _accountId }, s.WhereAccountId);
		}

		public void DeleteSyncDataByGroup(SyncGroupType group, int groupId)
		{
			var s = _sqls.Value;
			// Removes all rows of one group within this account in a single statement. It queues
			// no delete records and ignores the affected count.
			ExecuteNonQuery(s.DeleteByGroupId, new object[] { _accountId, (int)group, groupId }, s.WhereGroupId);
		}
		
		
		
		//
		//	Update events
		//

		public event Action<DbSyncData> SyncDataCreated;
		public event Action<DbSyncData, HashSet<string>> SyncDataUpdated;
		public event Action<long> SyncDataDeleted;
		
		protected virtual void OnSyncDataCreated(DbSyncData entity)
		{
			UpdateEvents.Created(entity);
		}
		
		protected virtual void OnSyncDataUpdated(DbSyncData entity, IEnumerable<string> properties)
		{
			UpdateEvents.Updated(entity, properties);
		}
		
		/// <summary>
		/// Delete records carry only the long id, so SyncDataDeleted handlers get no entity.
		/// </summary>
		protected virtual void OnSyncDataDeleted(long id)
		{
			UpdateEvents.Deleted(id);
		}
		
		/// <summary>
		/// Made on first use for each transaction context under this instance's key, and keyed by
		/// the entity's long SysId. DispatchUpdateEvents is attached to OnCommitted only at that
		/// moment.
		/// </summary>
		protected UpdateEventCollection<DbSyncData, long> UpdateEvents
		{
			get
			{
				var coll = (UpdateEventCollection<DbSyncData, long>)GetTransactionContext(UpdateEventsKey);
				if (coll == null)
				{
					coll = new UpdateEventCollection<DbSyncData, long>(e => e.SysId);
					SetTransactionContext(UpdateEventsKey, coll);
					OnCommitted += DispatchUpdateEvents;
				}
				return coll;
			}
		}

		protected void DispatchUpdateEvents()
		{
			// Records are raised in the order the collection yields them. Each event field is
			// copied to a local before the null check, and unlisted event types are ignored.
			foreach (UpdateEvent<DbSyncData, long> e in (UpdateEventCollection<DbSyncData, long>)GetTransactionContext(UpdateEventsKey))
			{
				switch (e.Type)
				{
					case UpdateEventType.Created:
						{
							var f = SyncDataCreated;
							if (f != null)
							{
								f(e.Entity);
							}
							break;
						}

					case UpdateEventType.Updated:
						{
							var f = SyncDataUpdated;
							if (f != null)
							{
								f(e.Entity, e.Properties);
							}
							break;
						}

					case UpdateEventType.Deleted:
						{
							var f = SyncDataDeleted;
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

		private class SyncDataSqls : SqlBuilder
		{
			public readonly string[] WhereAccountId;
			public readonly string[] WhereOperation;
			public readonly string[] WhereOperationLimit;
			public readonly string[] WhereOperationDataId;
			public readonly string[] WhereGroupId;
			public readonly string[] WhereId;
			
			public readonly CompiledSql SelectById;
			public readonly CompiledSql SelectByOperation;
			public readonly CompiledSql SelectByOperationLimit;
			public readonly CompiledSql SelectIdByOperation;
			public readonly CompiledSql SelectByOperationDataId;
			public readonly TableUpdatorById<DbSyncData> UpdateSqls;
			public readonly CompiledSql DeleteById;
			public readonly CompiledSql DeleteByGroupId;
			public readonly CompiledSql DeleteAll;

			public SyncDataSqls(DbSyncDataMapper owner)
				: base(owner)
			{
				WhereId = new string[] { "sysId" };
				WhereAccountId = new string[] { "accountId" };

				WhereOperation = new string[] { "accountId", "groupType", "groupId", "opType" };
				// These five names match the five values bound by the paging overload and the five
				// conditions of SelectByOperationLimit, the last being sysId greater than.
				WhereOperationLimit = new string[] { "accountId", "groupType", "groupId", "opType", "sysId" };
				WhereOperationDataId = new string[] { "accountId", "groupType", "groupId", "opType", "dataId" };
				WhereGroupId = new string[] { "accountId", "groupType", "groupId" };


				SelectById = SelectSql<DbSyncData>(WhereId);
				SelectByOperation = SelectSql<DbSyncData>(WhereOperation, OrderBy("sysId", true));
				// Selects only the sysId column for GetSyncDataIdsByOperation.
				SelectIdByOperation = SelectSql<DbSyncData>("sysId", WhereOperation, OrderBy("sysId", true));
				
				SelectByOperationLimit = SelectSql<DbSyncData>(
						WhereAnd().Add(WhereEq("accountId")).Add(WhereEq("groupType")).Add(WhereEq("groupId")).Add(WhereEq("opType")).Add(WhereOp("sysId", ">")),
						OrderBy("sysId", true),
						true
					);
				
				SelectByOperationDataId = SelectSql<DbSyncData>(WhereOperationDataId, OrderBy("sysId", true));
				UpdateSqls = new TableUpdatorById<DbSyncData>(owner);
				DeleteById = DeleteSql<DbSyncData>(WhereId);
				// Matches account, group type and group id, as bound by DeleteSyncDataByGroup.
				DeleteByGroupId = DeleteSql<DbSyncData>(WhereGroupId);
				DeleteAll = DeleteSql<DbSyncData>(WhereAccountId);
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
					// Only the first logger stored wins a race between threads.
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbSyncDataMapper)), null);
				}
				return _log;
			}
		}
	}
}
