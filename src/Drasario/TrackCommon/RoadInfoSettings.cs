/*
 * Singleton asset holding a default RoadInfo and an ordered list of RoadInfo entries; lookups scan
 * the list and fall back to the default.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackCommon
{
    [Serializable]
    public class RoadInfoSettings : SingletonScriptableObject<RoadInfoSettings>
    {
        [SerializeField]
        private RoadInfo _defaultRoadInfo;
        public RoadInfo DefaultRoadInfo {  get { return _defaultRoadInfo; } }

        [SerializeField] private List<RoadInfo> _collection = new List<RoadInfo>();
        public List<RoadInfo> Collection { get { return _collection; } }

        public RoadInfo FindRoadInfo(Track.ITrackEnvironment subEnv)
        {
            // The first entry whose sub-environment names include subEnv's name wins, so list
            // order settles overlaps.
            for (int i = 0; i < _collection.Count; i++)
            {
                if (_collection[i].ContainsSubEnv(subEnv))
                {
                    return _collection[i];
                }
            }

            return _defaultRoadInfo;
        }

        /// <summary>
        /// Appends at the end, so the new entry loses to any earlier match in FindRoadInfo.
        /// </summary>
        public void AddRoadInfo(RoadInfo info)
        {
            _collection.Add(info);
        }
    }
}
