/*
 * Tracks engineer points of interest and hands out free ones at random. Registered points are kept
 * in a list without duplicates, and occupancy is tracked in a separate set. GetFreePOI filters
 * either the registered list or a caller's list down to points that are unoccupied, valid and
 * match the requested usage, then picks one uniformly. One cache list holds the matches and is
 * reused by both overloads.
 */
using System;
using System.Collections.Generic;

using Drasario.GCU3.Game.Engineers;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class RegisteredPOIHandler : IDisposable, IEngineerPOIProvider
    {
        public void Dispose()
        {
            _matchingPOICache.Clear();

            _allRegisteredPOI.Clear();
            _occupiedRegisteredPOI.Clear();
        }

        public bool RegisterPOI(IEngineerPOI registeringPOI)
        {
            // Duplicates are found with a linear scan and rejected with false.
            if (_allRegisteredPOI.Contains(registeringPOI))
                return false;
            
            _allRegisteredPOI.Add(registeringPOI);

            return true;
        }

        public bool UnregisterPOI(IEngineerPOI unregisteringPOI)
        {
            if (!_allRegisteredPOI.Remove(unregisteringPOI))
                return false;
            
            // Unregistering also frees the point, so a later re-registration starts unoccupied.
            _occupiedRegisteredPOI.Remove(unregisteringPOI);

            return true;
        }

        public void RegisterMultiplePOI(IEnumerable<IEngineerPOI> registeringPOI)
        {
            foreach (var pOI in registeringPOI)
            {
                // The return values are discarded, so duplicate or unknown points in the batch are
                // skipped silently.
                RegisterPOI(pOI);
            }
        }

        public void UnregisterMultiplePOI(IEnumerable<IEngineerPOI> unregisteringPOI)
        {
            foreach (var pOI in unregisteringPOI)
            {
                UnregisterPOI(pOI);
            }
        }

        public IEngineerPOI GetFreePOI(EngineerPOIUsageFlags usageFlags)
        {
            var totalCount = _allRegisteredPOI.Count;
            if (totalCount == 0)
                return null;

            // The cache is cleared before each refill.
            _matchingPOICache.Clear();

            for (var i = 0; i < totalCount; i++)
            {
                var poi = _allRegisteredPOI[i];
                if (!IsPOIFreeForUsage(poi, usageFlags))
                    continue;

                _matchingPOICache.Add(poi);
            }

            if (_matchingPOICache.Count == 0)
                return null;

            // Unity's integer Range excludes the upper bound, so with 3 matches the index is 0, 1
            // or 2.
            var poiIndex = UnityEngine.Random.Range(0, _matchingPOICache.Count);
            return _matchingPOICache[poiIndex];
        }

        public bool OccupyPOI(IEngineerPOI engineerPOI, System.Object occupant)
        {
            // Occupancy is keyed on the point alone, and occupying an already occupied point
            // returns false.
            if (_occupiedRegisteredPOI.Contains(engineerPOI))
                return false;

            return _occupiedRegisteredPOI.Add(engineerPOI);
        }

        public bool ReleasePOI(IEngineerPOI engineerPOI, System.Object occupant)
        {
            if (!_occupiedRegisteredPOI.Contains(engineerPOI))
                return false;

            return _occupiedRegisteredPOI.Remove(engineerPOI);
        }

        public IEngineerPOI GetFreePOI(EngineerPOIUsageFlags usageFlags, in IReadOnlyList<IEngineerPOI> filteredPOI)
        {
            // A null or empty list gives null, and candidates come from this list rather than from
            // the registered points.
            var totalCount = filteredPOI?.Count ?? 0;
            if (totalCount == 0)
                return null;
            
            _matchingPOICache.Clear();

            for (var i = 0; i < totalCount; i++)
            {
                var poi = filteredPOI[i];
                if (!IsPOIFreeForUsage(poi, usageFlags))
                    continue;

                _matchingPOICache.Add(poi);
            }
            
            if (_matchingPOICache.Count == 0)
                return null;
            
            var poiIndex = UnityEngine.Random.Range(0, _matchingPOICache.Count);
            return _matchingPOICache[poiIndex];
        }

        private bool IsPOIFreeForUsage(IEngineerPOI engineerPOI, EngineerPOIUsageFlags usageFlags)
        {
            // A point must be unoccupied, have Valid status and match the usage flags, checked in
            // that order.
            if (_occupiedRegisteredPOI.Contains(engineerPOI))
                return false;

            if (engineerPOI.Status != EngineerPOIStatus.Valid)
                return false;

            if (!engineerPOI.MatchesUsage(usageFlags))
                return false;
            
            return true;
        }

        private readonly List<IEngineerPOI> _allRegisteredPOI = new List<IEngineerPOI>();
        private readonly HashSet<IEngineerPOI> _occupiedRegisteredPOI = new HashSet<IEngineerPOI>();
        private readonly List<IEngineerPOI> _matchingPOICache = new List<IEngineerPOI>();
    }
}
