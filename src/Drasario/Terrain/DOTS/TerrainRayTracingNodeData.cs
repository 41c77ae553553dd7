/*
 * Per-node record that pairs a graphics vertex buffer allocation with a ray tracing instance
 * config, a transform matrix and an enabled flag.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Terrain.DOTS
{
    public struct TerrainRayTracingNodeData
    {
        public Drasario.Graphics.GraphicsIndexAllocator.AllocationHandle VertexBufferAllocationHandle;
        public RayTracingGeometryInstanceConfig rtasGeometryConfig;
        
        public Matrix4x4 trsMatrix;
        
        public bool enabled;
    }
}
