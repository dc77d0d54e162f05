/*
 * Ends a site scan for one import source. Inside a single transaction it stamps the source's last
 * scan date with the current UTC time and reads the source's photo upload statistics. It then
 * reports those statistics as the result; the work runs from a task queued at the logic's
 * priority.
 */
using System;

using Zalritia.Common;

using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Source
{
	public class ImportSourceSiteScanEndLogic : ModelLogicBase<Core.Entities.IPhotoUploadStatistics, ISyncLogicHost>
	{
		private readonly int _sourceId;

		public ImportSourceSiteScanEndLogic(ISyncLogicHost host, int sourceId, TaskPriority priority) : base(host, priority)
		{
			_sourceId = sourceId;
		}

		protected override void BeginExecute()
		{
			BeginUpdateModel();
		}

		protected void BeginUpdateModel()
		{
			QueueWriteVoid(UpdateModel, "UpdateModel", Priority);
		}

		protected virtual void UpdateModel()
		{
			var sources = Host.ImportSource;
			DbImportSource source;
			Core.Entities.IPhotoUploadStatistics statistics;
			using (ITransaction tx = BeginTransaction())
			{
				source = sources.GetImportSourceById(_sourceId);
				source.UpdateLastScanDate(sources, DateTime.UtcNow);

				// The statistics are read inside the same transaction as the date update, before
				// the commit, so the reported result comes from the state being committed.
				statistics = Host.Photo.GetUploadStatisticsByContainerId(PhotoType.Source, _sourceId);

				tx.Commit();
			}

			Succeeded(statistics);
		}
	}
}
