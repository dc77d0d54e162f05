/*
 * Gives each thread one shared database context at a time and manages nested read, write and
 * transaction scopes over it. Reference counts make sure only the outermost scope opens, commits,
 * rolls back or disposes. BeginWrite or BeginRead creates or joins the thread's DataContext,
 * BeginTransaction opens or joins its Transaction, and Commit or Dispose on that Transaction
 * drives the DataContext's commit or rollback. Commit and rollback first notify handlers attached
 * to the current transaction through ModelMapperHost, then every registered ModelMapperManager.
 * Managers are built per account by the builder and hold one mapper per entity kind, all sharing a
 * host that reads the thread's current context and cascades deletes between mappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalritia.Common;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Values;
using Scene.Resources;
using System.Threading;

namespace Scene.Model.Core.Db.Mappers {
  /// <summary>
  /// One instance can serve many threads: per-thread state lives only in the static _current, while
  /// the manager list is shared by all threads.
  /// </summary>
  public class DbModelMapperRuntime : IModelMapperRuntime {
    public DbModelMapperRuntime(IHost host) {
      _host = host;
    }

    /// <summary>
    /// Each thread sees only its own context, and because the field is static, two runtime
    /// instances used on the same thread share it.
    /// </summary>
    [ThreadStatic]
    private static DataContext _current;

    private readonly IHost _host;

    private static ILogger _log;
    internal static ILogger Log {
      get {
        // Two threads may both create a logger here, but CompareExchange stores only the first, so
        // every later caller gets the same instance.
        if (_log == null)
          Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(DbModelMapperRuntime)), null);
        return _log;
      }
    }

    public IDisposable BeginWrite() {
      var dc = _current;
      if (dc != null) {
        // A write scope cannot join a read scope, whose context runs a read-only transaction. A
        // write nested in a write only raises the count, so two BeginWrite calls need two Dispose
        // calls before the context closes.
        if (!dc.Write)
          throw new InvalidOperationException("Read operation is in progress");
        dc.AddRef();
        return dc;
      }
      // The outermost write starts no transaction; one opens only through BeginTransaction.
      dc = new DataContext(this, _host.CreateContext(), true);
      _current = dc;
      return dc;
    }

    public IDisposable BeginRead() {
      var dc = _current;
      // A read nested in a write joins the write context and starts no read-only transaction of
      // its own.
      if (dc != null) {
        dc.AddRef();
        return dc;
      }
      dc = new DataContext(this, _host.CreateContext(), false);
      // Started only for a new read context; neither this runtime nor DataContext commits it, and
      // the context is disposed when the last scope ends.
      dc.Context.BeginReadOnlyTransaction();
      _current = dc;
      return dc;
    }

    /// <summary>
    /// Needs a write scope begun on this thread, since the checks read only the calling thread's
    /// current context.
    /// </summary>
    public ITransaction BeginTransaction() {
      var dc = _current;
      if (dc == null)
        throw new InvalidOperationException("BeginWrite is not called.");
      if (!dc.Write)
        throw new InvalidOperationException("In read operation.");

      // Nested calls return the same Transaction with its count raised; each caller must Dispose
      // it exactly once, after its Commit if any.
      return dc.BeginTransaction();
    }

    public IModelMapperBuilder CreateBuilder() {
      return new ModelMapperBuilder(this);
    }

    /// <summary>
    /// Copy-on-write array: writers replace it under the lock, while the On* methods loop over
    /// whichever array they read at loop start, so a manager added or removed mid-notification only
    /// affects later notifications.
    /// </summary>
    private ModelMapperManager[] _managers = new ModelMapperManager[0];
    private readonly object _managersLock = new object();

    private void addManager(ModelMapperManager m) {
      lock (_managersLock) {
        // Registering the same manager twice is ignored, so the array holds each manager once.
        if (_managers.Contains(m))
          return;
        var an = new ModelMapperManager[_managers.Length + 1];
        Array.Copy(_managers, an, _managers.Length);
        an[_managers.Length] = m;
        Interlocked.Exchange(ref _managers, an);
      }
    }
    private void removeManager(ModelMapperManager m) {
      lock (_managersLock) {
        if (!_managers.Contains(m))
          return;
        // Sized one smaller because Contains found m and addManager keeps entries unique.
        var an = new ModelMapperManager[_managers.Length - 1];
        int n = 0;
        foreach (var i in _managers)
          if (!m.Equals(i))
            an[n++] = i;
        Interlocked.Exchange(ref _managers, an);
      }
    }

    /// <summary>
    /// Runs after the transaction's own Committing handlers; a manager that throws stops the loop,
    /// and DataContext.Commit then fails before the database commit.
    /// </summary>
    protected virtual void OnCommitting(ITransaction tx) {
      foreach (var m in _managers)
        m.OnCommitting();
    }
    /// <summary>
    /// Runs after the database commit has already happened; an exception stops the remaining
    /// managers and reaches the committer as ModelWriteException.
    /// </summary>
    protected virtual void OnCommitted(ITransaction tx) {
      foreach (var m in _managers)
        m.OnCommitted();
    }
    /// <summary>
    /// Runs after the database rollback; an exception stops the remaining managers.
    /// </summary>
    protected virtual void OnRollbacked(ITransaction tx) {
      foreach (var m in _managers)
        m.OnRollbacked();
    }

    /// <summary>
    /// Reference-counted handle shared by all nested BeginTransaction callers on one DataContext;
    /// per-transaction context values live here and go away with it.
    /// </summary>
    private class Transaction : ITransaction {
      public Transaction(DataContext owner) {
        _owner = owner;
        _ref = 1;
      }
      private DataContext _owner;
      private int _ref;
      private IDictionary<object, object> _contexts;

      /// <summary>
      /// Returns null both for a missing key and before any value has been set.
      /// </summary>
      public object GetContext(object key) {
        if (_contexts == null) return null;
        object r;
        if (!_contexts.TryGetValue(key, out r)) return null;
        return r;
      }
      public void SetContext(object key, object value) {
        if (_contexts == null) {
          _contexts = new Dictionary<object, object>();
        }
        // Storing null removes the key, so GetContext then returns null as for a key never set.
        if (value == null) {
          _contexts.Remove(key);
          return;
        }

        _contexts[key] = value;
      }
      public void AddRef() {
        _ref++;
      }
      public void Commit() {
        // A nested Commit does nothing, as its holder's Dispose counts down; the database commit
        // runs once, when the outermost holder commits.
        if (_ref > 1) return;
        _owner.Commit(this);
      }

      public void Dispose() {
        // Every holder's Dispose counts down, committed or not, so an inner scope that ends
        // without Commit still lets the outer Commit run; the rollback happens only when the
        // outermost scope is disposed uncommitted.
        if (--_ref > 0) return;
        // After a successful outer Commit, DataContext has already cleared its transaction, so
        // this call does nothing: BeginTransaction, Commit, Dispose goes ref 1, database commit,
        // ref 0, no-op rollback.
        _owner.Rollback(this);
      }
    }
    
    /// <summary>
    /// Per-thread scope state: the database context, whether it was opened for writing, the open
    /// Transaction if any and that transaction's handlers; _ref counts nested BeginRead and
    /// BeginWrite scopes.
    /// </summary>
    private class DataContext : IDisposable {
      private readonly DbModelMapperRuntime _owner;

      public DataContext(DbModelMapperRuntime owner, IDataContext dc, bool write) {
        _owner = owner;
        Context = dc;
        Write = write;
        _ref = 1;
      }

      /// <summary>
      /// Set to null by the last Dispose; validateTx uses that to reject commits after disposal.
      /// </summary>
      public IDataContext Context;

      public readonly bool Write;

      private Transaction _transaction;
      private int _ref;

      public object GetTransactionContext(object key) {
        if (_transaction == null) return null;
        return _transaction.GetContext(key);
      }
      public void SetTransactionContext(object key, object value) {
        // No null check on _transaction: callers reach this through ModelMapperHost, which first
        // checks that a transaction is open.
        _transaction.SetContext(key, value);
      }

      #region Events
      /// <summary>
      /// Handlers attached through ModelMapperHost for the current transaction only; Commit and
      /// Rollback clear all three.
      /// </summary>
      public event Action Committing;

      public event Action Committed;

      public event Action Rollbacked;
      #endregion

      public bool IsInTransaction { get { return _transaction != null; } }
      /// <summary>
      /// The first call opens the database transaction; later calls share the same Transaction and
      /// raise its count.
      /// </summary>
      public Transaction BeginTransaction() {
        if (_transaction != null) {
          _transaction.AddRef();
          return _transaction;
        }
        Context.BeginTransaction();
        _transaction = new Transaction(this);
        return _transaction;
      }
      /// <summary>
      /// Order is local Committing handlers, global ones, database commit, then local and global
      /// Committed. A failure in either Committing stage throws before the database commit, leaving
      /// _transaction set for the outer Dispose to roll back.
      /// </summary>
      public void Commit(Transaction tx) {
        validateTx(tx);
        var h = Committing; if (h != null) {
          try {
            h();
          }
          catch (Exception ex) {
            LogUtil.Warn(Log, ex, "Unhandled error in Committing events.");
            throw new ModelWriteException(ModelTexts.Model_CommitFailed, ex);
          }
        }
        try {
          _owner.OnCommitting(tx);
        }
        catch (Exception ex) {
          LogUtil.Warn(Log, ex, "Unhandled error in Committing(global) events.");
          throw new ModelWriteException(ModelTexts.Model_CommitFailed, ex);
        }

        Context.CommitTransaction();
        // One commit should leave the database context outside any transaction; if it does not,
        // the commit is reported as failed and _transaction stays set.
        if (Context.IsInTransaction) {
          Log.Warn("Begin/Commit missmatch.");
          throw new ModelWriteException(ModelTexts.Model_CommitFailed);
        }

        h = Committed; if (h != null) {
          try {
            h();
          }
          catch (Exception ex) {
            // Errors from local Committed handlers are only logged, since the data is already
            // committed; the global stage below rethrows instead.
            LogUtil.Warn(Log, ex, "Unhandled error in Committed events.");
          }
        }
        try {
          _owner.OnCommitted(tx);
        }
        catch (Exception ex) {
          LogUtil.Warn(Log, ex, "Unhandled error in Committed(global) events.");
          throw new ModelWriteException(ModelTexts.Model_CommitFailed, ex);
        }

        // The transaction stays set while handlers run, so they can still read transaction
        // context; if a global Committed handler throws, this line is skipped and the transaction
        // stays attached. This transaction's handlers are dropped with it.
        _transaction = null;
        Committing = null;
        Committed = null;
        Rollbacked = null;
      }
      public void Rollback(Transaction tx) {
        // Returns early when Commit already cleared the transaction, the normal path for Dispose
        // after Commit.
        if (_transaction == null)
          return;
        validateTx(tx);

        // Rolled back before any handler runs, so a throwing handler cannot keep the database
        // transaction open.
        Context.RollbackTransaction();

        var h = Rollbacked; if (h != null) {
          try {
            h();
          }
          catch (Exception ex) {
            LogUtil.Warn(Log, ex, "Unhandled error in Rollbacked events.");
          }
        }
        try {
          _owner.OnRollbacked(tx);
        }
        catch (Exception ex) {
          LogUtil.Warn(Log, ex, "Unhandled error in Rollbacked(global) events.");
          // A throw here skips the clearing below, leaving _transaction and its handlers attached.
          throw new ModelWriteException(ModelTexts.Model_CommitFailed, ex);
        }

        _transaction = null;
        Committing = null;
        Committed = null;
        Rollbacked = null;
      }
      private void validateTx(Transaction tx) {
        if (Context == null)
          throw new ObjectDisposedException("DbAccess");
        // Rejects a Transaction object that is not the one currently open on this context.
        if (tx != _transaction)
          throw new InvalidOperationException("Invalid transaction.");
      }
      public void AddRef() {
        _ref++;
      }
      public void Dispose() {
        // A Dispose after the context closed does nothing, so _ref is never decremented past that
        // point.
        if (Context == null) return;
        if (--_ref > 0) return;
        // Compares against the calling thread's slot, so it is only cleared when the last Dispose
        // runs on the thread that holds this context.
        if (_current == this) _current = null;

        Context.Dispose();
        Context = null;
        // Dropped without calling Rollback, so no Rollbacked handlers run for it.
        _transaction = null;
      }

      public override string ToString() {
        return "DataContext[active=" + (Context != null) + ", tx=" + (_transaction != null) + "]";
      }
    };

    /// <summary>
    /// Gives account access before any per-account manager exists: its account mapper gets
    /// accountId -1 and a host with no manager, so delete cascades guarded by a null-manager check
    /// do nothing.
    /// </summary>
    protected class ModelMapperBuilder : IModelMapperBuilder {
      public ModelMapperBuilder(DbModelMapperRuntime owner) {
        _owner = owner;
        _account = new DbAccountMapper(new ModelMapperHost(owner), -1);
      }

      private readonly DbModelMapperRuntime _owner;
      private readonly DbAccountMapper _account;

      #region IModelMapperBuilder Members

      public DbAccount GetAccountById(int id) {
        return _account.GetAccountById(id);
      }

      public DbProfile CreateAccount(DbAccount account) {
        return _account.CreateAccount(account);
      }

      public bool UpdateAccount(DbAccount entity, string[] properties) {
        return _account.UpdateAccount(entity, properties, null);
      }

      /// <summary>
      /// Each call builds a new manager, which stays registered with the runtime until disposed.
      /// </summary>
      public IModelMapperManager Create(int accountId) {
        return new ModelMapperManager(_owner, accountId);
      }
      #endregion
    }

    /// <summary>
    /// Bundles one mapper per entity kind for one account, all sharing one host, and receives the
    /// runtime's global commit events while registered.
    /// </summary>
    protected class ModelMapperManager : IModelMapperManager {
      public ModelMapperManager(DbModelMapperRuntime owner, int accountId) {
        _owner = owner;
        _accountId = accountId;
        _host = new ModelMapperHost(owner, this);
        _account = new DbAccountMapper(_host, accountId);
        _client = new DbClientMapper(_host, accountId);
        _profile = new DbProfileMapper(_host, accountId);
        _photo = new DbPhotoMapper(_host, accountId);
        _pixnail = new DbPixnailMapper(_host, accountId);
        _importSource = new DbImportSourceMapper(_host, accountId);
        _sourceFolder = new DbSourceFolderMapper(_host, accountId);
        _syncData = new DbSyncDataMapper(_host, accountId);
        _delayedTask = new DbDelayedTaskMapper(_host, accountId);
        // Registering lets OnCommitting, OnCommitted and OnRollbacked reach this manager's events;
        // Dispose undoes it.
        owner.addManager(this);
      }

      public void DeleteAll() {
        // Requires an open transaction on the calling thread before any mapper deletes.
        if (!_host.IsInTransaction)
          throw new InvalidOperationException("Not in transaction");

        _account.DeleteAll();
        _client.DeleteAll();
        _profile.DeleteAll();
        _photo.DeleteAll();
        _pixnail.DeleteAll();
        _importSource.DeleteAll();
        _sourceFolder.DeleteAll();
        _syncData.DeleteAll();
        _delayedTask.DeleteAll();
      }

      private readonly DbModelMapperRuntime _owner;
      private readonly ModelMapperHost _host;
      private readonly int _accountId;

      private readonly DbAccountMapper _account;
      private readonly DbClientMapper _client;
      private readonly DbProfileMapper _profile;
      private readonly DbPhotoMapper _photo;
      private readonly DbPixnailMapper _pixnail;
      private readonly DbImportSourceMapper _importSource;
      private readonly DbSourceFolderMapper _sourceFolder;
      private readonly DbSyncDataMapper _syncData;
      private readonly DbDelayedTaskMapper _delayedTask;

      #region IModelMapperManager Members

      public DbAccountMapper Account { get { return _account; } }
      IAccountMapper IModelMapperManager.Account { get { return Account; } }

      public DbClientMapper Client { get { return _client; } }
      IClientMapper IModelMapperManager.Client { get { return Client; } }

      public DbProfileMapper Profile { get { return _profile; } }
      IProfileMapper IModelMapperManager.Profile { get { return Profile; } }

      public DbPhotoMapper Photo { get { return _photo; } }
      IPhotoMapper IModelMapperManager.Photo { get { return Photo; } }

      public DbPixnailMapper Pixnail { get { return _pixnail; } }
      IPixnailMapper IModelMapperManager.Pixnail { get { return Pixnail; } }

      public DbImportSourceMapper ImportSource { get { return _importSource; } }
      IImportSourceMapper IModelMapperManager.ImportSource { get { return ImportSource; } }

      public DbSourceFolderMapper SourceFolder { get { return _sourceFolder; } }
      ISourceFolderMapper IModelMapperManager.SourceFolder { get { return SourceFolder; } }

      public DbSyncDataMapper SyncData { get { return _syncData; } }
      ISyncDataMapper IModelMapperManager.SyncData { get { return SyncData; } }

      public DbDelayedTaskMapper DelayedTask { get { return _delayedTask; } }
      IDelayedTaskMapper IModelMapperManager.DelayedTask { get { return DelayedTask; } }



      /// <summary>
      /// Only unregisters from the runtime; the mappers are not disposed here.
      /// </summary>
      public void Dispose() {
        _owner.removeManager(this);
      }
      #endregion

      public override string ToString() {
        return "ModelMapperManager[" + _accountId + "]";
      }

      #region events


      public event Action Committing;

      public event Action Committed;

      public event Action Rollbacked;

      #endregion

      /// <summary>
      /// Unlike the per-transaction handlers on DataContext, these events are never cleared, so
      /// subscriptions last until removed.
      /// </summary>
      protected internal virtual void OnCommitting() {
        var h = Committing; if (h != null) h();
      }
      protected internal virtual void OnCommitted() {
        var h = Committed; if (h != null) h();
      }
      protected internal virtual void OnRollbacked() {
        var h = Rollbacked; if (h != null) h();
      }
    }

    /// <summary>
    /// Bridge from mappers to the runtime: it reads the calling thread's context on each use and
    /// carries the callbacks by which one mapper's delete cascades to others.
    /// </summary>
    protected class ModelMapperHost : IModelMapperHost, DbImportSourceMapper.IHost, DbSourceFolderMapper.IHost, DbClientMapper.IHost, DbPhotoMapper.IHost {
      private readonly DbModelMapperRuntime _owner;
      private readonly ModelMapperManager _manager;
      private readonly ISqlDialect _sql;
      /// <summary>
      /// Used by the builder; it leaves _manager null.
      /// </summary>
      internal ModelMapperHost(DbModelMapperRuntime owner) {
        _owner = owner;
        _sql = _owner._host.SqlDialect;
      }
      public ModelMapperHost(DbModelMapperRuntime owner, ModelMapperManager manager)
        : this(owner) {
        if (manager == null) throw new ArgumentNullException("manager");
        _manager = manager;
      }

      #region IModelMapperHost Members

      public ISqlDialect SqlDialect { get { return _sql; } }

      public IDataContext Current {
        // Null when the thread has no open read or write scope.
        get { var dc = _current; return dc == null ? null : dc.Context; }
      }

      public bool IsInTransaction {
        get { var dc = _current; return dc != null && dc.IsInTransaction; }
      }

      /// <summary>
      /// Adding needs an open transaction and ties the handler to it, so it fires for that
      /// transaction only. Removing outside any scope is silently ignored.
      /// </summary>
      public event Action Committing {
        add { ensureContextInTx().Committing += value; }
        remove { var dc = _current; if (dc != null) dc.Committing -= value; }
      }

      public event Action Committed {
        add { ensureContextInTx().Committed += value; }
        remove { var dc = _current; if (dc != null) dc.Committed -= value; }
      }
      public event Action Rollbacked {
        add { ensureContextInTx().Rollbacked += value; }
        remove { var dc = _current; if (dc != null) dc.Rollbacked -= value; }
      }

      public object GetTransactionContext(object key) {
        // Returns null, not an error, when no scope is open, the same as an unset key.
        var dc = _current;
        if (dc == null)
          return null;
        return dc.GetTransactionContext(key);
      }
      public void SetTransactionContext(object key, object value) {
        ensureContextInTx().SetTransactionContext(key, value);
      }

      /// <summary>
      /// Static because it reads only the per-thread slot, not this host's state.
      /// </summary>
      private static DataContext ensureContextInTx() {
        var dc = _current;
        if (dc == null)
          throw new InvalidOperationException("No data operation.");
        if (!dc.IsInTransaction)
          throw new InvalidOperationException("Not in transaction.");
        return dc;
      }

      #endregion

      #region IClientMapperHost
      /// <summary>
      /// Deleting a client deletes its import sources; a host without a manager skips the cascade.
      /// </summary>
      public void OnClientDeleted(int clientId) {
        if (_manager != null)
          _manager.ImportSource.DeleteImportSourcesByClientId(clientId);
      }
      #endregion

      #region IImportSourceMapperHost
      /// <summary>
      /// Removes the source's photos, then its folders, then its sync data.
      /// </summary>
      public void OnImportSourceDeleted(int sourceId) {
        if (_manager != null) {
          _manager.Photo.DeletePhotosByContainerId(PhotoType.ImportSource, sourceId, false);
          _manager.SourceFolder.DeleteSourceFoldersBySourceId(sourceId);
          _manager.SyncData.DeleteSyncDataByGroup(SyncGroupType.ImportSource, sourceId);
        }
      }

      #endregion

      #region ISourceFolderHost
      public void OnSourceFolderDeleted(int folderId) {
        _manager.Photo.DeletePhotosByRefId(PhotoType.ImportSource, folderId, false);
        _manager.SyncData.DeleteSyncDataByGroup(SyncGroupType.SourceFolder, folderId);
      }
      #endregion

      #region IPhotoMapperHost
      public void OnPhotoAdded(DbPhoto photo) {
      }
      public void OnPhotoDeleted(IPhotoRef photo) {
        // Sets the linked pixnail's action to Delete through the manager's pixnail mapper.
        _manager.Pixnail.UpdatePixnailAction(photo.PixnailId, PixnailAction.Delete);
      }
      #endregion
    }

    /// <summary>
    /// CreateContext is called once per outermost BeginRead or BeginWrite on a thread; SqlDialect
    /// is read once per ModelMapperHost.
    /// </summary>
    public interface IHost {
      IDataContext CreateContext();
      ISqlDialect SqlDialect { get; }
    }
  }
}
