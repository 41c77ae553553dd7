/*
 * Factory signature that creates a racer from an id, a race mode and a vehicle actor; racer data
 * defaults to null, the view type to UnRendered, and the split view index to 0.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;

namespace Drasario.Racing.Racer
{
    public delegate IRacer RacerInstantiationDelegate(
        int racerId,
        RaceMode raceMode,
        IVehicleActor actor,
        IRacerData racerData = null,
        RacerViewType viewType = RacerViewType.UnRendered,
        int splitViewIndex = 0);
}
