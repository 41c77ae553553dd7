/*
 * ECS component that wraps a private NativeAeroWake. The constructor builds the wake from
 * AeroWakeData, and Update passes the vehicle's current position, up and forward directions and
 * longitudinal velocity straight to it.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public struct AeroWakeComponentData : IComponentData
    {
        [SerializeField]
        private NativeAeroWake _nativeAeroWake;

        internal NativeAeroWake NativeAeroWake => _nativeAeroWake;

        public AeroWakeComponentData(AeroWakeData aeroWakeData)
        {
            _nativeAeroWake = new NativeAeroWake();
            // Every wake built through this constructor gets the RECTANGLE shape, whatever the
            // caller wants.
            _nativeAeroWake.ApplyData(aeroWakeData, AeroWakeShape.RECTANGLE);
        }

        internal void Update(
            float3 currentPosition,
            float3 currentUpDirection,
            float3 currentForwardDirection,
            float currentLongitudinalVelocity)
        {
            _nativeAeroWake.Update(
                currentPosition,
                currentUpDirection,
                currentForwardDirection,
                currentLongitudinalVelocity);
        }
    }
}
