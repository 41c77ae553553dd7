/*
 * Wraps a NativeGroundUpdaterDynamics as an ECS component. Init forwards the serialized raycast
 * distances to the native Init.
 */
using Unity.Entities;

namespace Drasario.Physics.Dynamics {

    public struct GroundUpdaterDynamicsComponentData : IComponentData, IQueryTypeParameter
    {
        public NativeGroundUpdaterDynamics NativeGroundUpdaterDynamics;

        public void Init(GroundUpdaterDynamicsData groundUpdaterDynamicsData)
        {
            NativeGroundUpdaterDynamics.Init(groundUpdaterDynamicsData);
        }
    }
}
