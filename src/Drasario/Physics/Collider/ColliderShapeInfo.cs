/*
 * Holds everything needed to rebuild one physics collider: its shape (primitive transform and
 * dimensions, or mesh vertex and triangle buffers), its material settings and its collision filter
 * bits. A value is filled either from a PhysicsShapeAuthoring component or from a UnityEngine.Mesh
 * plus explicit material and filter values. Mesh data lives in Persistent NativeArrays owned by
 * the struct, so Dispose must be called when the value is dropped, while CopyFrom and Serialize
 * reuse those arrays when lengths match and reallocate them otherwise. Serialize is one symmetric
 * path for reading and writing, and GetMaterial and GetCollisionFilter turn the stored fields into
 * Unity Physics structs.
 */
using Drasario.Common;
using Drasario.Serialization;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Transforms;
using UnityEngine;
using Material = Unity.Physics.Material;
using quaternion = Unity.Mathematics.quaternion;

namespace Drasario.Physics.Collider
{
    /// <summary>
    /// Copying this struct by value copies the NativeArray handles, not their memory, so both
    /// copies point at the same buffers and disposing one leaves the other holding released memory;
    /// use CopyFrom for an independent copy.
    /// </summary>
    public struct ColliderShapeInfo
    {
        /// <summary>
        /// Chooses which fields carry the shape: shapes accepted by
        /// PhysicsShapeHelper.IsSimpleShape use Center through BevelRadius, the rest use Vertices
        /// and Triangles.
        /// </summary>
        public Unity.Physics.Authoring.ShapeType ShapeType;
        public Vector3 Center;
        public Quaternion Orientation;
        public Vector3 Size;
        public float Radius;
        public float Height;
        public float BevelRadius;
        /// <summary>
        /// Either Persistent allocations owned by this value or default arrays with IsCreated false
        /// when the source gave no mesh data.
        /// </summary>
        public NativeArray<float3> Vertices;
        public NativeArray<int3> Triangles;

        /// <summary>
        /// Mirrors the fields of Unity.Physics.Material and is read back by GetMaterial.
        /// </summary>
        public Unity.Physics.CollisionResponsePolicy MaterialCollisionResponsePolicy;
        public Material.CombinePolicy MaterialFrictionCombinePolicy;
        public Material.CombinePolicy MaterialRestitutionCombinePolicy;
        public float MaterialFriction;
        public float MaterialRestitution;

        /// <summary>
        /// Layer bitmasks for GetCollisionFilter, kept as uint but stored as int by Serialize.
        /// </summary>
        public uint ColliderBelongsTo;
        public uint ColliderCollidesWith;

