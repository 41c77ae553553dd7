/*
 * Stores road blocker models with their widths and picks the one that fits a given road width.
 */
using System;
using System.Collections.Generic;
using Drasario.RoadGraph;
using Drasario.Serialization;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.TrackNetwork
{
    [Serializable]
    public class RoadBlocker
    {
        [DtdSerializeField, SerializeField, HideInInspector]
        private float _blockerWidth;
        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _blockerModel;

        public float BlockerWidth
        {
            get { return _blockerWidth; }
            set { _blockerWidth = value; }
        }

        public GameObject BlockerModel
        {
            get { return _blockerModel; }
            set { _blockerModel = value; }
        }
    }

    [Serializable]
    public class TrackRoadBlockers
    {
        [DtdSerializeField, SerializeField, HideInInspector]
        public List<RoadBlocker> _roadBlockers;

        public List<RoadBlocker> RoadBlockers
        {
            get { return _roadBlockers; }
        }

        public TrackRoadBlockers()
        {
            _roadBlockers = new List<RoadBlocker>();
        }

        /// <summary>
        /// Returns the model of the widest blocker strictly narrower than the road, skipping
        /// blockers with no model, or null if none fits. Example: widths 2, 4 and 6 on a road 5
        /// wide give the 4 one; a width equal to the road, or zero and below, is never picked, and
        /// on equal widths the first listed wins.
        /// </summary>
        public GameObject FindBestBlocker(float wholeRoadWidth)
        {
            GameObject bestBlokcer = null;
            float bestWidth = 0f;
            foreach (RoadBlocker roadBlocker in _roadBlockers) // find the best road blocker
            {
                float blockerWidth = roadBlocker.BlockerWidth;
                if (blockerWidth < wholeRoadWidth && blockerWidth > bestWidth && roadBlocker.BlockerModel != null)
                {
                    bestWidth = blockerWidth;
                    bestBlokcer = roadBlocker.BlockerModel;
                }
            }
            return bestBlokcer;
        }
    }
}
