/*
 * Holds the TrackGraph given at construction; its OnEnable, OnDisable and OnDestroy methods have
 * empty bodies.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
    public class TrackSelection
    {
        private static bool _selectionChanging;

        private TrackGraph _track;

        private GameObject _nullBlock;

        public TrackSelection(TrackGraph track)
        {
            _track = track;
        }

        public void OnEnable()
        {
        }

        public void OnDisable()
        {
        }

        public void OnDestroy()
        {
        }
    }
}
