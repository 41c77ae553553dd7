/*
 * ECS component wrapping NativeVehicleDynamics. Init sets the simulation and control modes on the
 * struct, then passes the remaining setup data to the native Init. ApplySanityCheck applies the
 * maximum velocity limitation.
 */
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    //Defines a set of dynamics data that we can manipulate how we wish based on the information from native vehicle dynamics
    public struct VehicleDynamicsComponentData : IComponentData
    {
        public NativeVehicleDynamics NativeVehicleDynamics;

        public void Init(
            DynamicsData dynamicsData,
            DynamicSettings dynamicSettings,
            Entity entity,
            float4x4 localToWorld,
            DynamicsSimulationMode dynamicsSimulationMode,
            ControlMode controlMode,
            float activationTime,
            float deactivationTime,
            bool forbiddenDeactivation)
        {
            // The modes are assigned before the native Init call, so both are already set while
            // Init runs.
            NativeVehicleDynamics.DynamicsSimulationMode = dynamicsSimulationMode;
            NativeVehicleDynamics.ControlMode = controlMode;

            NativeVehicleDynamics.Init(dynamicsData, dynamicSettings, entity, localToWorld, activationTime, deactivationTime, forbiddenDeactivation);
        }

        public void ApplySanityCheck()
        {
            // The velocity limit is the only check applied here.
            NativeVehicleDynamics.ApplyMaxVelocityLimitation();
        }
    }
}
