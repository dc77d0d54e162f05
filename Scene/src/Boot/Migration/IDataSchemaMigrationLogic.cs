/*
 * Two migration contracts, both acting on a passed data context: whole-schema logic that reports
 * its resulting version, and single steps.
 */
using Zalritia.Common.Data;

namespace Scene.Boot.Migration {
    public interface IDataSchemaMigrationLogic {
        /// <summary>New current schema version.</summary>
        int SchemaVersion { get; }
        void Migrate(IDataContext ctxInTx);
    }

    public interface IDataMigrationStep {
        void Migrate(IDataContext ctxInTx);
    }
}
