/*
 * Finds topology descriptions in three ways: by UID through the catalog's description lookup, by
 * scene name through a linear search, and by race, where the race's track is looked up and then
 * the track's topology UID is resolved.
 */
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Quality;
using Drasario.GCU3.Game;
using Drasario.GCU3.Save;
using Drasario.Racing.Catalogs;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Defines the topologies catalog.
    /// </summary>
    public class TopologiesCatalog :
        IBuildableCatalog<TopologiesCatalog, TopologiesCatalogData, TopologyDescription>,
        ITopologiesCatalog
    {
        /// <inheritdoc cref="ITopologiesCatalog.FindTopology(string)"/>
        public ITopology? FindTopology(UniqueId topologyUID)
        {
            return GetDescription(topologyUID);
        }

        /// <inheritdoc cref="ITopologiesCatalog.FindTopology(string)"/>
        public ITopology? FindTopology(string levelName)
        {
            // Returns the first description whose SceneName equals levelName exactly, or null if
            // none matches.
            return Data.Descriptions.Find(topo => topo.SceneName == levelName);
        }

        /// <inheritdoc cref="ITopologiesCatalog.FindTopology(IRace)"/>
        public ITopology? FindTopology(IRace race)
        {
            // Find the track by UID.
            if (DatabaseManager.Instance.GetCatalog<TracksCatalog>().FindTrack(race.TrackUID) is TrackDescription description)
                return FindTopology(description.Topology);

            // Null is returned when the race's track UID does not resolve to a TrackDescription.
            return null;
        }
    }
}
