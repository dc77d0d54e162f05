/*
 * Declares storage of delayed tasks with long ids. Tasks can be looked up by id, or by task type
 * and search key. Scheduled queries are bounded by a latest time and a count. Creation and
 * scheduled lookup each come in an ordinary and a global form.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Mappers {
    public interface IDelayedTaskMapper {
        DbDelayedTask GetDelayedTaskById(long id);

        IList<DbDelayedTask> GetDelayedTaskBySearchKey(DelayedTaskType type, String searchKey);

        IList<DbDelayedTask> GetScheduledDelayedTask(DateTime max, int count);

        IList<DbDelayedTask> GetGlobalScheduledDelayedTask(DateTime max, int count);

        /// <summary>
        /// The result is nullable, so callers must handle null.
        /// </summary>
        DateTime? GetNextSchedule();

        IList<DbDelayedTask> GetDelayedTasks();

        void CreateDelayedTask(DbDelayedTask entity);

        void CreateGlobalDelayedTask(DbDelayedTask entity);

        bool UpdateDelayedTask(DbDelayedTask entity, String[] properties, Object cacheKey);

        bool DeleteDelayedTask(long id);

        void DeleteAll();

        event Action<DbDelayedTask> DelayedTaskCreated;
        event Action<DbDelayedTask, HashSet<String>> DelayedTaskUpdated;
        event Action<long> DelayedTaskDeleted;
    }
}
