/*
 * Creates a new DataContextImpl on each call, all sharing the one database passed at construction.
 */
using Zalritia.Common.Data.Schema;

namespace Zalritia.Common.Data.Impl {
    public class DataContextFactory : IDataContextFactory {
        private IDatabase _database;

        public DataContextFactory(IDatabase database) {
            _database = database;
        }

        public IDataContext Create() {
            return new DataContextImpl(_database);
        }
    }
}
