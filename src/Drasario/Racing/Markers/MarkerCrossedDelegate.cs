/*
 * Callback signature for a crossed marker, the vehicle actor, and a float sign.
 */
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.Markers
{
    public delegate void MarkerCrossedDelegate(IRaceMarker crossedMarker, VehicleActor actor, float sign);
}
