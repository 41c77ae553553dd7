/*
 * Fills combine data by reference from one submesh, its transform and lightmap tiling offset.
 */
using UnityEngine;

namespace Drasario.Common
{
    public interface ISubmeshCombineDataExtractor
    {
        void Extract(MeshData meshData, int submeshIndex, Matrix4x4 transform, Vector4 lightmapTilingOffset, ref MeshCombineData combine);
    }
}
