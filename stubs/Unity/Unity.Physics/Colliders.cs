// Stand-in for Unity Physics (Collider and its kinds: Box, Sphere, Capsule, Cylinder, Convex/Polygon, Mesh, Terrain,
// Compound; their geometries and Create methods): not the package. Every collider is one header struct followed in
// its blob by its planes, vertices, triangles, heights or children; queries and bounds read them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public enum ColliderType : byte
    {
        Convex = 0,
        Sphere = 1,
        Capsule = 2,
        Triangle = 3,
        Quad = 4,
        Box = 5,
        Cylinder = 6,
        Mesh = 7,
        Compound = 8,
        Terrain = 9
    }

    public enum CollisionType : byte
    {
        Convex = 0,
        Composite = 1,
        Terrain = 2
    }

    public interface ICollider
    {
        ColliderType Type { get; }
        CollisionType CollisionType { get; }
        MassProperties MassProperties { get; }
        Aabb CalculateAabb();
        Aabb CalculateAabb(RigidTransform transform);
    }

    /// <summary>A leaf reached through a collider key: the leaf collider and its transform in the root.</summary>
    public unsafe struct ChildCollider
    {
        public Collider* Collider;
        public RigidTransform TransformFromChild;
        public Entity Entity;
        public ChildCollider(Collider* collider, RigidTransform transform) { Collider = collider; TransformFromChild = transform; Entity = Entity.Null; }
        public ChildCollider(Collider* collider) : this(collider, RigidTransform.identity) { }
    }

    /// <summary>A view on an array stored in a collider blob.</summary>
    public unsafe struct BlobArrayAccessor<T> where T : unmanaged
    {
        readonly T* m_Data;
        readonly int m_Length;
        internal BlobArrayAccessor(T* data, int length) { m_Data = data; m_Length = length; }
        public int Length => m_Length;
        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return ref m_Data[index];
            }
        }
        public T[] ToArray() { var a = new T[m_Length]; for (int i = 0; i < m_Length; i++) a[i] = m_Data[i]; return a; }
    }

    /// <summary>The common header of every collider kind (the kinds all share this layout).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Collider : ICollider
    {
        internal ColliderType m_Type;
        internal CollisionType m_CollisionType;
        internal TerrainCollider.CollisionMethod m_Method;
        internal int m_MemorySize;
        internal CollisionFilter m_Filter;
        internal Material m_Material;
        internal float3 m_Center;          // box, sphere, cylinder centre; capsule Vertex0
        internal float3 m_Vec;             // box size; capsule Vertex1; terrain scale
        internal quaternion m_Orientation;
        internal float m_Radius;
        internal float m_Height;
        internal float m_BevelRadius;
        internal int m_SideCount;
        internal int2 m_Size;              // terrain samples
        internal int m_PlanesOffset, m_NumPlanes;
        internal int m_VerticesOffset, m_NumVertices;
        internal int m_TrianglesOffset, m_NumTriangles;   // int3 triangles; terrain: float heights
        internal int m_ChildrenOffset, m_NumChildren;
        internal Aabb m_LocalAabb;
        internal MassProperties m_MassProperties;

        internal byte* Base => (byte*)Unsafe.AsPointer(ref this);

        public ColliderType Type => m_Type;
        public CollisionType CollisionType => m_CollisionType;
        public MassProperties MassProperties => m_MassProperties;

        public CollisionFilter Filter { get => GetCollisionFilter(); set => SetCollisionFilter(value); }

        public CollisionFilter GetCollisionFilter() => m_Filter;

        public CollisionFilter GetCollisionFilter(ColliderKey colliderKey)
        {
            if (colliderKey == ColliderKey.Empty) return m_Filter;
            return GetLeaf(colliderKey, out var leaf) ? leaf.Collider->m_Filter : m_Filter;
        }

        public void SetCollisionFilter(CollisionFilter filter)
        {
            m_Filter = filter;
            if (m_Type == ColliderType.Compound)
                for (int i = 0; i < m_NumChildren; i++) ChildrenPtr[i].Collider->SetCollisionFilter(filter);
        }

        public void SetCollisionFilter(CollisionFilter filter, ColliderKey colliderKey)
        {
            if (colliderKey == ColliderKey.Empty) { SetCollisionFilter(filter); return; }
            if (GetLeaf(colliderKey, out var leaf)) leaf.Collider->m_Filter = filter;
        }

        public Material GetMaterial(ColliderKey colliderKey)
        {
            if (colliderKey == ColliderKey.Empty || m_Type != ColliderType.Compound) return m_Material;
            return GetLeaf(colliderKey, out var leaf) ? leaf.Collider->m_Material : m_Material;
        }

        public void SetMaterial(Material material)
        {
            m_Material = material;
            if (m_Type == ColliderType.Compound)
                for (int i = 0; i < m_NumChildren; i++) ChildrenPtr[i].Collider->SetMaterial(material);
        }

        public CollisionResponsePolicy GetCollisionResponse() => m_Material.CollisionResponse;

        public uint NumColliderKeyBits => m_Type == ColliderType.Compound ? NumBits(m_NumChildren) + MaxChildBits() :
            m_Type == ColliderType.Mesh ? NumBits(m_NumTriangles) : 0u;

        static uint NumBits(int count) { uint bits = 0; while ((1 << (int)bits) < count + 1) bits++; return math.max(bits, 1u); }
        uint MaxChildBits() { uint m = 0; for (int i = 0; i < m_NumChildren; i++) m = math.max(m, ChildrenPtr[i].Collider->NumColliderKeyBits); return m; }

        internal CompoundCollider.Child* ChildrenPtr => (CompoundCollider.Child*)(Base + m_ChildrenOffset);
        internal Plane* PlanesPtr => (Plane*)(Base + m_PlanesOffset);
        internal float3* VerticesPtr => (float3*)(Base + m_VerticesOffset);
        internal int3* TrianglesPtr => (int3*)(Base + m_TrianglesOffset);
        internal float* HeightsPtr => (float*)(Base + m_TrianglesOffset);

        /// <summary>The leaf a key names (compound children are reached through the key's bits).</summary>
        public bool GetLeaf(ColliderKey key, out ChildCollider leaf)
        {
            if (m_Type == ColliderType.Compound)
            {
                uint bits = NumBits(m_NumChildren);
                if (key.PopSubKey(bits, out uint childIndex) && childIndex < (uint)m_NumChildren)
                {
                    var child = ChildrenPtr[childIndex];
                    if (child.Collider->GetLeaf(key, out var childLeaf))
                    {
                        leaf = new ChildCollider(childLeaf.Collider, math.mul(child.CompoundFromChild, childLeaf.TransformFromChild)) { Entity = child.Entity };
                        return true;
                    }
                }
                leaf = default;
                return false;
            }
            // Any non-compound collider returns itself with an identity transform, whatever the
            // key holds. For a mesh or terrain the key's bits are never read, so the whole
            // collider comes back. Unity Physics returns the single triangle or quad that the key
            // names.
            leaf = new ChildCollider((Collider*)Base, RigidTransform.identity);
            return true;
        }

        public Aabb CalculateAabb() => m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => Math.TransformAabb(transform, m_LocalAabb);
        public Aabb CalculateAabb(RigidTransform transform, float uniformScale)
        {
            var a = m_LocalAabb; a.Min *= uniformScale; a.Max *= uniformScale;
            return Math.TransformAabb(transform, a);
        }

        public bool CastRay(RaycastInput input) => CastRay(input, out _);

        /// <summary>Closest hit of the ray (in this collider's space).</summary>
        public bool CastRay(RaycastInput input, out RaycastHit closestHit)
        {
            closestHit = default;
            if (!CollisionFilter.IsCollisionEnabled(input.Filter, m_Filter) && m_Type != ColliderType.Compound) return false;
            if (!ColliderQueries.RayCollider(input.Start, input.End - input.Start, input.Filter, (Collider*)Base, out var fraction, out var normal, out var key))
                return false;
            closestHit = new RaycastHit
            {
                Fraction = fraction,
                Position = input.Start + (input.End - input.Start) * fraction,
                SurfaceNormal = normal,
                ColliderKey = key,
                Material = GetMaterial(key),
                RigidBodyIndex = -1,
                Entity = Entity.Null
            };
            return true;
        }

        public BlobAssetReference<Collider> Clone() => BlobAssetReference<Collider>.Create(Base, m_MemorySize);

        // ---- building
        internal static BlobAssetReference<Collider> Build(in Collider header, Plane[] planes = null, float3[] vertices = null, int3[] triangles = null, float[] heights = null, CompoundCollider.ColliderBlobInstance[] children = null)
        {
            int size = Align(sizeof(Collider));
            int planesOffset = size; size += Align((planes?.Length ?? 0) * sizeof(Plane));
            int verticesOffset = size; size += Align((vertices?.Length ?? 0) * sizeof(float3));
            int trianglesOffset = size; size += Align(triangles != null ? triangles.Length * sizeof(int3) : (heights?.Length ?? 0) * sizeof(float));
            int childrenOffset = size; size += Align((children?.Length ?? 0) * sizeof(CompoundCollider.Child));
            var childOffsets = new int[children?.Length ?? 0];
            for (int i = 0; i < childOffsets.Length; i++)
            {
                childOffsets[i] = size;
                size += Align(children[i].Collider.Value.m_MemorySize);
            }

            var bytes = new byte[size];
            fixed (byte* b = bytes)
            {
                var c = (Collider*)b;
                *c = header;
                c->m_MemorySize = size;
                c->m_PlanesOffset = planesOffset; c->m_NumPlanes = planes?.Length ?? 0;
                c->m_VerticesOffset = verticesOffset; c->m_NumVertices = vertices?.Length ?? 0;
                c->m_TrianglesOffset = trianglesOffset; c->m_NumTriangles = triangles?.Length ?? heights?.Length ?? 0;
                c->m_ChildrenOffset = childrenOffset; c->m_NumChildren = children?.Length ?? 0;
                for (int i = 0; i < c->m_NumPlanes; i++) ((Plane*)(b + planesOffset))[i] = planes[i];
                for (int i = 0; i < c->m_NumVertices; i++) ((float3*)(b + verticesOffset))[i] = vertices[i];
                if (triangles != null) for (int i = 0; i < triangles.Length; i++) ((int3*)(b + trianglesOffset))[i] = triangles[i];
                else if (heights != null) for (int i = 0; i < heights.Length; i++) ((float*)(b + trianglesOffset))[i] = heights[i];
                for (int i = 0; i < childOffsets.Length; i++)
                {
                    var src = (byte*)children[i].Collider.GetUnsafePtr();
                    int len = children[i].Collider.Value.m_MemorySize;
                    Buffer.MemoryCopy(src, b + childOffsets[i], len, len);
                    ((CompoundCollider.Child*)(b + childrenOffset))[i] = new CompoundCollider.Child
                    {
                        CompoundFromChild = children[i].CompoundFromChild,
                        Entity = children[i].Entity,
                        m_Offset = childOffsets[i]
                    };
                }
            }
            var blob = BlobAssetReference<Collider>.Create(bytes);
            FixPointers((byte*)blob.GetUnsafePtr());
            return blob;
        }

        /// <summary>Children hold pointers to their colliders inside the blob: set them once the blob is in place.</summary>
        internal static void FixPointers(byte* root)
        {
            var c = (Collider*)root;
            if (c->m_Type != ColliderType.Compound) return;
            var ch = (CompoundCollider.Child*)(root + c->m_ChildrenOffset);
            for (int i = 0; i < c->m_NumChildren; i++)
            {
                ch[i].m_Collider = (Collider*)(root + ch[i].m_Offset);
                FixPointers((byte*)ch[i].m_Collider);
            }
        }

        static int Align(int n) => (n + 15) & ~15;

        internal static Plane[] BoxPlanes(float3 center, quaternion orientation, float3 size)
        {
            var h = size * 0.5f;
            var axes = new[] { new float3(1, 0, 0), new float3(0, 1, 0), new float3(0, 0, 1) };
            var planes = new Plane[6];
            for (int i = 0; i < 3; i++)
            {
                var n = math.rotate(orientation, axes[i]);
                var p = center + n * h[i];
                planes[2 * i] = new Plane(n, -math.dot(n, p));
                var q = center - n * h[i];
                planes[2 * i + 1] = new Plane(-n, math.dot(n, q));
            }
            return planes;
        }

        internal static Aabb BoxAabb(float3 center, quaternion orientation, float3 size) =>
            Math.TransformAabb(new RigidTransform(orientation, center), new Aabb { Min = -size * 0.5f, Max = size * 0.5f });

        internal static MassProperties BoxMass(float3 center, quaternion orientation, float3 size)
        {
            var s2 = size * size;
            return new MassProperties
            {
                MassDistribution = new MassDistribution
                {
                    Transform = new RigidTransform(orientation, center),
                    InertiaTensor = new float3(s2.y + s2.z, s2.x + s2.z, s2.x + s2.y) / 12f
                },
                Volume = size.x * size.y * size.z,
                AngularExpansionFactor = math.length(size * 0.5f)
            };
        }

        internal static Collider Header(ColliderType type, CollisionType collisionType, CollisionFilter filter, Material material) =>
            new Collider { m_Type = type, m_CollisionType = collisionType, m_Filter = filter, m_Material = material, m_Orientation = quaternion.identity };
    }

    // ---------------------------------------------------------------- geometries

    [Serializable]
    public struct BoxGeometry : IEquatable<BoxGeometry>
    {
        public float3 Center;
        public quaternion Orientation;
        public float3 Size;
        public float BevelRadius;
        public bool Equals(BoxGeometry other) => Center.Equals(other.Center) && Orientation.Equals(other.Orientation) && Size.Equals(other.Size) && BevelRadius == other.BevelRadius;
        public override bool Equals(object obj) => obj is BoxGeometry g && Equals(g);
        public override int GetHashCode() => (int)math.hash(new float3x3(Center, Size, Orientation.value.xyz)) ^ BevelRadius.GetHashCode();
    }

    [Serializable]
    public struct SphereGeometry : IEquatable<SphereGeometry>
    {
        public float3 Center;
        public float Radius;
        public bool Equals(SphereGeometry other) => Center.Equals(other.Center) && Radius == other.Radius;
        public override bool Equals(object obj) => obj is SphereGeometry g && Equals(g);
        public override int GetHashCode() => (int)math.hash(new float4(Center, Radius));
    }

    [Serializable]
    public struct CapsuleGeometry : IEquatable<CapsuleGeometry>
    {
        public float3 Vertex0;
        public float3 Vertex1;
        public float Radius;
        public float3 GetCenter() => (Vertex0 + Vertex1) * 0.5f;
        public float GetHeight() => 2f * Radius + math.length(Vertex1 - Vertex0);
        public bool Equals(CapsuleGeometry other) => Vertex0.Equals(other.Vertex0) && Vertex1.Equals(other.Vertex1) && Radius == other.Radius;
        public override bool Equals(object obj) => obj is CapsuleGeometry g && Equals(g);
        public override int GetHashCode() => (int)math.hash(new float3x3(Vertex0, Vertex1, new float3(Radius)));
    }

    [Serializable]
    public struct CylinderGeometry : IEquatable<CylinderGeometry>
    {
        public const int MinSideCount = 3;
        public const int MaxSideCount = 32;
        public float3 Center;
        public quaternion Orientation;
        public float Height;
        public float Radius;
        public float BevelRadius;
        public int SideCount;
        public bool Equals(CylinderGeometry other) => Center.Equals(other.Center) && Orientation.Equals(other.Orientation) && Height == other.Height && Radius == other.Radius && BevelRadius == other.BevelRadius && SideCount == other.SideCount;
        public override bool Equals(object obj) => obj is CylinderGeometry g && Equals(g);
        public override int GetHashCode() => (int)math.hash(new float4(Center, Height)) ^ Radius.GetHashCode() ^ SideCount;
    }

    // ---------------------------------------------------------------- kinds

    /// <summary>Triangles and quads; its Planes accessor also reads the face planes of any convex leaf.</summary>
    public unsafe struct PolygonCollider
    {
        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.m_Filter = value; }
        public Material Material { get => m_Header.m_Material; set => m_Header.m_Material = value; }
        public BlobArrayAccessor<Plane> Planes => new BlobArrayAccessor<Plane>(m_Header.PlanesPtr, m_Header.m_NumPlanes);
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);
    }

    public unsafe struct BoxCollider
    {
        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.m_Filter = value; }
        public Material Material { get => m_Header.m_Material; set => m_Header.m_Material = value; }
        public float3 Center => m_Header.m_Center;
        public quaternion Orientation => m_Header.m_Orientation;
        public float3 Size => m_Header.m_Vec;
        public float BevelRadius => m_Header.m_BevelRadius;
        public BlobArrayAccessor<Plane> Planes => new BlobArrayAccessor<Plane>(m_Header.PlanesPtr, m_Header.m_NumPlanes);
        public MassProperties MassProperties => m_Header.m_MassProperties;
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);

        public static BlobAssetReference<Collider> Create(BoxGeometry geometry) => Create(geometry, CollisionFilter.Default, Material.Default);
        public static BlobAssetReference<Collider> Create(BoxGeometry geometry, CollisionFilter filter) => Create(geometry, filter, Material.Default);
        public static BlobAssetReference<Collider> Create(BoxGeometry geometry, CollisionFilter filter, Material material)
        {
            // Only the size is checked. A zero orientation is quietly replaced by identity, and
            // the centre, the rest of the orientation and the bevel radius pass unchecked. Unity
            // Physics throws an ArgumentException for a non-finite centre, an invalid orientation,
            // or a bevel radius below zero or above half the smallest size.
            if (math.any(!math.isfinite(geometry.Size)) || math.any(geometry.Size < 0f)) throw new ArgumentException("Size must be finite and non-negative", nameof(geometry));
            var h = Collider.Header(ColliderType.Box, CollisionType.Convex, filter, material);
            h.m_Center = geometry.Center; h.m_Orientation = geometry.Orientation.value.Equals(float4.zero) ? quaternion.identity : geometry.Orientation;
            h.m_Vec = geometry.Size; h.m_BevelRadius = geometry.BevelRadius;
            h.m_LocalAabb = Collider.BoxAabb(h.m_Center, h.m_Orientation, h.m_Vec);
            h.m_MassProperties = Collider.BoxMass(h.m_Center, h.m_Orientation, h.m_Vec);
            return Collider.Build(h, Collider.BoxPlanes(h.m_Center, h.m_Orientation, h.m_Vec));
        }
    }

    public unsafe struct SphereCollider
    {
        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.m_Filter = value; }
        public Material Material { get => m_Header.m_Material; set => m_Header.m_Material = value; }
        public float3 Center => m_Header.m_Center;
        public float Radius => m_Header.m_Radius;
        public MassProperties MassProperties => m_Header.m_MassProperties;
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);

        public static BlobAssetReference<Collider> Create(SphereGeometry geometry) => Create(geometry, CollisionFilter.Default, Material.Default);
        public static BlobAssetReference<Collider> Create(SphereGeometry geometry, CollisionFilter filter) => Create(geometry, filter, Material.Default);
        public static BlobAssetReference<Collider> Create(SphereGeometry geometry, CollisionFilter filter, Material material)
        {
            // Nothing is validated here: a negative or non-finite radius, or a non-finite centre,
            // builds a collider anyway. Unity Physics rejects such a sphere with an
            // ArgumentException.
            var h = Collider.Header(ColliderType.Sphere, CollisionType.Convex, filter, material);
            h.m_Center = geometry.Center; h.m_Radius = geometry.Radius;
            h.m_LocalAabb = new Aabb { Min = geometry.Center - geometry.Radius, Max = geometry.Center + geometry.Radius };
            var r2 = geometry.Radius * geometry.Radius;
            h.m_MassProperties = new MassProperties
            {
                MassDistribution = new MassDistribution { Transform = new RigidTransform(quaternion.identity, geometry.Center), InertiaTensor = new float3(2f / 5f * r2) },
                Volume = 4f / 3f * math.PI * r2 * geometry.Radius,
                AngularExpansionFactor = 0f
            };
            return Collider.Build(h);
        }
    }

    public unsafe struct CapsuleCollider
    {
        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.m_Filter = value; }
        public Material Material { get => m_Header.m_Material; set => m_Header.m_Material = value; }
        public float3 Vertex0 => m_Header.m_Center;
        public float3 Vertex1 => m_Header.m_Vec;
        public float Radius => m_Header.m_Radius;
        public MassProperties MassProperties => m_Header.m_MassProperties;
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);

        public static BlobAssetReference<Collider> Create(CapsuleGeometry geometry) => Create(geometry, CollisionFilter.Default, Material.Default);
        public static BlobAssetReference<Collider> Create(CapsuleGeometry geometry, CollisionFilter filter) => Create(geometry, filter, Material.Default);
        public static BlobAssetReference<Collider> Create(CapsuleGeometry geometry, CollisionFilter filter, Material material)
        {
            // The vertices and radius are not validated, so a negative radius or a non-finite
            // vertex still builds a collider. Unity Physics throws an ArgumentException for them.
            var h = Collider.Header(ColliderType.Capsule, CollisionType.Convex, filter, material);
            h.m_Center = geometry.Vertex0; h.m_Vec = geometry.Vertex1; h.m_Radius = geometry.Radius;
            h.m_LocalAabb = new Aabb { Min = math.min(geometry.Vertex0, geometry.Vertex1) - geometry.Radius, Max = math.max(geometry.Vertex0, geometry.Vertex1) + geometry.Radius };
            float r = geometry.Radius, len = math.length(geometry.Vertex1 - geometry.Vertex0);
            var axis = len > 1e-6f ? (geometry.Vertex1 - geometry.Vertex0) / len : new float3(0, 1, 0);
            float cylVol = math.PI * r * r * len, sphVol = 4f / 3f * math.PI * r * r * r, vol = cylVol + sphVol;
            float iAxis = (cylVol * r * r * 0.5f + sphVol * 0.4f * r * r) / vol;
            float iPerp = (cylVol * (3f * r * r + len * len) / 12f + sphVol * (0.4f * r * r + len * len * 0.25f + 3f * r * len / 8f)) / vol;
            h.m_MassProperties = new MassProperties
            {
                MassDistribution = new MassDistribution
                {
                    Transform = new RigidTransform(Unity.Mathematics.quaternion.LookRotationSafe(axis, math.abs(axis.y) < 0.99f ? new float3(0, 1, 0) : new float3(1, 0, 0)), geometry.GetCenter()),
                    InertiaTensor = new float3(iPerp, iPerp, iAxis)
                },
                Volume = vol,
                AngularExpansionFactor = len * 0.5f
            };
            return Collider.Build(h);
        }
    }

    public unsafe struct CylinderCollider
    {
        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.m_Filter = value; }
        public Material Material { get => m_Header.m_Material; set => m_Header.m_Material = value; }
        public float3 Center => m_Header.m_Center;
        public quaternion Orientation => m_Header.m_Orientation;
        public float Height => m_Header.m_Height;
        public float Radius => m_Header.m_Radius;
        public float BevelRadius => m_Header.m_BevelRadius;
        public int SideCount => m_Header.m_SideCount;
        public MassProperties MassProperties => m_Header.m_MassProperties;
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);

        public static BlobAssetReference<Collider> Create(CylinderGeometry geometry) => Create(geometry, CollisionFilter.Default, Material.Default);
        public static BlobAssetReference<Collider> Create(CylinderGeometry geometry, CollisionFilter filter) => Create(geometry, filter, Material.Default);
        public static BlobAssetReference<Collider> Create(CylinderGeometry geometry, CollisionFilter filter, Material material)
        {
            var h = Collider.Header(ColliderType.Cylinder, CollisionType.Convex, filter, material);
            h.m_Center = geometry.Center; h.m_Orientation = geometry.Orientation.value.Equals(float4.zero) ? quaternion.identity : geometry.Orientation;
            h.m_Height = geometry.Height; h.m_Radius = geometry.Radius; h.m_BevelRadius = geometry.BevelRadius;
            // A side count outside 3 to 32 is clamped into that range, and the other fields are
            // not checked. Unity Physics throws an ArgumentException for an out-of-range side
            // count or for an invalid cylinder geometry.
            h.m_SideCount = math.clamp(geometry.SideCount, CylinderGeometry.MinSideCount, CylinderGeometry.MaxSideCount);
            // The cylinder's axis is its local z.
            var size = new float3(2f * geometry.Radius, 2f * geometry.Radius, geometry.Height);
            h.m_LocalAabb = Collider.BoxAabb(h.m_Center, h.m_Orientation, size);
            float r2 = geometry.Radius * geometry.Radius, hh = geometry.Height * geometry.Height;
            h.m_MassProperties = new MassProperties
            {
                MassDistribution = new MassDistribution { Transform = new RigidTransform(h.m_Orientation, h.m_Center), InertiaTensor = new float3((3f * r2 + hh) / 12f, (3f * r2 + hh) / 12f, r2 * 0.5f) },
                Volume = math.PI * r2 * geometry.Height,
                AngularExpansionFactor = math.sqrt(r2 + hh * 0.25f)
            };
            // The stored planes are the six faces of the cylinder's bounding box (2r by 2r by
            // height), whatever SideCount holds. Unity Physics builds a convex hull with SideCount
            // sides around the axis. For example, a radius of 0.5 and a height of 2 give the faces
            // of a 1 by 1 by 2 box.
            return Collider.Build(h, Collider.BoxPlanes(h.m_Center, h.m_Orientation, size));
        }
    }

    public unsafe struct MeshCollider
    {
        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.m_Filter = value; }
        public MassProperties MassProperties => m_Header.m_MassProperties;
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);

        public static BlobAssetReference<Collider> Create(NativeArray<float3> vertices, NativeArray<int3> triangles) => Create(vertices, triangles, CollisionFilter.Default, Material.Default);
        public static BlobAssetReference<Collider> Create(NativeArray<float3> vertices, NativeArray<int3> triangles, CollisionFilter filter) => Create(vertices, triangles, filter, Material.Default);
        public static BlobAssetReference<Collider> Create(NativeArray<float3> vertices, NativeArray<int3> triangles, CollisionFilter filter, Material material)
        {
            var v = vertices.ToArray();
            var t = triangles.ToArray();
            foreach (var tri in t)
                if (math.any(tri < 0) || math.any(tri >= v.Length)) throw new ArgumentException("Triangle index out of range of the vertices", nameof(triangles));
            return Build(v, t, filter, material);
        }

        public static BlobAssetReference<Collider> Create(NativeArray<float3> vertices, NativeArray<int> indices, CollisionFilter filter, Material material)
        {
            var t = new int3[indices.Length / 3];
            for (int i = 0; i < t.Length; i++) t[i] = new int3(indices[3 * i], indices[3 * i + 1], indices[3 * i + 2]);
            return Build(vertices.ToArray(), t, filter, material);
        }

        internal static BlobAssetReference<Collider> Build(float3[] v, int3[] t, CollisionFilter filter, Material material)
        {
            var h = Collider.Header(ColliderType.Mesh, CollisionType.Composite, filter, material);
            var aabb = Aabb.Empty;
            foreach (var p in v) aabb.Include(p);
            if (v.Length == 0) aabb = default;
            h.m_LocalAabb = aabb;
            var ext = aabb.Extents;
            h.m_MassProperties = new MassProperties
            {
                MassDistribution = new MassDistribution { Transform = new RigidTransform(quaternion.identity, aabb.Center), InertiaTensor = new float3(ext.y * ext.y + ext.z * ext.z, ext.x * ext.x + ext.z * ext.z, ext.x * ext.x + ext.y * ext.y) / 12f },
                Volume = 0f,
                AngularExpansionFactor = math.length(ext) * 0.5f
            };
            return Collider.Build(h, null, v, t);
        }
    }

    public unsafe struct TerrainCollider
    {
        public enum CollisionMethod : byte
        {
            VertexSamples,
            Triangles
        }

        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.m_Filter = value; }
        public Material Material { get => m_Header.m_Material; set => m_Header.m_Material = value; }
        public MassProperties MassProperties => m_Header.m_MassProperties;
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);

        public static BlobAssetReference<Collider> Create(NativeArray<float> heights, int2 size, float3 scale, CollisionMethod collisionMethod) =>
            Create(heights, size, scale, collisionMethod, CollisionFilter.Default, Material.Default);
        public static BlobAssetReference<Collider> Create(NativeArray<float> heights, int2 size, float3 scale, CollisionMethod collisionMethod, CollisionFilter filter) =>
            Create(heights, size, scale, collisionMethod, filter, Material.Default);

        /// <summary>Heights are sampled x-major: height(x, z) = heights[x + z * size.x], at (x * scale.x, h * scale.y, z * scale.z).</summary>
        public static BlobAssetReference<Collider> Create(NativeArray<float> heights, int2 size, float3 scale, CollisionMethod collisionMethod, CollisionFilter filter, Material material)
        {
            if (math.any(size < 2)) throw new ArgumentOutOfRangeException(nameof(size), "Terrain size must be at least 2 in each dimension");
            if (heights.Length != size.x * size.y) throw new ArgumentException("heights must hold size.x * size.y samples", nameof(heights));
            var h = Collider.Header(ColliderType.Terrain, CollisionType.Terrain, filter, material);
            h.m_Method = collisionMethod;
            h.m_Size = size;
            h.m_Vec = scale;
            var hs = heights.ToArray();
            float minH = float.MaxValue, maxH = float.MinValue;
            foreach (var x in hs) { minH = math.min(minH, x); maxH = math.max(maxH, x); }
            var a = new float3(0f, minH * scale.y, 0f);
            var b = new float3((size.x - 1) * scale.x, maxH * scale.y, (size.y - 1) * scale.z);
            h.m_LocalAabb = new Aabb { Min = math.min(a, b), Max = math.max(a, b) };
            h.m_MassProperties = new MassProperties { MassDistribution = new MassDistribution { Transform = RigidTransform.identity, InertiaTensor = new float3(1f) } };
            return Collider.Build(h, null, null, null, hs);
        }
    }

    public unsafe struct CompoundCollider
    {
        /// <summary>A child as handed to Create: its collider blob (copied in), its place in the compound.</summary>
        public struct ColliderBlobInstance
        {
            public RigidTransform CompoundFromChild;
            public BlobAssetReference<Collider> Collider;
            public Entity Entity;
        }

        public struct Child
        {
            public RigidTransform CompoundFromChild;
            public Entity Entity;
            internal int m_Offset;
            internal Collider* m_Collider;
            public Collider* Collider => m_Collider;
        }

        internal Collider m_Header;
        public ColliderType Type => m_Header.m_Type;
        public CollisionType CollisionType => m_Header.m_CollisionType;
        public CollisionFilter Filter { get => m_Header.m_Filter; set => m_Header.SetCollisionFilter(value); }
        public MassProperties MassProperties => m_Header.m_MassProperties;
        public BlobArrayAccessor<Child> Children => new BlobArrayAccessor<Child>(m_Header.ChildrenPtr, m_Header.m_NumChildren);
        public uint NumColliderKeyBits => m_Header.NumColliderKeyBits;
        public Aabb CalculateAabb() => m_Header.m_LocalAabb;
        public Aabb CalculateAabb(RigidTransform transform) => m_Header.CalculateAabb(transform);
        public bool GetChild(ref ColliderKey key, out ChildCollider child) => m_Header.GetLeaf(key, out child);

        public static BlobAssetReference<Collider> Create(NativeArray<ColliderBlobInstance> children) => Create(children.ToArray());
        public static BlobAssetReference<Collider> Create(NativeList<ColliderBlobInstance> children) => Create(children.AsArray().ToArray());

        internal static BlobAssetReference<Collider> Create(ColliderBlobInstance[] children)
        {
            if (children.Length == 0) throw new ArgumentException("A compound collider needs at least one child", nameof(children));
            var filter = CollisionFilter.Zero;
            var aabb = Aabb.Empty;
            float totalVolume = 0f;
            float3 com = float3.zero;
            bool anyComposite = false;
            foreach (var c in children)
            {
                ref var cc = ref c.Collider.Value;
                filter = CollisionFilter.CreateUnion(filter, cc.m_Filter);
                aabb.Include(cc.CalculateAabb(c.CompoundFromChild));
                float vol = math.max(cc.m_MassProperties.Volume, 1e-6f);
                totalVolume += vol;
                com += math.transform(c.CompoundFromChild, cc.m_MassProperties.MassDistribution.Transform.pos) * vol;
                anyComposite |= cc.m_CollisionType != CollisionType.Convex;
            }
            com /= totalVolume;
            // Only the centre of mass is combined from the children, as a volume-weighted mean. A
            // child with zero volume, such as a mesh, counts with a weight of 1e-6. The inertia
            // below is that of a solid box filling the compound's bounding box, not a sum of the
            // children's inertia tensors as Unity Physics forms it.
            var ext = aabb.Extents;
            var h = Collider.Header(ColliderType.Compound, CollisionType.Composite, filter, children[0].Collider.Value.m_Material);
            h.m_LocalAabb = aabb;
            h.m_MassProperties = new MassProperties
            {
                MassDistribution = new MassDistribution { Transform = new RigidTransform(quaternion.identity, com), InertiaTensor = new float3(ext.y * ext.y + ext.z * ext.z, ext.x * ext.x + ext.z * ext.z, ext.x * ext.x + ext.y * ext.y) / 12f },
                Volume = totalVolume,
                AngularExpansionFactor = math.length(ext) * 0.5f
            };
            return Collider.Build(h, null, null, null, null, children);
        }
    }
}
