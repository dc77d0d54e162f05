/*
 * Shared state for boot tasks, plus hooks a subclass implements for showing errors and reporting
 * upgrade progress. Database, IsNew and AccountId are written through Interlocked.Exchange.
 */
using System.Threading;
using Zalritia.Common.Data.Impl;

namespace Scene.Boot {
    public abstract class BootTaskContext {
        IDatabase _database;
        int _isNew;
        /// <summary>
        /// Starts at -1 until an account id is assigned.
        /// </summary>
        int _accountId=-1;

        public abstract void ShowErrorAndWait(string caption, string message);
        public abstract void ShowErrorAsync(string caption, string message);
        public abstract void BeginUpgrade();
        public abstract void UpdateUpgradeStatus(string statusMessage);
        public abstract string UniqueDeviceId { get; }

        public BootTaskContext() { }

        public IDatabase Database { get { return _database; } set { Interlocked.Exchange(ref _database, value); } }
        /// <summary>
        /// Held as an int because Interlocked.Exchange has no bool overload: 1 means true and 0
        /// means false, and any positive value reads as true.
        /// </summary>
        public bool IsNew { get { return _isNew>0; } set { Interlocked.Exchange(ref _isNew, value?1:0); } }

        public int AccountId { get { return _accountId; } set { Interlocked.Exchange(ref _accountId, value); } }
    }
}
