/*
 * Describes one schema version's migration as an ordered list of steps, chained to the logic for
 * the previous version. Migrating runs the whole chain oldest first, so each version's steps see
 * the schema left by the versions before it.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common.Data;

namespace Scene.Boot.Migration
{
	/// <summary>
	/// Data schemaの移行ロジック
	/// </summary>
	public class DataSchemaMigrationLogic : MigrateLogicBase, IDataSchemaMigrationLogic
	{
		#region Fields

		private IDataSchemaMigrationLogic _prevLogic;
		private int _version;

		private IList<IDataMigrationStep> _steps = new List<IDataMigrationStep>();

		#endregion // Fields
		#region Constructors

		public DataSchemaMigrationLogic(int version, IDataSchemaMigrationLogic prevLogic)
		{
			_version = version;
			_prevLogic = prevLogic;
		}

		#endregion // Constructors
		#region Methods

		public void AddStep(IDataMigrationStep step)
		{
			if(step == null) {
				throw new ArgumentNullException("step");
			}
			_steps.Add(step);
		}

		#endregion
		#region IDataSchemaMigrationLogic Members

		public int SchemaVersion
		{
			get { return _version; }
		}

		/// <summary>
		/// The recursion runs the previous link before this version's steps; with v3 chained to v2
		/// and v2 to null, v2's steps run and then v3's.
		/// </summary>
		public void Migrate(IDataContext ctxInTx)
		{
			if(_prevLogic != null) {
				_prevLogic.Migrate(ctxInTx);
			}

			foreach(var step in _steps) {
				step.Migrate(ctxInTx);
			}
		}

		#endregion

		#region Methods

		public override string ToString()
		{
			return _version + ":" + _steps.ToString();
		}

		#endregion
	}
}
