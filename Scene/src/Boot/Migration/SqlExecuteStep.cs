/*
 * A migration step that runs a list of SQL statements in order on the context it is given, logging
 * each statement before and after it runs.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Sql;

namespace Scene.Boot.Migration
{
	/// <summary>
	/// SQLを指定してDDLを実行するデータスキーマ
	/// </summary>
	public class SqlExecuteStep : MigrateLogicBase, IDataMigrationStep
	{
		#region Fields

		private IList<string> _sqls = new List<string>();

		#endregion

		#region Constructors

		public SqlExecuteStep()
		{
		}

		/// <summary>
		/// Null entries are silently skipped here, whereas AddSql rejects a null with an exception.
		/// </summary>
		public SqlExecuteStep(IEnumerable<string> sqls) {
			foreach(var sql in sqls) {
				if(sql != null) {
					_sqls.Add(sql);
				}
			}
		}

		#endregion
		#region Methods

		/// <summary>
		/// 実行するSQLを追加する
		/// </summary>
		public void AddSql(string sql)
		{
			if(sql == null) {
				throw new ArgumentNullException("sql");
			}

			_sqls.Add(sql);
		}
		#endregion // Methods

		#region Methods

		public override string ToString()
		{
			return _sqls.ToString();
		}

		#endregion

		#region IDataMigrationStep Members

		public void Migrate(IDataContext ctxInTx)
		{
			foreach(var sql in _sqls) {
				ExecuteSql(ctxInTx, sql);
			}
		}

		#endregion

		/// <summary>
		/// Returns the ExecuteNonQuery result, which is the affected-row count for the statement.
		/// </summary>
		public int ExecuteSql(IDataContext ctxInTx, string sql)
		{
			Log.Info("Executing {0}", sql);

			var ret = ctxInTx.Execute<int>(delegate(ISqlStatement s, ISqlDialect d) {
				s.Sql = sql;
				return s.ExecuteNonQuery();
			});

			Log.Info("Executed ret={0}", ret, sql);

			return ret;
		}
	}
}
