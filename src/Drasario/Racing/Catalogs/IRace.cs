/*
 * Describes a race: its name, track id, vehicle placement provider, whether it loops, and its lap
 * count.
 */
using Drasario.Core;
using Drasario.Racing.Game.VehiclesPlacement;

namespace Drasario.Racing.Catalogs
{
    public interface IRace
    {
        string RaceName { get; }
        UniqueId TrackUID { get; }
        IRaceVehiclesPlacerProvider RacePlacementProvider { get; }
        bool IsLooping { get; }
        int LapCount { get; }
    }
}
