/*
 * ECS component holding a NativeYawDampingContext built from YawDampingContextData; the field is
 * internal, so only code in the same assembly can reach it.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct YawDampingContextComponentData : IComponentData
    {
        internal NativeYawDampingContext NativeYawDampingContext;

        public YawDampingContextComponentData(YawDampingContextData yawDampingContextData)
        {
            NativeYawDampingContext = new NativeYawDampingContext(yawDampingContextData);
        }
    }
}
