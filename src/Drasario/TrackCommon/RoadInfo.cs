using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackCommon
{
    /*
     * Information about the road, in which the player is currently driving 
     */
    [System.Serializable]
    public class RoadInfo
    {
        [SerializeField] private string _name = string.Empty;

        [SerializeField] private bool _roadSidesAsRoad = false;

        [SerializeField] private bool _forbiddenRoadSides = false;

        [SerializeField] private RoadType _roadType;

        [SerializeField] private List<SubEnv> _subEnvironmentsInstanceIDs = new List<SubEnv>();

        /// <summary>
        /// Only the name is stored, so matching is by name even though the list field mentions
        /// instance IDs.
        /// </summary>
        [Serializable]
        private class SubEnv
        {
            public string _name = string.Empty;

            public SubEnv(string name)
            {
                _name = name;
            }
        }


        /*
         * Ways of search
         */
        enum SearchMethod
        {
            Name,
            InstanceID
        }

        /*
         * Name 
         */
        public string Name { get { return _name; } }


        /*
         * The road sides act as road
         */
        public bool RoadSidesAsRoad { get { return _roadSidesAsRoad; } }

        /*
        * The road sides are forbidden
        */
        public bool ForbiddenRoadSides { get { return _forbiddenRoadSides; } }

        /*
         * The type of road banner
         */
        public RoadType RoadType { get { return _roadType; } }



        /// <summary>
        /// Matches on the environment's name with ordinal string equality, so renaming an
        /// environment breaks the match.
        /// </summary>
        public bool ContainsSubEnv(Track.ITrackEnvironment subEnv)
        {
            string name = subEnv.name;
            SubEnv env = _subEnvironmentsInstanceIDs.Find(x => x._name == name);
            return env != null;
        }
    }
}
