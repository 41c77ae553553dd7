/*
 * Wraps a NativeGravityApplierDynamics as an ECS component. Init forwards the serialized gravity
 * settings to the native Init.
 */
using Unity.Entities;

namespace Drasario.Physics.Dynamics {

    public struct GravityApplierDynamicsComponentData : IComponentData, IQueryTypeParameter
    {
        public NativeGravityApplierDynamics NativeGravityApplierDynamics;

        public void Init(GravityApplierDynamicsData gravityApplierDynamicsData)
        {
            NativeGravityApplierDynamics.Init(gravityApplierDynamicsData);
        }
    }
}