        public ColliderShapeInfo(PhysicsShapeAuthoring physicsShapeAuthoring)
        {
            ShapeType = physicsShapeAuthoring.ShapeType;

            // The helper hands back vertex and triangle lists that this constructor owns; they are
            // copied into Persistent arrays and then disposed below.
            PhysicsShapeHelper.GetShapeInformation(in physicsShapeAuthoring, out float3 center, out quaternion orientation, out float3 size,
                out float height, out float radius, out float bevelRadius, out var vertices, out var triangles);
            Center = center;
            Orientation = orientation;
            Size = size;
            Height = height;
            Radius = radius;
            BevelRadius = bevelRadius;

            // Mesh buffers are copied only when both lists exist; otherwise both fields stay
            // default so later IsCreated checks skip them.
            if (vertices.IsCreated && triangles.IsCreated)
            {
                Vertices = new NativeArray<float3>(vertices.Length, Allocator.Persistent);
                Triangles = new NativeArray<int3>(triangles.Length, Allocator.Persistent);

                unsafe
                {
                    // Raw byte copy of length times element size, e.g. 100 vertices of 12-byte
                    // float3 give 1200 bytes; the destination was just allocated with the same
                    // length.
                    UnsafeUtility.MemCpy(
                        destination: NativeArrayUnsafeUtility.GetUnsafePtr(Vertices),
                        source: NativeListUnsafeUtility.GetUnsafeReadOnlyPtr(vertices),
                        size: vertices.Length * UnsafeUtility.SizeOf<float3>()
                        );
                    UnsafeUtility.MemCpy(
                        destination: NativeArrayUnsafeUtility.GetUnsafePtr(Triangles),
                        source: NativeListUnsafeUtility.GetUnsafeReadOnlyPtr(triangles),
                        size: triangles.Length * UnsafeUtility.SizeOf<int3>()
                        );
                }

                // The temporary lists are released only after their contents have been copied into
                // the Persistent arrays.
                vertices.Dispose();
                triangles.Dispose();
            }
            else
            {
                // Default arrays report IsCreated false, which Dispose, CopyFrom and Serialize all
                // rely on.
                Vertices = new NativeArray<float3>();
                Triangles = new NativeArray<int3>();
            }

            MaterialCollisionResponsePolicy = physicsShapeAuthoring.CollisionResponse;
            MaterialFrictionCombinePolicy = physicsShapeAuthoring.Friction.CombineMode;
            MaterialFriction = physicsShapeAuthoring.Friction.Value;
            MaterialRestitutionCombinePolicy = physicsShapeAuthoring.Restitution.CombineMode;
            MaterialRestitution = physicsShapeAuthoring.Restitution.Value;

            ColliderBelongsTo = physicsShapeAuthoring.BelongsTo.Value;
            ColliderCollidesWith = physicsShapeAuthoring.CollidesWith.Value;
        }

        /// <summary>
        /// Builds a mesh collider from a UnityEngine.Mesh, taking material and filter values from
        /// the arguments instead of an authoring component.
        /// </summary>
        public ColliderShapeInfo(UnityEngine.Mesh mesh, CollisionResponsePolicy materialCollisionResponsePolicy,
            Material.CombinePolicy materialFrictionCombinePolicy, Material.CombinePolicy materialRestitutionCombinePolicy,
            float materialFriction, float materialRestitution, uint colliderBelongsTo, uint colliderCollidesWith)
        {
            ShapeType = ShapeType.Mesh;

            // Temp lists start with capacity 1 and grow as the helper appends the mesh data.
            NativeList<float3> vertices = new NativeList<float3>(1, Allocator.Temp);
            NativeList<int3> triangles = new NativeList<int3>(1, Allocator.Temp);
            // The identity matrix keeps the vertices in the mesh's own local space.
            PhysicsShapeHelper.AppendMeshPropertiesToNativeBuffers(float4x4.identity, mesh, ref vertices, ref triangles);

            // Primitive fields are set to neutral values because a mesh shape does not read them.
            Center = Vector3.zero;
            Orientation = Quaternion.identity;
            Size = Vector3.one;
            Height = 0f;
            Radius = 0f;
            BevelRadius = 0f;

            if (vertices.IsCreated && triangles.IsCreated)
            {
                Vertices = new NativeArray<float3>(vertices.Length, Allocator.Persistent);
                Triangles = new NativeArray<int3>(triangles.Length, Allocator.Persistent);

                unsafe
                {
                    UnsafeUtility.MemCpy(
                        destination: NativeArrayUnsafeUtility.GetUnsafePtr(Vertices),
                        source: NativeListUnsafeUtility.GetUnsafeReadOnlyPtr(vertices),
                        size: vertices.Length * UnsafeUtility.SizeOf<float3>()
                        );
                    UnsafeUtility.MemCpy(
                        destination: NativeArrayUnsafeUtility.GetUnsafePtr(Triangles),
                        source: NativeListUnsafeUtility.GetUnsafeReadOnlyPtr(triangles),
                        size: triangles.Length * UnsafeUtility.SizeOf<int3>()
                        );
                }

                // Temp lists are freed once their contents live in the Persistent arrays.
                vertices.Dispose();
                triangles.Dispose();
            }
            else
            {
                Vertices = new NativeArray<float3>();
                Triangles = new NativeArray<int3>();
            }

            MaterialCollisionResponsePolicy = materialCollisionResponsePolicy;
            MaterialFrictionCombinePolicy = materialFrictionCombinePolicy;
            MaterialFriction = materialFriction;
            MaterialRestitutionCombinePolicy = materialRestitutionCombinePolicy;
            MaterialRestitution = materialRestitution;

            ColliderBelongsTo = colliderBelongsTo;
            ColliderCollidesWith = colliderCollidesWith;
        }

