/*
 * ECS component that stores one CarMotion value on an entity.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct CarDynamicsRecordComponentData : IComponentData
    {
        public CarMotion CarMotion;
    }
}
