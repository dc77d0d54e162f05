/*
 * Loads or creates the local account, its profile and its client record inside one write-locked
 * transaction, then exposes them together with a mapper manager built for that account. Execute
 * opens the write scope and the transaction and hands a builder to ExecuteInTx; Commit runs only
 * if ExecuteInTx returns without throwing. When the stored account id fails IsValidSysId, a new
 * unregistered account and a Windows client for this machine are created and linked. Otherwise the
 * account, profile and client are read back, and if any one of them is missing the method runs
 * again with the id reset to -1. For an existing account, each import source of the client is kept
 * in ThisSources if it has a root folder on the server, and deleted if not.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Logic.Sync;
using Scene.Model.Util;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic
{
    public class ModelInitLogic
    {
        private CoreService.IHost _host;
        private int _accountId;
        /// <summary>
        /// Shared by all instances and filled lazily by the Log property.
        /// </summary>
        private static ILogger _log;

        public DbAccount Account { get; private set; }
        public DbProfile Profile { get; private set; }
        public DbClient Client { get; private set; }
        /// <summary>
        /// 登録した転送元フォルダのルートオブジェクト
        /// </summary>
        public IList<Tuple<DbImportSource, DbSourceFolder>> ThisSources { get; private set; }
        /// <summary>
        /// Set at the end of ExecuteInTx to the manager built for the loaded or created account, so
        /// it stays null until a run of ExecuteInTx reaches its end.
        /// </summary>
        public IModelMapperManager MapperManager { get; private set; }

        public ModelInitLogic(CoreService.IHost host, int accountId)
        {
            _host = host;
            _accountId = accountId;
        }

        public void Execute()
        {
            var runtime = _host.ModelRuntime;
            using (runtime.BeginWrite())
            {
                using (var tx = runtime.BeginTransaction())
                {
                    var builder = runtime.CreateBuilder();
                    ExecuteInTx(builder);
                    tx.Commit();
                }
            }
        }

        protected virtual void ExecuteInTx(IModelMapperBuilder builder)
        {
            // Reset on every call, including the recursive re-runs below, so the list only holds
            // sources found by the run that finishes.
            ThisSources = new List<Tuple<DbImportSource, DbSourceFolder>>();
            IModelMapperManager manager;

            // An id rejected by IsValidSysId takes this branch and builds a fresh account with a
            // new local id, stamped with the host's language, time-zone offset and the current UTC
            // time.
            if (!ModelConstants.IsValidSysId(_accountId))
            {
                var now = DateTime.UtcNow;
                var account = new DbAccount
                {
                    LocalId = ModelUtil.NewId(),
                    Gender = Gender.Unknown,
                    Status = AccountStatus.NotRegistered,
                    Lang = _host.PreferredLanguageCode,
                    TimeZoneOffset = _host.TimeZoneOffset,
                    RegisteredAt = now
                };
                Profile = builder.CreateAccount(account);
                Account = account;

                // Created only after CreateAccount, because it is keyed by the SysId read from the
                // account object that was passed to CreateAccount.
                manager = builder.Create(account.SysId);

                // クライアント登録
                var client = new DbClient
                {
                    Type = ModelExtensions.ToServerValue(ClientType.Windows),
                    Name = _host.MachineName,
                    Model = _host.HardwareModel,
                    UniqueDeviceId = _host.InstallId
                };
                manager.Client.CreateClient(client);
                // The client's SysId, read after CreateClient, is written back so the account
                // points at its client; only the ClientId column is named in the update.
                account.ClientId = client.SysId;
                manager.Account.UpdateAccount(account, new[] { "ClientId" }, null);
                Client = client;
            }
            else
            {
                Account = builder.GetAccountById(_accountId);
                if (Account == null)
                {
                    // A stale id is dropped: the id is set to -1 and ExecuteInTx runs again with
                    // the same builder inside the open transaction, so Commit in Execute waits
                    // until that inner run returns.
                    Log.Warn("No account id={0}", _accountId);
                    _accountId = -1;
                    ExecuteInTx(builder);
                    return;
                }

                manager = builder.Create(Account.SysId);
                Profile = manager.Profile.GetProfileById(Account.ProfileId);
                if (Profile == null)
                {
                    Log.Warn("No profile id={0}", _accountId);
                    _accountId = -1;
                    ExecuteInTx(builder);
                    return;
                }

                Client = manager.Client.GetClientById(Account.ClientId);
                if (Client == null)
                {
                    Log.Warn("No client id={0}", _accountId);
                    _accountId = -1;
                    ExecuteInTx(builder);
                    return;
                }

                var sourceFolderDao = manager.SourceFolder;

                foreach (var src in manager.ImportSource.GetImportSourcesByClientId(Client.SysId))
                {
                    IList<DbSourceFolder> children;
                    // Builds the source's folder tree from its flat folder list and returns the
                    // root; a source with no root, or with a root not marked as in the server, is
                    // deleted and skipped.
                    var root = SyncUtil.CreateFolderTree(sourceFolderDao.GetSourceFoldersBySourceId(src.SysId), -1, out children);
                    if (root == null || !root.IsInServer)
                    {
                        Log.Warn("ImportSource without root folder? delete! id={0}, deviceId={1}, path={2}", src.SysId, src.DeviceId, src.Path);
                        manager.ImportSource.DeleteImportSource(src.SysId);
                        continue;
                    }
                    ThisSources.Add(new Tuple<DbImportSource, DbSourceFolder>(src, root));
                }
            }

            MapperManager = manager;
        }

        internal static ILogger Log
        {
            get
            {
                // CompareExchange stores the new logger only if the field is still null, so
                // concurrent first calls may each create a logger, but all of them return the one
                // that was stored first.
                if (_log == null)
                {
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(ModelInitLogic)), null);
                }
                return _log;
            }
        }
    }
}
