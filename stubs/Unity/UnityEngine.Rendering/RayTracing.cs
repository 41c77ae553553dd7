// Stand-in for the Unity engine (UnityEngine.Rendering.RayTracingShader, RayTracingAccelerationStructure): not the
// engine; the machine reports no ray tracing, so nothing here traces; instances added are counted only.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public sealed class RayTracingShader : Object
    {
        /// <summary>
        /// The setters on this shader ignore their arguments and keep nothing in this stub, unlike
        /// Unity, which binds each value for the next Dispatch.
        /// </summary>
        public void SetFloat(int nameID, float val) { }
        public void SetInt(int nameID, int val) { }
        public void SetBool(int nameID, bool val) { }
        public void SetBool(string name, bool val) { }
        public void SetVector(int nameID, Vector4 val) { }
        public void SetMatrix(int nameID, Matrix4x4 val) { }
        public void SetTexture(int nameID, Texture texture) { }
        public void SetBuffer(int nameID, ComputeBuffer buffer) { }
        public void SetBuffer(int nameID, GraphicsBuffer buffer) { }
        /// <summary>
        /// Dispatch does nothing in this stub and no rays are traced, unlike Unity, where it runs
        /// the named ray generation shader on the GPU over a width by height by depth grid of
        /// threads.
        /// </summary>
        public void Dispatch(string rayGenFunctionName, int width, int height, int depth, Camera camera = null) { }
    }

    public sealed class RayTracingAccelerationStructure : IDisposable
    {
        public enum RayTracingModeMask { Nothing = 0, Static = 2, DynamicTransform = 4, Everything = 14 }
        public enum ManagementMode { Manual = 0, Automatic = 1 }

        public struct Settings
        {
            public ManagementMode managementMode;
            public RayTracingModeMask rayTracingModeMask;
            public int layerMask;
            public RayTracingAccelerationStructureBuildFlags buildFlagsStaticGeometries;
            public RayTracingAccelerationStructureBuildFlags buildFlagsDynamicGeometries;
            public Settings(ManagementMode sceneManagementMode, RayTracingModeMask rayTracingModeMask, int layerMask)
            { this = default; managementMode = sceneManagementMode; this.rayTracingModeMask = rayTracingModeMask; this.layerMask = layerMask; }
        }

        public struct BuildSettings
        {
        }

        int m_NextHandle;
        readonly HashSet<int> m_Instances = new HashSet<int>();

        public RayTracingAccelerationStructure() { }
        public RayTracingAccelerationStructure(Settings settings) { }
        public void Dispose() { m_Instances.Clear(); }
        public void Release() { m_Instances.Clear(); }
        /// <summary>
        /// The Build overloads are empty in this stub, unlike Unity, where Build builds or updates
        /// the acceleration structure on the GPU from the instances added.
        /// </summary>
        public void Build() { }
        public void Build(Vector3 relativeOrigin) { }
        public void Build(BuildSettings buildSettings) { }
        /// <summary>
        /// Each AddInstance overload only counts a new handle through NewInstance and stores no
        /// geometry, unlike Unity, which adds the renderer or mesh to the acceleration structure.
        /// </summary>
        public int AddInstance(Renderer targetRenderer, RayTracingSubMeshFlags[] subMeshFlags, bool enableTriangleCulling = true, bool frontTriangleCounterClockwise = false, uint mask = 255, uint id = 0xFFFFFFFF) => NewInstance();
        public int AddInstance<T>(in RayTracingMeshInstanceConfig config, T instanceData, int startInstance = 0, int instanceCount = -1) where T : struct => NewInstance();
        public int AddInstance(in RayTracingMeshInstanceConfig config, Matrix4x4 matrix, Matrix4x4? prevMatrix = null, uint id = 0xFFFFFFFF) => NewInstance();
        public int AddInstance(in RayTracingGeometryInstanceConfig config, Matrix4x4 matrix, Matrix4x4? prevMatrix = null, uint id = 0xFFFFFFFF) => NewInstance();
        int NewInstance() { int h = ++m_NextHandle; m_Instances.Add(h); return h; }
        public void RemoveInstance(int handle) => m_Instances.Remove(handle);
        public void RemoveInstance(Renderer targetRenderer) { }
        public void ClearInstances() => m_Instances.Clear();
        public void UpdateInstanceTransform(int handle, Matrix4x4 matrix) { }
        public void UpdateInstanceTransform(Renderer renderer) { }
        /// <summary>
        /// GetSize always returns 0 in this stub, unlike Unity, which reports the memory the
        /// structure takes in bytes.
        /// </summary>
        public ulong GetSize() => 0;
        /// <summary>
        /// CullInstances tests nothing and adds no instances in this stub and returns default
        /// results, unlike Unity, which adds the instances that pass the culling config.
        /// </summary>
        public RayTracingInstanceCullingResults CullInstances(ref RayTracingInstanceCullingConfig cullingConfig) => default;
    }

    public struct RayTracingMeshInstanceConfig
    {
        public RayTracingMeshInstanceConfig(Mesh mesh, uint subMeshIndex, Material material) { this = default; this.mesh = mesh; this.subMeshIndex = subMeshIndex; this.material = material; mask = 0xFF; enableTriangleCulling = true; }
        public Mesh mesh;
        public uint subMeshIndex;
        public RayTracingSubMeshFlags subMeshFlags;
        public bool dynamicGeometry;
        public Material material;
        public MaterialPropertyBlock materialProperties;
        public bool enableTriangleCulling;
        public bool frontTriangleCounterClockwise;
        public uint layer;
        public uint renderingLayerMask;
        public uint mask;
        public MotionVectorGenerationMode motionVectorMode;
        public LightProbeUsage lightProbeUsage;
        public RayTracingAccelerationStructureBuildFlags accelerationStructureBuildFlags;
        public bool accelerationStructureBuildFlagsOverride;
    }

    public struct RayTracingGeometryInstanceConfig
    {
        public RayTracingGeometryInstanceConfig(GraphicsBuffer vertexBuffer, VertexAttributeDescriptor[] vertexAttributes, GraphicsBuffer indexBuffer, Material material)
        { this = default; this.vertexBuffer = vertexBuffer; this.vertexAttributes = vertexAttributes; this.indexBuffer = indexBuffer; this.material = material; mask = 0xFF; vertexCount = -1; indexCount = -1; enableTriangleCulling = true; }
        public GraphicsBuffer vertexBuffer;
        public VertexAttributeDescriptor[] vertexAttributes;
        public uint vertexStart;
        public int vertexCount;
        public GraphicsBuffer indexBuffer;
        public uint indexStart;
        public int indexCount;
        public RayTracingSubMeshFlags subMeshFlags;
        public bool dynamicGeometry;
        public Material material;
        public MaterialPropertyBlock materialProperties;
        public bool enableTriangleCulling;
        public bool frontTriangleCounterClockwise;
        public uint layer;
        public uint renderingLayerMask;
        public uint mask;
        public MotionVectorGenerationMode motionVectorMode;
        public LightProbeUsage lightProbeUsage;
        public RayTracingAccelerationStructureBuildFlags accelerationStructureBuildFlags;
        public bool accelerationStructureBuildFlagsOverride;
    }

    public struct RayTracingInstanceCullingConfig
    {
        public RayTracingInstanceCullingFlags flags;
        public Vector3 sphereCenter;
        public float sphereRadius;
        public Plane[] planes;
        public RayTracingInstanceCullingTest[] instanceTests;
        public RayTracingInstanceCullingMaterialTest materialTest;
        public RayTracingInstanceMaterialConfig transparentMaterialConfig;
        public RayTracingInstanceMaterialConfig alphaTestedMaterialConfig;
        public RayTracingSubMeshFlagsConfig subMeshFlagsConfig;
        public RayTracingInstanceTriangleCullingConfig triangleCullingConfig;
        public LODParameters lodParameters;
    }

    public struct RayTracingInstanceCullingTest
    {
        public uint instanceMask;
        public int layerMask;
        public int shadowCastingModeMask;
        public bool allowOpaqueMaterials;
        public bool allowTransparentMaterials;
        public bool allowAlphaTestedMaterials;
    }

    public struct RayTracingInstanceCullingMaterialTest
    {
        public string[] deniedShaderPasses;
        public RayTracingInstanceCullingShaderTagConfig[] requiredShaderTags;
    }

    public struct RayTracingInstanceCullingShaderTagConfig
    {
        public ShaderTagId tagId;
        public ShaderTagId tagValueId;
    }

    public struct RayTracingInstanceMaterialConfig
    {
        public int renderQueueLowerBound;
        public int renderQueueUpperBound;
    }

    public struct RayTracingSubMeshFlagsConfig
    {
        public RayTracingSubMeshFlags opaqueMaterials;
        public RayTracingSubMeshFlags transparentMaterials;
        public RayTracingSubMeshFlags alphaTestedMaterials;
    }

    public struct RayTracingInstanceTriangleCullingConfig
    {
        public string[] optionalDoubleSidedShaderKeywords;
        public bool frontTriangleCounterClockwise;
    }

    public struct RayTracingInstanceCullingResults
    {
    }

    public struct LODParameters : IEquatable<LODParameters>
    {
        public bool isOrthographic { get; set; }
        public Vector3 cameraPosition { get; set; }
        public float fieldOfView { get; set; }
        public float orthoSize { get; set; }
        public int cameraPixelHeight { get; set; }
        public bool Equals(LODParameters o) => isOrthographic == o.isOrthographic && cameraPosition == o.cameraPosition && fieldOfView == o.fieldOfView && orthoSize == o.orthoSize && cameraPixelHeight == o.cameraPixelHeight;
        public override bool Equals(object obj) => obj is LODParameters l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(isOrthographic, cameraPosition, fieldOfView, orthoSize, cameraPixelHeight);
    }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
