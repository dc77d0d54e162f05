/*
 * Runs at client start to attach sites to the client's import sources. FetchStatistics, queued as
 * a write, refreshes upload statistics for each source and its folders under read locks, then
 * builds the enumerator to walk. BeginApplySites keeps at most two ApplySiteFolders operations
 * running at once. Each completion removes its operation and calls BeginApplySites again to start
 * the next one, so the logic succeeds only when the enumerator is exhausted and no operation
 * remains.
 */
namespace Scene.Model.Core.Logic.Sync.Client
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Zalritia.Common;
	using Zalritia.Common.Async;
	using Zalritia.Common.Logging;
	using Scene.Model;
	using Scene.Model.Core;
	using Scene.Model.Core.Db;
	using Scene.Model.Core.Db.Mappers;
	using Scene.Model.Core.Db.Entities;
	using Scene.Model.Core.Entities;
	using Scene.Model.Values;


	/// <summary>
	/// Client起動時のSiteインスタンス初期化Logic.
	/// </summary>
	public class ClientInitImportSourcesLogic : ModelLogicBase<object, ISyncLogicHost>
	{
		private readonly CClient _client;
		private IEnumerator<CImportSource> _sourceItr;
		/// <summary>
		/// Operations in flight, guarded by locking this set; its count caps concurrency at two.
		/// </summary>
		private readonly HashSet<IRxAsyncOperation> _operations = new HashSet<IRxAsyncOperation>();

		public ClientInitImportSourcesLogic(ISyncLogicHost host, CClient client, TaskPriority priority)
			: base(host, priority)
		{
			_client = client;
		}

		protected override void BeginExecute()
		{
			// A client mismatch fails the logic through Failed instead of throwing.
			if (_client.Id != this.CurrentAccount.ClientId)
			{
				Log.Warn("Not this client. current={0}, input={1}", this.CurrentAccount.ClientId, _client.Id);
				Failed(new InvalidOperationException("Not this client."));
				return;
			}
			BeginFetchStatistics();
		}

		protected void BeginFetchStatistics()
		{
			QueueWriteVoid(FetchStatistics, "FetchStatistics", Priority);
		}
		protected virtual void FetchStatistics()
		{
			// Each BeginRead has its EndRead in a finally block, so an exception from the mapper
			// still releases the lock.
			_client.BeginRead();
			try
			{
				var mapper = Host.Photo;
				foreach (var source in _client.Sources)
				{
					var stat = mapper.GetUploadStatisticsByContainerId(PhotoType.Source, source.Id);
					source.UpdatePhotoStatistics(stat);
					source.BeginRead();
					try
					{
						foreach (var folder in source.Folders)
						{
							stat = mapper.GetUploadStatisticsByRefId(PhotoType.Source, folder.Id);
							folder.UpdatePhotoStatistics(stat);
						}
					}
					finally
					{
						source.EndRead();
					}
				}
			}
			finally
			{
				_client.EndRead();
			}
			_client.RefreshPhotoStatistics(true);
			// Kept in a field because BeginApplySites resumes it across many completion callbacks.
			_sourceItr = _client.CopySources().AsEnumerable().GetEnumerator();
			BeginApplySites();
		}

		protected virtual void BeginApplySites()
		{
			lock (_operations)
			{
				// Example with five sources: the loop starts two operations and leaves. Each
				// completion starts one more, and the final Succeeded comes from the completion
				// that finds both the enumerator and the set empty.
				while (_operations.Count < 2)
				{
					if (IsCanceling)
					{
						// While canceling, running operations are left to finish; the last
						// completion to arrive calls Canceled.
						if (_operations.Count > 0)
						{
							// こちらもキャンセルするが、Operation中のものから終了する。
							break;
						}
						Canceled();
						return;
					}
					if (!_sourceItr.MoveNext())
					{
						if (_operations.Count > 0)
						{
							// 処理中のoperationが残っている場合は未Completed.
							break;
						}
						Succeeded(null);
						return;
					}
					var source = _sourceItr.Current;
					// Disposed sources and those that already have a site are skipped without
					// taking a slot.
					if (source.IsDisposed || source.Site != null)
					{
						continue;
					}
					unsafeApplySite(source);
				}
			}
		}

		/// <summary>
		/// Adds to _operations without locking; it is called only from inside the lock in
		/// BeginApplySites.
		/// </summary>
		private void unsafeApplySite(CImportSource source)
		{
			var op = source.ApplySiteFolders(false, Priority);
			_operations.Add(op);
			op.Completed += () =>
			{
				// A failed source is only logged and does not fail the whole logic.
				if (op.Status == AsyncOperationStatus.Faulted)
				{
					LogUtil.Info(Log, op.Error, "Failed to sync sites. {0}", source.DebugName);
				}
				lock (_operations)
				{
					_operations.Remove(op);
				}
				BeginApplySites();
			};
		}
	}
}
