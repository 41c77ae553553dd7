// Stand-in for the Unity engine (UnityEngine.Renderer and its kinds: MeshRenderer, SkinnedMeshRenderer,
// ParticleSystemRenderer; MeshFilter): not the engine; renderers hold their materials
// and settings and draw nothing; bounds come from the mesh and the transform.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0 }

    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        bool m_Enabled = true;
        Bounds? m_LocalBounds, m_WorldBounds;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// This is always false because the stub draws nothing. In Unity it is true while any
        /// camera renders this renderer.
        /// </summary>
        public bool isVisible => false;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public RayTracingMode rayTracingMode { get; set; } = RayTracingMode.DynamicTransform;
        public int sortingOrder { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        internal virtual Bounds LocalMeshBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds localBounds { get => m_LocalBounds ?? LocalMeshBounds; set => m_LocalBounds = value; }
        public Bounds bounds
        {
            get
            {
                if (m_WorldBounds.HasValue) return m_WorldBounds.Value;
                Bounds lb = localBounds; Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(lb.center), e = lb.extents;
                Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
                Vector3 ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(c, ext * 2f);
            }
            set => m_WorldBounds = value;
        }

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        public Material material
        {
            get { if (m_Materials.Length == 0) return null; MakeInstances(); return m_Materials[0]; }
            set => sharedMaterial = value;
        }
        public Material[] materials { get { MakeInstances(); return (Material[])m_Materials.Clone(); } set => sharedMaterials = value; }
        void MakeInstances()
        {
            for (int i = 0; i < m_Materials.Length; i++)
            {
                Material m = m_Materials[i];
                if (m == null || ReferenceEquals(m.m_InstanceOwner, this)) continue;
                m_Materials[i] = new Material(m) { name = m.name + " (Instance)", m_InstanceOwner = this };
            }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { MakeInstances(); m.Clear(); m.AddRange(m_Materials); }
        public void SetMaterials(List<Material> materials) => sharedMaterials = materials?.ToArray();

        MaterialPropertyBlock m_Block;
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalMeshBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalMeshBounds; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// This copies the shared mesh's vertices, normals and triangles as they are, ignoring the
        /// bones, rootBone and useScale. Unity bakes the mesh in its current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { if (mesh == null || sharedMesh == null) return; mesh.Clear(); mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.triangles = sharedMesh.triangles; }
        internal override Bounds LocalMeshBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalMeshBounds;
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Instanced;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Instanced)
                {
                    // The copy carries only the vertices, normals, tangents, colors, the first
                    // four UV channels, the submesh indices and the bounds. Unity's instance
                    // duplicates the whole mesh, including bone weights, bind poses and blend
                    // shapes.
                    var copy = new Mesh { name = m_Mesh.name + " Instance" };
                    copy.vertices = m_Mesh.vertices; copy.normals = m_Mesh.normals; copy.tangents = m_Mesh.tangents; copy.colors = m_Mesh.colors;
                    copy.uv = m_Mesh.uv; copy.uv2 = m_Mesh.uv2; copy.uv3 = m_Mesh.uv3; copy.uv4 = m_Mesh.uv4;
                    copy.subMeshCount = m_Mesh.subMeshCount;
                    for (int i = 0; i < m_Mesh.subMeshCount; i++) copy.SetIndices(m_Mesh.GetIndices(i), m_Mesh.GetTopology(i), i, false);
                    copy.bounds = m_Mesh.bounds;
                    m_Mesh = copy; m_Instanced = true;
                }
                else if (m_Mesh == null) { m_Mesh = new Mesh(); m_Instanced = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

}
