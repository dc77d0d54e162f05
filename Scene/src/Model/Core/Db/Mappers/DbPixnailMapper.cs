/*
 * Reads and writes pixnail rows for one account and queues a change record for each successful
 * create, update or delete. The constructor's account id is stamped on new rows and bound first
 * into every account-scoped query. Statements come from the nested PixnailSqls, which is built
 * once and reached through _sqls. Change records collect in the transaction context.
 * DispatchUpdateEvents, attached to OnCommitted when that collection is first made, walks it and
 * raises PixnailCreated, PixnailUpdated or PixnailDeleted. PixnailRef and PixnailView are smaller
 * row shapes read from the same table.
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
	//  DbPixnailMapper
	//

	public class DbPixnailMapper : SqliteMapperBase, IPixnailMapper
	{
		/// <summary>
		/// Bound into every account-scoped query and written onto each created entity.
		/// </summary>
		private readonly int _accountId;
		/// <summary>
		/// Holds the PixnailSqls made by the delegate below, with this mapper as owner; every data
		/// method reads it through Value.
		/// </summary>
		private readonly SyncLazyRef<PixnailSqls> _sqls;


		//
		//	Initialization
		//

		private readonly object UpdateEventsKey = new object();
		public DbPixnailMapper(IModelMapperHost host, int accountId)
			: base(host)
		{
			_accountId = accountId;

			_sqls = new SyncLazyRef<PixnailSqls>(delegate
				{
					return new PixnailSqls(this);
				});
		}



		//
		//  IPixnailMapper interface
		//

		public DbPixnail GetPixnailById(int id)
		{
			var s = _sqls.Value;
			return SelectFirst<DbPixnail>(s.SelectById, new object[] { id }, s.WhereId);
		}


		public IPixnailView GetPixnailViewById(int id)
		{
			var s = _sqls.Value;
			return SelectFirst<PixnailView>(s.SelectViewById, new object[] { id }, s.WhereId);
		}

		public DbPixnail GetPixnailByServerId(string serverId)
		{
			var s = _sqls.Value;
			// The two values follow the order of WhereServerId, account first, so a server id only
			// matches rows of this account.
			return SelectFirst<DbPixnail>(s.SelectByServerId, new object[] { _accountId, serverId }, s.WhereServerId);
		}

		public IList<DbPixnail> GetPixnailsByDigest(string digest)
		{
			var s = _sqls.Value;
			return SelectList<DbPixnail>(s.SelectByDigest, new object[] { _accountId, digest }, s.WhereDigest);
		}
		
		
		/// <summary>
		/// Pages through refs whose delayedAction equals the given action, at most count per call.
		/// Pass null on the first call: a PixnailCursor is made and written back, and that same
		/// object must be passed again to continue. A cursor of any other type fails the cast.
		/// </summary>
		public IList<IPixnailRef> GetPixnailRefsByDelayedAction(PixnailAction action, int count, ref object cursor)
		{
			var s = _sqls.Value;

			var c = (PixnailCursor)cursor;
			if (c == null)
			{
				c = new PixnailCursor();
				cursor = c;
			}

			// The third value feeds the sysId > condition. Example: on the first call the cursor
			// holds -1; with count 50 the query returns 50 rows, the last with Id 120; the cursor
			// becomes 120, so the next call only asks for sysId > 120.
			var list = SelectList<IPixnailRef, PixnailRef>(s.SelectRefByDelayedAction, new object[] { _accountId, (int)action, c.SysId }, s.WhereDelayedActionLimit, 0, count);
			// On an empty page the cursor is left unchanged, so calling again repeats the same
			// query.
			if (list.Count > 0)
			{
				c.SysId = ((ILocalPixnailRef)list[list.Count - 1]).Id;
			}
			return list;
		}
		
		
		
		public void CreatePixnail(DbPixnail entity)
		{
			// Overwrites any caller value so the row always belongs to this mapper's account.
			entity.AccountId = _accountId;
			Create(entity);
			// Queued only after Create returns, so a throwing Create adds no record.
			OnPixnailCreated(entity);
		}
		
		public bool UpdatePixnail(DbPixnail entity, string[] properties, object cacheKey)
		{
			// A result of zero or less means no row changed; nothing is queued and false is
			// returned.
			if (_sqls.Value.UpdateSqls.Update(entity, properties, cacheKey) <= 0)
			{
				return false;
			}
			else
			{
				OnPixnailUpdated(entity, properties);
				return true;
			}
		}
		
		private static readonly string[] DelayedActionProps = new string[] { "delayedAction" };
		public bool UpdatePixnailAction(int pixnailId, PixnailAction delayedAction)
		{
			// Writes only the delayedAction column of the row with this sysId and returns true
			// when a row changed. Unlike UpdatePixnail, it queues no update record.
			return _sqls.Value.UpdateSqls.UpdateById(pixnailId, DelayedActionProps, new object[] { ((int)delayedAction) }, DelayedActionProps) > 0;
		}


		public bool DeletePixnail(int id)
		{
			var s = _sqls.Value;
			// The row is matched by sysId alone, and the delete record is queued only when a row
			// was actually removed.
			if (ExecuteNonQuery(s.DeleteById, new object[] { id }, s.WhereId) <= 0)
			{
				return false;
			}
			else
			{
				OnPixnailDeleted(id);
				return true;
			}
		}

		public void DeleteAll()
		{
			var s = _sqls.Value;
			// Removes every row of this account in one statement; no delete records are queued and
			// the affected count is ignored.
			ExecuteNonQuery(s.DeleteAll, new object[] { _accountId }, s.WhereAccountId);
		}
		
		
		
		//
		//	Update events
		//

		public event Action<DbPixnail> PixnailCreated;
		public event Action<DbPixnail, HashSet<string>> PixnailUpdated;
		public event Action<int> PixnailDeleted;
		
		protected virtual void OnPixnailCreated(DbPixnail entity)
		{
			UpdateEvents.Created(entity);
		}
		
		protected virtual void OnPixnailUpdated(DbPixnail entity, IEnumerable<string> properties)
		{
			UpdateEvents.Updated(entity, properties);
		}
		
		protected virtual void OnPixnailDeleted(int id)
		{
			UpdateEvents.Deleted(id);
		}
		
		/// <summary>
		/// Gets the change collection stored in the transaction context under this instance's
		/// UpdateEventsKey, making it on first use. The collection is keyed by each entity's SysId.
		/// DispatchUpdateEvents is attached to OnCommitted only when the collection is made, so
		/// there is one handler per collection, not one per change.
		/// </summary>
		protected UpdateEventCollection<DbPixnail, int> UpdateEvents
		{
			get
			{
				var coll = (UpdateEventCollection<DbPixnail, int>)GetTransactionContext(UpdateEventsKey);
				if (coll == null)
				{
					coll = new UpdateEventCollection<DbPixnail, int>(e => e.SysId);
					SetTransactionContext(UpdateEventsKey, coll);
					OnCommitted += DispatchUpdateEvents;
				}
				return coll;
			}
		}

		protected void DispatchUpdateEvents()
		{
			// Each event field is copied to a local before its null check, so a handler removed in
			// between is never invoked as null. Event types without a case are skipped.
			foreach (UpdateEvent<DbPixnail, int> e in (UpdateEventCollection<DbPixnail, int>)GetTransactionContext(UpdateEventsKey))
			{
				switch (e.Type)
				{
					case UpdateEventType.Created:
						{
							var f = PixnailCreated;
							if (f != null)
							{
								f(e.Entity);
							}
							break;
						}

					case UpdateEventType.Updated:
						{
							var f = PixnailUpdated;
							if (f != null)
							{
								f(e.Entity, e.Properties);
							}
							break;
						}

					case UpdateEventType.Deleted:
						{
							var f = PixnailDeleted;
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

		private class PixnailSqls : SqlBuilder
		{
			public readonly string[] WhereAccountId;
			public readonly string[] WhereServerId;
			public readonly string[] WhereDigest;
			public readonly string[] WhereId;
			public readonly string[] WhereDelayedActionLimit;
			
			public readonly CompiledSql SelectById;
			public readonly CompiledSql SelectViewById;
			public readonly CompiledSql SelectByServerId;
			public readonly CompiledSql SelectByDigest;
			public readonly CompiledSql SelectRefByDelayedAction;
			public readonly TableUpdatorById<DbPixnail> UpdateSqls;
			public readonly CompiledSql DeleteById;
			public readonly CompiledSql DeleteAll;

			public PixnailSqls(DbPixnailMapper owner)
				: base(owner)
			{
				WhereId = new string[] { "sysId" };
				WhereAccountId = new string[] { "accountId" };
				WhereServerId = new string[] { "accountId", "serverId" };
				WhereDigest = new string[] { "accountId", "digest" };
				// Lines up with the three conditions of SelectRefByDelayedAction: account and
				// action equal, and sysId greater than the cursor value.
				WhereDelayedActionLimit = new string[] { "accountId", "delayedAction", "sysId" };


				SelectById = SelectSql<DbPixnail>(WhereId);
				SelectViewById = SelectSql<DbPixnail, PixnailView>(WhereId);
				SelectByServerId = SelectSql<DbPixnail>(WhereServerId);
				SelectByDigest = SelectSql<DbPixnail>(WhereDigest);
				UpdateSqls = new TableUpdatorById<DbPixnail>(owner);

				SelectRefByDelayedAction = SelectSql<DbPixnail, PixnailRef>(
						WhereAnd().Add(WhereEq("accountId")).Add(WhereEq("delayedAction")).Add(WhereOp("sysId", ">")),
						OrderBy("sysId", true),
						true
					);

				DeleteById = DeleteSql<DbPixnail>(WhereId);
				DeleteAll = DeleteSql<DbPixnail>(WhereAccountId);
			}
		}


		//
		//  Member classes
		//
		
		private class PixnailCursor
		{
			/// <summary>
			/// Starting at -1 lets the first page include every row whose sysId is zero or more.
			/// </summary>
			public int SysId = -1;
		}
		

		[DbTableRef(typeof(DbPixnail), true)]
		public class PixnailRef : IPixnailRef, ILocalPixnailRef
		{
			[DbColumnRef("sysId")]
			public int Id { get; set; }

			[DbColumnRef("localId")]
			public string LocalId { get; set; }

			[DbColumnRef("serverId")]
			public string ServerId { get; set; }
		}


		[DbTableRef(typeof(DbPixnail), true)]
		public class PixnailView : PixnailRef, IPixnailView
		{
			[DbColumnRef("infoLevel")]
			public PhotoInfoLevel InfoLevel { get; set; }

			[DbColumnRef("localAvailability")]
			public int LocalAvailability { get; set; }

			[DbColumnRef("uploadStatus")]
			public PixnailUploadStatus UploadStatus { get; set; }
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
					// If two threads race, CompareExchange keeps only the first logger stored and
					// drops the other.
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbPixnailMapper)), null);
				}
				return _log;
			}
		}
	}
}
