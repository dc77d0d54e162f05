/*
 * What model mappers get from their host: the SQL dialect, the current data context, transaction
 * state and events, and values kept per transaction under a key.
 */
using System;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Data;

namespace Scene.Model.Core.Db.Mappers {
	public interface IModelMapperHost {
	    ISqlDialect SqlDialect { get; }

	    IDataContext Current { get; }
	    bool IsInTransaction { get; }
	    event Action Committing;
	    event Action Committed;
	    event Action Rollbacked;
	    object GetTransactionContext(object key);
	    void SetTransactionContext(object key, object value);
	}
}
