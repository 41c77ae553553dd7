/*
 * ECS component holding a NativeWallImpactContext, which its constructor builds from the given
 * WallImpactContextData.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct WallImpactContextComponentData : IComponentData
    {
        public NativeWallImpactContext NativeWallImpactContext;

        public WallImpactContextComponentData(WallImpactContextData WallImpactContextData)
        {
            NativeWallImpactContext = new NativeWallImpactContext(WallImpactContextData);
        }
    }
}
