/*
 * Wraps a NativeGroundColliderDynamics as an ECS component. Init passes the serialized settings
 * and the collider half height on to the native Init.
 */
using Unity.Entities;

namespace Drasario.Physics.Dynamics {

    public struct GroundColliderDynamicsComponentData : IComponentData, IQueryTypeParameter
    {
        public NativeGroundColliderDynamics NativeGroundColliderDynamics;

        public void Init(GroundColliderDynamicsData groundColliderDynamicsData, float colliderHalfHeight)
        {
            NativeGroundColliderDynamics.Init(groundColliderDynamicsData, colliderHalfHeight);
        }
    }
}
