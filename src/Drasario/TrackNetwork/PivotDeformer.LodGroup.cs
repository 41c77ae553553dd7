/*
 * Claims LOD-group models and, for each placement, records an instance whose renderer data carries
 * only the placement matrix, with no mesh or materials.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class LodGroupPivotDeformer : PivotDeformer
    {
        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (model.LodGroup)
            {
                addModel = true;
                return true;
            }
            return false;
        }

        public override void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var meshRenderer = FrameObjectPool<MeshRendererData, Track>.New(true);
            var matrix = Matrix4x4.TRS(position, rotation, scale);
            meshRenderer.LocalToWorld = matrix;
            CreateInstance(model).MeshRendererData = meshRenderer;
        }
    }
}
