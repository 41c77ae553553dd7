/*
 * Bundles one source mesh's data with its placement matrix, lightmap tiling and offset, and chosen
 * submesh; Reset disposes that data and drops it.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class MeshCombineData : IResetable
    {
        public MeshData data;
        public Matrix4x4 transform;
        public Vector4 lightmapTilingOffset;
        public int subMeshIndex;

        public virtual void Reset()
        {
            if (data != null)
            {
                data.Dispose();
            }
            data = null;
        }
    }
}
