/*
 * Reads the photo upload statistics for one import source and reports them as this logic's result;
 * the read runs as a task queued through QueueWriteVoid at the logic's priority.
 */
using Zalritia.Common;

using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Values;

namespace Scene.Model.Core.Logic.Sync.Source
{
	public class ImportSourceGetUploadStatisticsLogic : ModelLogicBase<Core.Entities.IPhotoUploadStatistics, ISyncLogicHost>
	{
		private readonly int _sourceId;

		public ImportSourceGetUploadStatisticsLogic(ISyncLogicHost host, int sourceId, TaskPriority priority) : base(host, priority)
		{
			_sourceId = sourceId;
		} 

		protected override void BeginExecute()
		{
			BeginQuery();
		}

		protected void BeginQuery()
		{
			QueueWriteVoid(Query, "Query", Priority);
		}

		protected virtual void Query()
		{
			Succeeded(Host.Photo.GetUploadStatisticsByContainerId(PhotoType.Source, _sourceId));
		}
	}
}
