/*
 * Internal ECS component holding a NativeWallDampingContext, which its constructor builds from the
 * given WallDampingContextData.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    internal struct WallDampingContextComponentData : IComponentData
    {
        public NativeWallDampingContext NativeWallDampingContext;

        public WallDampingContextComponentData(WallDampingContextData WallDampingContextData)
        {
            NativeWallDampingContext = new NativeWallDampingContext(WallDampingContextData);
        }
    }
}
