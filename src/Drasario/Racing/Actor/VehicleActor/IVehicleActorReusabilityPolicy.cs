/*
 * Abstract rule that decides whether a deactivated vehicle actor can be reused for the given build
 * parameters.
 */
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorReusabilityPolicy
    {
        public abstract bool CanReuseDeactivatedActor(IVehicleActorBuildParameters buildParameters, IVehicleActor deactivatedActor);
    }
}