        /// <summary>
        /// The IsCreated checks let this run on a value whose arrays were never allocated, such as
        /// one built from an authoring shape without mesh data.
        /// </summary>
        public void Dispose()
        {
            if (Vertices.IsCreated)
                Vertices.Dispose();
            if (Triangles.IsCreated)
                Triangles.Dispose();
        }

        /// <summary>
        /// One method serves both directions: every field is passed by ref, so a writer reads it
        /// and a reader fills it, and the order of calls is the stream layout.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // ShapeType is handled first because, when reading, its value selects which branch
            // below runs.
            SerializationHelpers.SerializeIntEnum<ShapeType>(serializer, ref ShapeType, "ShapeType");
            
            if (PhysicsShapeHelper.IsSimpleShape(ShapeType))
            {
                serializer.Serialize(ref Center, "Center");
                serializer.Serialize(ref Orientation, "Orientation");
                serializer.Serialize(ref Size, "Size");
                serializer.Serialize(ref Radius, "Radius");
                serializer.Serialize(ref Height, "Height");
                serializer.Serialize(ref BevelRadius, "BevelRadius");
            }
            else
            {
                // Empty arrays are what the serializer fills when reading; when writing they are
                // replaced below.
                byte[] verticesAsBytes = new byte[0];
                byte[] trianglesAsBytes = new byte[0];

                if (serializer.IsWriting())
                {
                    IDrasarioLogger.LogDebug<PhysicsRuntimeTags>(
                        "Write a mesh with " + Vertices.Length + " vertices and " + Triangles.Length + " triangles");

                    // Buffer size is element count times 12 bytes, e.g. 8 vertices give 96 bytes.
                    verticesAsBytes = new byte[Vertices.Length * UnsafeUtility.SizeOf<float3>()];
                    MoveToByteArray(ref Vertices, ref verticesAsBytes);

                    trianglesAsBytes = new byte[Triangles.Length * UnsafeUtility.SizeOf<int3>()];
                    MoveToByteArray(ref Triangles, ref trianglesAsBytes);
                }

                serializer.Serialize(ref verticesAsBytes, "Vertices");
                IDrasarioLogger.LogDebug<PhysicsRuntimeTags>("Serializing " + verticesAsBytes.Length + " vertices");
                serializer.Serialize(ref trianglesAsBytes, "Triangles");
                IDrasarioLogger.LogDebug<PhysicsRuntimeTags>("Serializing " + trianglesAsBytes.Length + " triangles");

                if (serializer.IsReading())
                {
                    // Element counts come from byte length divided by element size, e.g. 96 bytes
                    // / 12 = 8 vertices.
                    int newVerticesLength = verticesAsBytes.Length / UnsafeUtility.SizeOf<float3>();
                    int newTrianglesLength = trianglesAsBytes.Length / UnsafeUtility.SizeOf<int3>();

                    // An existing array of the right length is reused; one of another length is
                    // released and reallocated below.
                    if (Vertices.IsCreated && Vertices.Length != newVerticesLength)
                        Vertices.Dispose();
                    if (Triangles.IsCreated && Triangles.Length != newTrianglesLength)
                        Triangles.Dispose();

                    if (!Vertices.IsCreated)
                        Vertices = new NativeArray<float3>(newVerticesLength, Allocator.Persistent);
                    if (!Triangles.IsCreated)
                        Triangles = new NativeArray<int3>(newTrianglesLength, Allocator.Persistent);

                    // Copies the raw bytes back into the native arrays, which now match the
                    // incoming counts.
                    MoveFromByteArray(ref verticesAsBytes, ref Vertices);
                    MoveFromByteArray(ref trianglesAsBytes, ref Triangles);

                    IDrasarioLogger.LogDebug<PhysicsRuntimeTags>("Read a mesh with " + Vertices.Length + " vertices and " 
                        + Triangles.Length + " triangles");
                }
            }

