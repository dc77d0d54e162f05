/*
 * Groups several schema migration logics under one reported schema version and runs them one after
 * another on the same data context. Logics run in the order AddLogic received them; nothing here
 * sorts them by version, so callers must add them in ascending order.
 */
using System.Collections.Generic;
using System.Text;
using Zalritia.Common.Data;

namespace Scene.Boot.Migration
{
	/// <summary>
	/// 複数のスキーマ移行ロジックをまとめて扱う。
	/// バージョンは最上位のバージョンで移行処理は各バージョンの移行処理をバージョン順に行う。
	/// </summary>
	public class CompositeDataMigrationLogic : IDataSchemaMigrationLogic
	{
		#region Fields

		private int _schemaVersion;
		private IList<IDataSchemaMigrationLogic> _logics = new List<IDataSchemaMigrationLogic>(); // 昇順で格納されているバージョン

		#endregion

		#region Constructors

		/// <summary>
		/// 初期化情報を指定して、オブジェクトの初期化を行います。
		/// </summary>
		public CompositeDataMigrationLogic(int schemaVersion)
		{
			_schemaVersion = schemaVersion;
		}

		#endregion // Constructors

		#region IDataSchemaMigrationLogic Members

		public int SchemaVersion
		{
			get { return _schemaVersion; }
		}

		/// <summary>
		/// Each logic runs on the same context passed in, so all of them share its transaction; an
		/// empty list does nothing.
		/// </summary>
		public void Migrate(IDataContext ctxInTx)
		{
			foreach(var logic in _logics) {
				logic.Migrate(ctxInTx);
			}
		}
		#endregion

		#region Methods

		public void AddLogic(IDataSchemaMigrationLogic logic)
		{
			_logics.Add(logic);
		}

		public int LogicCount
		{
			get { return _logics.Count; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Lists the child versions in insertion order; children at versions 2 and 3 give
		/// "CompositeDataMigrationLogic[2-&gt;3]", and no children give
		/// "CompositeDataMigrationLogic[]".
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("CompositeDataMigrationLogic[");
			for(int i = 0; i < _logics.Count; i++) {
				if(i > 0) {
					sb.Append("->");
				}
				sb.Append(_logics[i].SchemaVersion);
			}
			sb.Append("]");

			return sb.ToString();
		}
		#endregion // Methods
	}
}
