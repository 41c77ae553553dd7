/*
 * ECS component wrapping NativeVehicleDynamicsInfos; Init seeds it from a NativeVehicleDynamics
 * received by value.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public struct VehicleDynamicsInfosComponentData : IComponentData
    {
        public NativeVehicleDynamicsInfos NativeVehicleDynamicsInfos;

        public void Init(NativeVehicleDynamics nativeDynamics)
        {
            NativeVehicleDynamicsInfos.Init(nativeDynamics);
        }
    }
}
