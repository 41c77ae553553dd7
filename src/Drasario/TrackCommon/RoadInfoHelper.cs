/*
 * Maps a track sub-environment to its RoadInfo, falling back to the default from RoadInfoSettings
 * when there is no sub-environment or no match, and memoises each lookup by sub-environment name
 * in a static dictionary. The current-track entry points check for a track instance first and log
 * an error before falling back; the RoadType variant also logs when the track is not yet deformed
 * but still performs the lookup.
 */
using Drasario.Common;
using System.Collections.Generic;

namespace Drasario.TrackCommon
{
    public static class RoadInfoHelper
    {
        /// <summary>
        /// Keyed by sub-environment name, not instance: two environments with the same name share
        /// one entry, and a name keeps its first result, including the default when nothing
        /// matched.
        /// </summary>
        private static Dictionary<string, RoadInfo> _infoCache = new Dictionary<string, RoadInfo>();

        public static RoadInfo GetCurrentTrackRoadInfo()
        {
            if (!CurrentTrack.HasInstance)
            {
                Logger.LogError("RoadInfoHelper", "There's no track instance at the moment, fallback on the Normal road type. You should call this method later, when the track is deformed, or use the info stored in the MapElement catalog.");
                return Drasario.Common.SingletonScriptableObject<RoadInfoSettings>.Instance.DefaultRoadInfo;
            }

            return GetRoadInfo(CurrentTrack.SubEnvironment);
        }

        public static RoadType GetCurrentTrackRoadType()
        {
            if (!CurrentTrack.HasInstance)
            {
                Logger.LogError("RoadInfoHelper", "There's no track instance at the moment, fallback on the Normal road type. You should call this method later, when the track is deformed, or use the info stored in the MapElement catalog.");
                return Drasario.Common.SingletonScriptableObject<RoadInfoSettings>.Instance.DefaultRoadInfo.RoadType;
            }

            if (!CurrentTrack.Deformed)
            {
                Logger.LogError("RoadInfoHelper", "The current track has not been deformed yet, the returned RoadInfo will always be the default RoadInfo. Wait for the track to be deformed or use the MapElement catalog to retrieve the RoadType.");
            }

            return GetRoadType(CurrentTrack.SubEnvironment);
        }

        /// <summary>
        /// Retrieve the roadInfo for the current subEnvironment.
        /// AKA : Maps.
        /// Not the zone, that's a different thing (ie: Border = The forest, that surrounds the track).
        /// </summary>
        /// <returns></returns>
        public static RoadInfo GetRoadInfo(Track.ITrackEnvironment subEnv)
        {
            // A null environment returns the default without touching the cache.
            if (subEnv == null)
            {
                return SingletonScriptableObject<RoadInfoSettings>.Instance.DefaultRoadInfo;
            }

            if(_infoCache.ContainsKey(subEnv.name))
            {
                return _infoCache[subEnv.name];
            }

            RoadInfo roadInfo = SingletonScriptableObject<RoadInfoSettings>.Instance.FindRoadInfo(subEnv);

            _infoCache.Add(subEnv.name, roadInfo);

            return roadInfo;
        }

        /// <summary>
        /// Helper method
        /// </summary>        
        public static RoadType GetRoadType(Track.ITrackEnvironment subEnv)
        {
            // Inherits GetRoadInfo's null and cache behaviour.
            return GetRoadInfo(subEnv).RoadType;
        }
    }
}
