/*
 * Turns a PhysicsShapeAuthoring into a Unity Physics collider blob. GetShapeInformation copies the
 * shape's parameters and, for shapes that are not simple and have a custom mesh, gathers vertices
 * and triangles through AppendMeshPropertiesToNativeBuffers. CreateShape takes those values and
 * picks a collider by shape type. The caller owns the Temp lists it receives.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;

namespace Drasario.Physics.Collider
{
    /// <summary>
    /// Reads a PhysicsShapeAuthoring's geometry and builds Unity Physics collider blobs from shape
    /// parameters. Simple shapes are described by their parameters alone; the others need vertices
    /// and triangles.
    /// </summary>
    public static class PhysicsShapeHelper
    {
        /// <summary>
        /// These are the shapes CreateShape builds from parameters alone; GetShapeInformation
        /// gathers geometry only when this returns false.
        /// </summary>
        public static bool IsSimpleShape(ShapeType shapeType)
        {
            switch (shapeType)
            {
                case ShapeType.Box:
                case ShapeType.Capsule:
                case ShapeType.Sphere:
                case ShapeType.Cylinder:
                case ShapeType.Plane:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shape parameters in the shape's space; vertices and triangles are created (Temp) only for
        /// mesh and convex hull shapes, and the caller disposes them.
        /// </summary>
        public static void GetShapeInformation(in PhysicsShapeAuthoring shape, out float3 center, out quaternion orientation, out float3 size,
            out float height, out float radius, out float bevelRadius, out NativeList<float3> vertices, out NativeList<int3> triangles)
        {
            center = shape.Center;
            orientation = shape.Orientation;
            size = shape.Size;
            height = shape.Height;
            radius = shape.Radius;
            bevelRadius = shape.BevelRadius;
            vertices = default;
            triangles = default;

            // Simple shapes and shapes without a mesh leave both lists default and not created,
            // and CreateShape's default branch then returns a null collider.
            if (!IsSimpleShape(shape.ShapeType) && shape.CustomMesh != null)
            {
                // Reserving the vertex count up front avoids regrowing the list; the triangle list
                // starts at 1 and grows as needed.
                vertices = new NativeList<float3>(shape.CustomMesh.vertexCount, Allocator.Temp);
                triangles = new NativeList<int3>(1, Allocator.Temp);
                // An identity pose keeps the vertices in the mesh's own space.
                AppendMeshPropertiesToNativeBuffers(float4x4.identity, shape.CustomMesh, ref vertices, ref triangles);
            }
        }

        /// <summary>
        /// Appends the mesh's vertices moved by pose and its triangles (indices offset past the
        /// vertices already in the list) from every sub-mesh.
        /// </summary>
        public static void AppendMeshPropertiesToNativeBuffers(float4x4 pose, UnityEngine.Mesh mesh, ref NativeList<float3> vertices, ref NativeList<int3> triangles)
        {
            if (mesh == null)
                return;

            // Triangle indices are shifted by this count; if the list already holds 10 vertices, a
            // mesh triangle (0, 1, 2) is stored as (10, 11, 12).
            int firstVertex = vertices.Length;
            UnityEngine.Vector3[] meshVertices = mesh.vertices;
            for (int i = 0; i < meshVertices.Length; i++)
                vertices.Add(math.transform(pose, meshVertices[i]));

            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                int[] indices = mesh.GetTriangles(subMesh);
                // The bound i + 2 < Length drops trailing indices that don't form a whole
                // triangle.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                    triangles.Add(new int3(indices[i], indices[i + 1], indices[i + 2]) + firstVertex);
            }
        }

        public static BlobAssetReference<Unity.Physics.Collider> CreateShape(ShapeType shapeType, float3 center, quaternion orientation, float3 size,
            float radius, float height, float bevelRadius, NativeArray<float3> vertices, NativeArray<int3> triangles, Material material, CollisionFilter filter)
        {
            switch (shapeType)
            {
                case ShapeType.Box:
                    // The bevel is capped at half the smallest side; with size (1, 2, 4) and a
                    // bevel of 0.8, it becomes 0.5.
                    return Unity.Physics.BoxCollider.Create(new BoxGeometry { Center = center, Orientation = orientation, Size = size, BevelRadius = math.min(bevelRadius, 0.5f * math.cmin(size)) }, filter, material);
                case ShapeType.Sphere:
                    return Unity.Physics.SphereCollider.Create(new SphereGeometry { Center = center, Radius = radius }, filter, material);
                case ShapeType.Capsule:
                    // The capsule is described as authoring geometry and converted to runtime form
                    // by ToRuntime.
                    return Unity.Physics.CapsuleCollider.Create(new CapsuleGeometryAuthoring { Center = center, Orientation = orientation, Height = height, Radius = radius }.ToRuntime(), filter, material);
                case ShapeType.Cylinder:
                    // The bevel is capped at half the height and at the radius; with height 1 and
                    // radius 0.3, it is at most 0.3. The side count is fixed at 20.
                    return CylinderCollider.Create(new CylinderGeometry { Center = center, Orientation = orientation, Height = height, Radius = radius, BevelRadius = math.min(bevelRadius, math.min(0.5f * height, radius)), SideCount = 20 }, filter, material);
                case ShapeType.Plane:
                {
                    // A quad in the shape's XZ plane, made of two triangles.
                    float3 halfX = math.mul(orientation, new float3(0.5f * size.x, 0f, 0f));
                    float3 halfZ = math.mul(orientation, new float3(0f, 0f, 0.5f * size.z));
                    // The quad arrays are Temp and are disposed once the collider blob has been
                    // created.
                    var quadVertices = new NativeArray<float3>(4, Allocator.Temp);
                    quadVertices[0] = center - halfX - halfZ;
                    quadVertices[1] = center - halfX + halfZ;
                    quadVertices[2] = center + halfX + halfZ;
                    quadVertices[3] = center + halfX - halfZ;
                    var quadTriangles = new NativeArray<int3>(2, Allocator.Temp);
                    quadTriangles[0] = new int3(0, 1, 2);
                    quadTriangles[1] = new int3(0, 2, 3);
                    var plane = Unity.Physics.MeshCollider.Create(quadVertices, quadTriangles, filter, material);
                    quadVertices.Dispose();
                    quadTriangles.Dispose();
                    return plane;
                }
                default:
                    // Mesh and convex hull shapes are built from their triangles.
                    if (!vertices.IsCreated || !triangles.IsCreated || triangles.Length == 0)
                        return BlobAssetReference<Unity.Physics.Collider>.Null;
                    return Unity.Physics.MeshCollider.Create(vertices, triangles, filter, material);
            }
        }
    }
}
