/*
 * Asks the server whether this client needs an update, but only for the client that belongs to the
 * current account. BeginExecute fails the logic for any other client; otherwise it queues
 * CheckUpdate as a read task. That task takes the total from the upload statistics of source
 * photos, sends it in a negotiate request, and completes this logic with the server's result when
 * the request succeeds.
 */
using System;
using Zalritia.Common;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sys
{
    /// <summary>
    /// モデルの更新チェック処理
    /// </summary>
    public class ClientCheckUpdateLogic : ModelLogicBase<RnClientNegotiationResult, IBasicLogicHost>
    {
        private readonly CClient _client;
        private IPhotoMapper _photoDb;
        private IModelServerInternalAccessor _server;

        public ClientCheckUpdateLogic(IBasicLogicHost host, IPhotoMapper photoDb, IModelServerInternalAccessor server, CClient client, TaskPriority priority)
            : base(host, priority)
        {
            _client = client;
            _photoDb = photoDb;
            _server = server;
        }

        protected override void BeginExecute()
        {
            // A mismatch with the account's ClientId fails the logic before any database read or
            // server call.
            if (_client.Id != CurrentAccount.ClientId)
            {
                Log.Warn("Not this client. current={0}, input={1}", CurrentAccount.ClientId, _client.Id);
                Failed(new InvalidOperationException("Not this client."));
                return;
            }
            BeginCheckUpdate();
        }

        /// <summary>
        /// サーバで確認
        /// </summary>
        protected void BeginCheckUpdate()
        {
            QueueReadVoid(CheckUpdate, "CheckUpdate", Priority);
        }

        /// <summary>
        /// サーバで確認
        /// </summary>
        protected virtual void CheckUpdate()
        {
            // Only source-type photos are counted, and their total is the single figure sent to
            // the server.
            var stats = _photoDb.GetUploadStatisticsByType(PhotoType.Source);
            var request = new RnNegotiateRequest
            {
                TotalPhotoCount = stats.GetTotal()
            };

            var op = _server.Negotiate(CurrentAccount, request, Priority);
            SetCurrentOperation(op);
            // Only the success status is handled here; the negotiate op was made the current
            // operation just above.
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    Succeeded(op.Result);
                }
            };
        }
    }
}
