/*
 * Lets wheel components expose a wheel identifier and the Entity of their dynamics.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    internal interface IWheelComponentData
    {
        int WheelIdentifier { get; }
        Entity DynamicsEntity { get; }
    }
}
