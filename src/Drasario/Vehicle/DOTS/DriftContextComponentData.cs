/*
 * ECS component holding a NativeDriftContext, which its constructor builds by passing
 * DriftContextData by in-reference.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct DriftContextComponentData : IComponentData
    {
        public NativeDriftContext NativeDriftContext;

        public DriftContextComponentData(DriftContextData driftContextData)
        {
            NativeDriftContext = new NativeDriftContext(in driftContextData);
        }
    }
}
