/*
 * Actor module that creates racing line and checkpoint components for a given lap count from a
 * racing line data container.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.RacingLine.DOTS;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public interface IVehicleRacingLineActorModule : IActorModule, IDeletable
    {
        void CreateRacingLineAndCheckpointComponents(int lapCount, RacingLineDataContainer racingLineDataContainer);
    }
}
