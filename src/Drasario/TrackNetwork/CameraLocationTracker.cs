/*
 * Keeps the last SplineLocation found for each camera, keyed by instance ID, so a later
 * nearest-spline search can start from it; an ID never stored, or since removed, yields a default
 * location.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.RoadGraph;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class CameraLocationTracker
    {
        private readonly Dictionary<int, SplineLocation> _locations;

        /// <summary>
        /// The count only presizes the dictionary; more cameras can still be stored.
        /// </summary>
        public CameraLocationTracker(int expectedCameraCount)
        {
            _locations = new Dictionary<int, SplineLocation>(expectedCameraCount);
        }

        public SplineLocation GetSeed(int cameraInstanceId)
        {
            return _locations.TryGetValue(cameraInstanceId, out var location) ? location : default;
        }

        public void Store(int cameraInstanceId, SplineLocation location)
        {
            _locations[cameraInstanceId] = location;
        }

        public void Remove(int cameraInstanceId)
        {
            _locations.Remove(cameraInstanceId);
        }

        public void Clear()
        {
            _locations.Clear();
        }
    }

}
