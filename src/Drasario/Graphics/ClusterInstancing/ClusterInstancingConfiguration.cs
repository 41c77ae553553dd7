/*
 * Groups the builder, prefab, shader, vertex packing, instance and streaming configuration assets
 * into one asset, so one reference reaches all six cluster instancing settings.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    [CreateAssetMenu(fileName = "ClusterInstancingConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingConfiguration", order = 0)]
    public class ClusterInstancingConfiguration : ScriptableObject
    {
        public ClusterInstancingBuilderConfiguration builder;
        public ClusterInstancingPrefabConfiguration prefab;
        public ClusterInstancingShaderConfiguration shader;
        public ClusterInstancingVertexPackingConfiguration vertexPacker;
        public ClusterInstancingInstanceConfiguration instance;
        public ClusterInstancingStreamingConfiguration streaming;       
    }
}
