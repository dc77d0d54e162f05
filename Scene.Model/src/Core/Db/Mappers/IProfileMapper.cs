/*
 * Declares storage of profiles: lookup by id or string server id, listing, create, update, and
 * single and bulk delete, each raising an event.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;

namespace Scene.Model.Core.Db.Mappers {
    public interface IProfileMapper {
        DbProfile GetProfileById(int id);

        DbProfile GetProfileByServerId(String serverId);

        IList<DbProfile> GetProfiles();

        void CreateProfile(DbProfile entity);

        /// <summary>
        /// Here cacheKey defaults to null, unlike the other mappers' update methods, so callers may
        /// leave it out.
        /// </summary>
        bool UpdateProfile(DbProfile entity, String[] properties, Object cacheKey = null);

        bool DeleteProfile(int id);

        void DeleteAll();

        event Action<DbProfile> ProfileCreated;
        event Action<DbProfile, HashSet<String>> ProfileUpdated;
        event Action<int> ProfileDeleted;
    }
}
