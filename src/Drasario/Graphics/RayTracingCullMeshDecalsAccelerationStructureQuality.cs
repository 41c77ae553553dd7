/*
 * Adds a depth offset to the acceleration-structure culling quality; the mesh decal culling module
 * writes it to the global _MeshDecalsDepthOffset on each frame it runs.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics
{
    [CreateAssetMenu(fileName = "RayTracingCullMeshDecalsAccelerationStructureQuality",
        menuName = "Drasario/Graphics/SRP/Quality/RayTracingCullMeshDecalsAccelerationStructureQuality", order = 0)]
    public class RayTracingCullMeshDecalsAccelerationStructureQuality : RayTracingCullAccelerationStructureQuality
    {
        [SerializeField] private float _depthOffset = 0.01f;

        public float DepthOffset => _depthOffset;
    }
}
