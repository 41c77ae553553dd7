/*
 * Adds an extension method that looks up a physics material extra-info blob in a dynamic buffer by
 * byte index, returning false and a default blob when the index is past the buffer's length.
 */
using Drasario.Terrain.DOTS;
using Unity.Entities;
using Drasario.Physics.DOTS;

namespace Drasario.Terrain
{
    public static class TerrainPhysicsMaterialExtraInfosHelper
    {
        public static bool TryGetPhysicsMaterialExtraInfosBlob(this DynamicBuffer<TerrainPhysicsMaterialExtraInfosBlobBufferElementData> dynamicsBufferTerrainPhysicsMaterialExtraInfosBlobBufferElementData, byte index, out PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob)
        {
            physicsMaterialExtraInfosBlob = default(PhysicsMaterialExtraInfosBlob);
            // A byte index can't be negative, so this one check covers the whole range: with
            // Length 3, index 2 succeeds and index 3 fails.
            if (index < dynamicsBufferTerrainPhysicsMaterialExtraInfosBlobBufferElementData.Length)
            {
                physicsMaterialExtraInfosBlob = dynamicsBufferTerrainPhysicsMaterialExtraInfosBlobBufferElementData[index].PhysicsMaterialExtraInfosBlob;
                return true;
            }
            return false;
        }
    }
}
