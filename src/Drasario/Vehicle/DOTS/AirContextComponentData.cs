/*
 * ECS component holding a NativeAirContext, which its constructor builds directly from the given
 * AirContextData.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    internal struct AirContextComponentData : IComponentData
    {
        public NativeAirContext NativeAirContext;

        public AirContextComponentData(AirContextData airContextData)
        {
            NativeAirContext = new NativeAirContext(airContextData);
        }
    }
}