            // Enums here go through as bytes, unlike ShapeType, which goes through as an int.
            SerializationHelpers.SerializeByteEnum<CollisionResponsePolicy>(serializer, ref MaterialCollisionResponsePolicy, "MaterialCollisionResponsePolicy");
            SerializationHelpers.SerializeByteEnum<Material.CombinePolicy>(serializer, ref MaterialFrictionCombinePolicy, "MaterialFrictionCombinePolicy");
            SerializationHelpers.SerializeByteEnum<Material.CombinePolicy>(serializer, ref MaterialRestitutionCombinePolicy, "MaterialRestitutionCombinePolicy");
            // The stored keys differ from the field names, so renaming a key changes the stream
            // layout.
            serializer.Serialize(ref MaterialFriction, "MaterialFrictionCoefficient");
            serializer.Serialize(ref MaterialRestitution, "MaterialRestitutionCoefficient");

            // Casting uint to int and back keeps all 32 bits in the default unchecked context,
            // e.g. mask 0xFFFFFFFF is stored as -1 and read back as 0xFFFFFFFF.
            int colliderBelongsToInt = (int)ColliderBelongsTo;
            serializer.Serialize(ref colliderBelongsToInt, "ColliderBelongsTo");
            ColliderBelongsTo = (uint)colliderBelongsToInt;

            int colliderCollidesWithInt = (int)ColliderCollidesWith;
            serializer.Serialize(ref colliderCollidesWithInt, "ColliderCollidesWithInt");
            ColliderCollidesWith = (uint)colliderCollidesWithInt;
        }

        /// <summary>
        /// Deep copy: the source's mesh data is copied into this value's own arrays, reallocating
        /// only when lengths differ, so the two values never share buffers.
        /// </summary>
        public void CopyFrom(ColliderShapeInfo colliderShapeInfo)
        {
            ShapeType = colliderShapeInfo.ShapeType;
            Center = colliderShapeInfo.Center;
            Orientation = colliderShapeInfo.Orientation;
            Size = colliderShapeInfo.Size;
            Radius = colliderShapeInfo.Radius;
            Height = colliderShapeInfo.Height;
            BevelRadius = colliderShapeInfo.BevelRadius;

            // The own array is dropped when the source has none or has a different length, so
            // afterwards this value's IsCreated matches the source.
            if (Vertices.IsCreated)
            {
                if (!colliderShapeInfo.Vertices.IsCreated || Vertices.Length != colliderShapeInfo.Vertices.Length)
                {
                    Vertices.Dispose();
                }
            }
            if (!Vertices.IsCreated)
            {
                if (colliderShapeInfo.Vertices.IsCreated)
                    Vertices = new NativeArray<float3>(colliderShapeInfo.Vertices.Length, Allocator.Persistent);
            }

            if (Vertices.IsCreated)
            {
                // NativeArray.CopyFrom needs equal lengths, which the steps above ensure.
                Vertices.CopyFrom(colliderShapeInfo.Vertices);
            }

            if (Triangles.IsCreated)
            {
                if (!colliderShapeInfo.Triangles.IsCreated || Triangles.Length != colliderShapeInfo.Triangles.Length)
                {
                    Triangles.Dispose();
                }
            }
            if (!Triangles.IsCreated)
            {
                if (colliderShapeInfo.Triangles.IsCreated)
                    Triangles = new NativeArray<int3>(colliderShapeInfo.Triangles.Length, Allocator.Persistent);
            }

            if (Triangles.IsCreated)
            {
                Triangles.CopyFrom(colliderShapeInfo.Triangles);
            }

            MaterialCollisionResponsePolicy = colliderShapeInfo.MaterialCollisionResponsePolicy;
            MaterialFrictionCombinePolicy = colliderShapeInfo.MaterialFrictionCombinePolicy;
            MaterialRestitutionCombinePolicy = colliderShapeInfo.MaterialRestitutionCombinePolicy;
            MaterialFriction = colliderShapeInfo.MaterialFriction;
            MaterialRestitution = colliderShapeInfo.MaterialRestitution;

            ColliderBelongsTo = colliderShapeInfo.ColliderBelongsTo;
            ColliderCollidesWith = colliderShapeInfo.ColliderCollidesWith;
        }

