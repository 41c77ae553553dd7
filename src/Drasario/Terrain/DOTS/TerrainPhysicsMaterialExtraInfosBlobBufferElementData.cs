/*
 * Dynamic buffer element wrapping one physics material extra-info blob, so an entity can hold a
 * list of them.
 */
using Unity.Entities;
using Drasario.Physics.DOTS;

namespace Drasario.Terrain.DOTS
{
    public struct TerrainPhysicsMaterialExtraInfosBlobBufferElementData : IBufferElementData
    {
        public PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob;
    }
}
