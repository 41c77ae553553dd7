using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;


#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Helper class for tracks
    /// </summary>
    public static class GCU3TrackHelper
    {
        /// <summary>
        /// Returns the localized track name key from a Track UID.
        /// </summary>
        public static string GetTrackLocalizedNameKey(in UniqueId trackUId)
        {
            // Unknown ids, including Invalid, give an empty string rather than throwing.
            if (!TracksCatalog.TryRetrieveDescription(trackUId, out TrackDescription? raceTrackDescription))
                return string.Empty;

            return raceTrackDescription.LocalizedName.Identifier;
        }

        /// <summary>
        /// Returns the localized track name from a Track UID.
        /// </summary>
        public static string GetTrackLocalizedName(in UniqueId trackUId)
        {
            if (!TracksCatalog.TryRetrieveDescription(trackUId, out TrackDescription? raceTrackDescription))
                return string.Empty;

            return raceTrackDescription.LocalizedName.Text;
        }

        /// <summary>
        /// Returns the localized track name key from a race.
        /// </summary>
        public static string GetTrackLocalizedNameKey(in IRace? race)
        {
            // A null race falls back to UniqueId.Invalid and so to an empty string.
            return GetTrackLocalizedNameKey(race?.TrackUID ?? UniqueId.Invalid);
        }

        /// <summary>
        /// Returns the localized track name from a race.
        /// </summary>
        public static string GetTrackLocalizedName(in IRace? race)
        {
            return GetTrackLocalizedName(race?.TrackUID ?? UniqueId.Invalid);
        }

        /// <summary>
        /// Tries to get the country UniqueId of the topology linked to a track UniqueId
        /// </summary>
        public static bool TryGetTrackCountryUniqueId(in UniqueId trackUniqueId, out UniqueId countryUniqueId)
        {
            if (DatabaseManager.Instance.GetCatalog<TracksCatalog>().GetDescription(trackUniqueId) is not TrackDescription track)
            {
                countryUniqueId = UniqueId.Invalid;
                return false;
            }

            // Fails when the track exists but its topology id has no TopologyDescription.
            if (DatabaseManager.Instance.GetCatalog<TopologiesCatalog>().GetDescription(track.Topology) is not TopologyDescription topology)
            {
                countryUniqueId = UniqueId.Invalid;
                return false;
            }

            countryUniqueId = topology.CountryUniqueId;
            return true;
        }

        /// <summary>
        /// Describe whether or not the track can loop.
        /// </summary>
        public static bool IsTrackCanLoop(in UniqueId trackUniqueId)
        {
            TrackDescription? trackDescription = DatabaseManager.Instance.GetCatalog<TracksCatalog>().GetDescription(trackUniqueId);

            if (trackDescription is null)
                return false;

            // Look though each track markers
            IReadOnlyList<RaceMarkerData> raceMarkers = trackDescription.RaceMarkers;
            int raceMarkerCount = raceMarkers.Count;

            // A track with no markers is never a loop.
            if (raceMarkerCount <= 0)
                return false;

            bool containsLoopMarker = false;
            for (int i = 0; i < raceMarkerCount; i++)
            {
                RaceMarkerData raceMarkerData = raceMarkers[i];

                // A RaceEnd marker anywhere wins over any Loop marker, in whatever order they
                // appear.
                if (raceMarkerData.Type == RaceMarkerType.RaceEnd)
                    return false;  // If a track has a RaceEnd, it's not a loop.

                if (raceMarkerData.Type == RaceMarkerType.Loop)
                    containsLoopMarker = true;
            }

            // If we end up with a Loop marker and no RaceEnd marker, the track is a loop.
            return containsLoopMarker;
        }


        /// <summary>
        /// Comparer for Track Names from race descriptions.
        /// </summary>
        public static TrackNameFromRaceDescriptionComparer TrackNameFromRaceDescriptionComparerInstance = new TrackNameFromRaceDescriptionComparer();

        /// <summary>
        /// Comparer for Track Names from race descriptions.
        /// </summary>
        public sealed class TrackNameFromRaceDescriptionComparer : IComparer<RaceDescription>
        {
            /// <summary>
            /// Compare the track name of two race descriptions.
            /// </summary>
            public int Compare(RaceDescription raceDescription1, RaceDescription raceDescription2)
            {
                // Uses the localized text, so the order depends on the current language; an
                // unknown track sorts as an empty string, before named ones.
                return GetTrackLocalizedName(raceDescription1).CompareTo(GetTrackLocalizedName(raceDescription2));
            }
        }
    }
}
