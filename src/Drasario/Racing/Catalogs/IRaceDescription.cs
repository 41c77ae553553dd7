/*
 * Defines the abstract shape of a race description: its name, track id, vehicle placement
 * provider, whether it loops, and a lap count. Subclasses supply every value.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Racing.Game.VehiclesPlacement;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public abstract class IRaceDescription : IDescription, IRace
    {
        public abstract string RaceName { get; }
        public abstract UniqueId TrackUID { get; }
        public abstract IRaceVehiclesPlacerProvider RacePlacementProvider { get; }
        public abstract bool IsLooping { get; }
        public abstract int LapCount { get; }
    }
}
