/*
 * ECS component that ties a wheel entity to its wheel identifier and to the dynamics entity it
 * belongs to. Both fields are private, set only by the constructor, and exposed through read-only
 * getters.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct WheelComponentData : IComponentData, IWheelComponentData
    {
        private int _wheelIdentifier;
        private Entity _dynamicsEntity;

        public int WheelIdentifier => _wheelIdentifier;
        public Entity DynamicsEntity => _dynamicsEntity;

        public WheelComponentData(int wheelIdentifier, Entity dynamicsEntity)
        {
            _wheelIdentifier = wheelIdentifier;
            _dynamicsEntity = dynamicsEntity;
        }
    }
}
