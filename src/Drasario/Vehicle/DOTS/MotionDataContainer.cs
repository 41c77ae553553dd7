/*
 * ECS component holding two NativeMotionData sets, a global-level one and a braking-level one.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct MotionDataContainer : IComponentData
    {
        public NativeMotionData globalLevelMotionData;
        public NativeMotionData brakingLevelMotionData;
    }
}
