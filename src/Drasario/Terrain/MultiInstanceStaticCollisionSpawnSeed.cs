/*
 * Specializes the multi-instance seed base for NativeStandardSpawnSeed without adding members.
 */
using Drasario.Terrain.DOTS;

namespace Drasario.Terrain
{
    public class MultiInstanceStaticCollisionSpawnSeed : IMultiInstanceSpawnSeedBase<NativeStandardSpawnSeed>
    {
    }
}