        /// <summary>
        /// Builds a Unity Physics Material from the five stored material fields.
        /// </summary>
        public Material GetMaterial()
        {
            return new Material
            {
                CollisionResponse = MaterialCollisionResponsePolicy,
                FrictionCombinePolicy = MaterialFrictionCombinePolicy,
                Friction = MaterialFriction,
                RestitutionCombinePolicy = MaterialRestitutionCombinePolicy,
                Restitution = MaterialRestitution
            };
        }

        /// <summary>
        /// Only BelongsTo and CollidesWith are set; GroupIndex keeps its default of 0.
        /// </summary>
        public CollisionFilter GetCollisionFilter()
        {
            return new CollisionFilter
            {
                BelongsTo = ColliderBelongsTo,
                CollidesWith = ColliderCollidesWith
            };
        }

        /// <summary>
        /// Lists only the shape type, the primitive dimensions and the policies; Center, Size, mesh
        /// data and the friction and restitution values are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ShapeType: {0}, Radius: {1}, Height: {2}, BevelRadius: {3}, CollisionResponsePolicy: {4}, MaterialFrictionCombinePolicy: {5}, MaterialRestitutionCombinePolicy: {6}",
            ShapeType.ToString(), Radius, Height, BevelRadius, MaterialCollisionResponsePolicy,
            MaterialFrictionCombinePolicy, MaterialRestitutionCombinePolicy);
        }

        /// <summary>
        /// Copies a native array into a managed byte array, replacing dst when its length does not
        /// match the byte count.
        /// </summary>
        unsafe void MoveToByteArray<T>(ref NativeArray<T> src, ref byte[] dst) where T : struct
        {
            int size = UnsafeUtility.SizeOf<T>() * src.Length;

            byte* offset = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(src);
            if (dst.Length != size)
                dst = new byte[size];

            // fixed pins the managed array so the garbage collector cannot move it during the raw
            // copy.
            fixed (byte* bytePtr = dst)
            {
                UnsafeUtility.MemCpy(
                    destination: bytePtr,
                    source: offset,
                    size: size
                    );
            }
        }

        /// <summary>
        /// Fills a native array from raw bytes, reallocating it to src.Length / element size
        /// elements when the sizes do not match, e.g. 96 bytes become 8 float3 values.
        /// </summary>
        unsafe void MoveFromByteArray<T>(ref byte[] src, ref NativeArray<T> dst) where T : struct
        {
            int size = UnsafeUtility.SizeOf<T>();

            if (src.Length != size * dst.Length)
            {
                dst.Dispose();
                dst = new NativeArray<T>(src.Length / size, Allocator.Persistent);
            }

            byte* offset = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(dst);
            fixed (byte* bytePtr = src)
            {
                UnsafeUtility.MemCpy(
                    destination: offset,
                    source: bytePtr,
                    size: src.Length
                    );
            }
        }
    }
}
