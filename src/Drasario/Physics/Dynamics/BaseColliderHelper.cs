/*
 * Turns BaseColliderData into Unity Physics collider blobs and attaches them to entities, and
 * computes collider dimensions or bounds from authored bounds or child renderers.
 * CreatePhysicsCollider is the core: it builds a Material from the data, switches on the collider
 * type to create one blob, and wraps it in a PhysicsCollider. The two add methods call it and
 * attach the result only when it is valid. ComputeColliderDimensionDataFromBounds works in
 * reverse, deriving sizes that ComputeBounds and CreatePhysicsCollider read back, while
 * TryComputeLocalBoundFromChildMeshRenderer merges child renderer bounds and reuses
 * BaseColliderData's offset and scale helpers.
 */
using Drasario.Common;
using Drasario.Physics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;
using UnityEngine;
using Material = Unity.Physics.Material;
using Random = UnityEngine.Random;
using Constants = Drasario.Common.Constants;
using Drasario.Physics.Dynamics;
using Drasario.Physics.Collider;
using Unity.Collections;

namespace Drasario.Physics.Dynamics
{
    using Collider = Unity.Physics.Collider;

    public static class BaseColliderHelper
    {
        /// <summary>
        /// Records the add in the command buffer, so the component exists only after playback. The
        /// collider blob is created immediately and returned even when invalid; in that case
        /// nothing is recorded and an error is logged, and callers can test IsValid on the result.
        /// </summary>
        public static PhysicsCollider TryAddPhysicsColliderComponent(
            EntityCommandBuffer entityCommandBuffer,
            Entity entity,
            BaseColliderData baseColliderData,
            CollisionFilter collisionFilter)
        {
            PhysicsCollider physicsCollider = CreatePhysicsCollider(baseColliderData, collisionFilter);
            if (physicsCollider.IsValid)
            {
                entityCommandBuffer.AddComponent(entity, physicsCollider);
            }
            else
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"physicsCollider is not valid for the entity {entity}");
            }

            return physicsCollider;

        }



        /// <summary>
        /// Same flow as TryAddPhysicsColliderComponent, but adds the component at once through the
        /// EntityManager instead of deferring it.
        /// </summary>
        public static PhysicsCollider AddPhysicsColliderComponent(
            EntityManager entityManager,
            Entity entity,
            BaseColliderData baseColliderData,
            CollisionFilter collisionFilter)
        {
            PhysicsCollider physicsCollider = CreatePhysicsCollider(baseColliderData, collisionFilter);
            if (physicsCollider.IsValid)
            {
                entityManager.AddComponentData(entity, physicsCollider);
            }
            else
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"physicsCollider is not valid for the entity {entity}");
            }

            return physicsCollider;

        }

        /// <summary>
        /// Reverses BaseColliderData.ComputeBounds, deriving shape sizes from local bounds and
        /// leaving unused sizes at zero. Types with no case here, such as Mesh, get every size
        /// zero. Scale and the vertical trim are stored as given, not applied to the sizes.
        /// </summary>
        public static ColliderDimensionData ComputeColliderDimensionDataFromBounds(
             BaseColliderType colliderType,
             Bounds localBounds,
             Vector3 scale,
             Vector3 centerOffset,
             float verticalOffsetToRemoveFromCollisionHeight = 0
        )
        {
            float radius = 0.0f;
            float width = 0.0f;
            float height = 0.0f;
            float length = 0.0f;

            switch (colliderType)
            {
                // Uses the largest half-extent so the sphere covers the whole box; extents
                // (0.5,1,0.25) give radius 1.
                case BaseColliderType.Sphere:
                    {
                        radius = math.max(
                            localBounds.extents.x,
                            math.max(localBounds.extents.y, localBounds.extents.z)
                      );
                        break;
                    }
                // Treated as upright when the Z half-extent is no more than the Y one; the radius
                // then takes the larger of X and Z and both caps are subtracted from the Y size.
                // Bounds of size (1,3,1) give radius 0.5 and height 2, which ComputeBounds turns
                // back into 3 along Y. Otherwise the capsule lies along Z and length receives the
                // segment.
                case BaseColliderType.Capsule:
                    {
                        bool hasHeightTakenIntoAccount = localBounds.extents.z <= localBounds.extents.y;

                        if (hasHeightTakenIntoAccount)
                        {
                            radius = math.max(localBounds.extents.x, localBounds.extents.z);
                            height = localBounds.size.y - (radius * 2);
                        }
                        else
                        {
                            radius = math.max(localBounds.extents.x, localBounds.extents.y);
                            length = localBounds.size.z - (radius * 2);
                        }
                        break;
                    }
                case BaseColliderType.Cylinder:
                    {
                        // An upright cylinder stores its long axis in height and a lying one in
                        // length, so reloaded data takes the matching branch in
                        // CreatePhysicsCollider.
                        bool isHeightDominant = localBounds.size.y >= localBounds.size.z;
                        height = isHeightDominant ? localBounds.size.y : 0f;
                        length = isHeightDominant ? 0f : localBounds.size.z;
                        radius = isHeightDominant
                            ? math.max(localBounds.extents.x, localBounds.extents.z)
                            : math.max(localBounds.extents.x, localBounds.extents.y);
                        break;
                    }
                // Box-like types copy the full sizes directly.
                case BaseColliderType.Box:
                case BaseColliderType.FourCapsuleOneBox:
                case BaseColliderType.BeveledBox:
                    {
                        width = localBounds.size.x;
                        height = localBounds.size.y;
                        length = localBounds.size.z;
                        break;
                    }
            }


            // The bounds centre is folded into the stored centre offset: bounds centred at (0,1,0)
            // with a zero offset give a CenterOffset of (0,1,0).
            return new ColliderDimensionData(
                radius,
                width,
                height,
                length,
                centerOffset + localBounds.center,
                verticalOffsetToRemoveFromCollisionHeight,
                scale
            );
        }

        /// <summary>
        /// Builds one collider blob from the data and wraps it; the blob is not disposed here. A
        /// type with no case leaves the Null blob, so the result fails IsValid. Each primitive case
        /// takes VerticalOffsetToRemoveFromCollisionHeight off the bottom: it raises the centre by
        /// half the trim and removes the full trim from the vertical extent, so with unit scale and
        /// zero CenterOffset the top stays where it was. The Mesh case does not use the trim.
        /// </summary>
        public static PhysicsCollider CreatePhysicsCollider(
            BaseColliderData baseColliderData,
            CollisionFilter collisionFilter
            )
        {

            // Starts from a default Material and copies five settings, so every other Material
            // field keeps its default value.
            var physicsMaterial = default(Material);
            physicsMaterial.Friction = baseColliderData.MaterialFriction;
            physicsMaterial.Restitution = baseColliderData.MaterialRestitution;
            physicsMaterial.RestitutionCombinePolicy = baseColliderData.MaterialRestitutionCombinePolicy;
            physicsMaterial.FrictionCombinePolicy = baseColliderData.MaterialFrictionCombinePolicy;
            physicsMaterial.CollisionResponse = baseColliderData.MaterialCollisionResponsePolicy;

            // Stays Null if the collider type matches no case below.
            var collider = BlobAssetReference<Unity.Physics.Collider>.Null;
            switch (baseColliderData.ColliderType)
            {
                case BaseColliderType.Sphere:
                    {
                        float3 offset = baseColliderData.CenterOffset;
                        offset.y += baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;

                        // The radius is scaled by the largest scale component, so the sphere is
                        // sized for the most stretched axis.
                        float size = baseColliderData.Radius * math.max(baseColliderData.Scale.x, math.max(baseColliderData.Scale.y, baseColliderData.Scale.z));
                        // Radius 0.5, scale (1,2,1) and trim 0.2 give radius 0.9 centred 0.1
                        // higher, so the top stays at 1.0 and the bottom rises from -1.0 to -0.8.
                        size -= baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;
                        collider = Unity.Physics.SphereCollider.Create(
                            new SphereGeometry
                            {
                                Center = offset,
                                Radius = size
                            },
                            collisionFilter,
                            physicsMaterial
                        );
                        break;
                    }
                case BaseColliderType.Capsule:
                    {
                        //length stands for height or width by rotating 90°
                        bool hasHeightTakenIntoAccount = (baseColliderData.Height >= baseColliderData.Length);
                        // Upright, the radius uses the larger of the X and Z scales and the
                        // segment uses Scale.y; lying down, the radius uses the larger of Y and Z
                        // and the segment uses Scale.x.
                        float radiusScale = hasHeightTakenIntoAccount ? Mathf.Max(baseColliderData.Scale.x, baseColliderData.Scale.z) : Mathf.Max(baseColliderData.Scale.y, baseColliderData.Scale.z);
                        float lengthScale = hasHeightTakenIntoAccount ? baseColliderData.Scale.y : baseColliderData.Scale.x;
                        float scaledRadius = baseColliderData.Radius * radiusScale;
                        float3 vertex0 = baseColliderData.CenterOffset;
                        float3 vertex1 = baseColliderData.CenterOffset;
                        // Upright, the segment spans half the scaled height each way and only the
                        // lower vertex is raised by the full trim. Height 2, unit scale and trim
                        // 0.4 put the vertices at y 1 and -0.6, so the bottom rises by 0.4 and the
                        // top stays.
                        if (hasHeightTakenIntoAccount)
                        {
                            vertex0 += new float3(0, baseColliderData.Height * 0.5f * lengthScale, 0);
                            vertex1 += new float3(0, -baseColliderData.Height * 0.5f * lengthScale, 0);
                            vertex1.y = vertex1.y + baseColliderData.VerticalOffsetToRemoveFromCollisionHeight;
                        }
                        else
                        {
                            // Lying along Z, the trim cannot shorten the segment, so half of it
                            // comes off the radius and the segment is lifted by that half, which
                            // keeps the top and raises the bottom by the full trim.
                            scaledRadius -= baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;
                            vertex0 += new float3(0, baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f, baseColliderData.Length * 0.5f * lengthScale);
                            vertex1 += new float3(0, baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f, -baseColliderData.Length * 0.5f * lengthScale);
                        }

                        collider = Unity.Physics.CapsuleCollider.Create(
                            new CapsuleGeometry
                            {
                                Vertex0 = vertex0,
                                Vertex1 = vertex1,
                                Radius = scaledRadius
                            },
                            collisionFilter,
                            physicsMaterial
                        );
                        break;
                    }

                case BaseColliderType.Cylinder:
                    {
                        bool hasHeightTakenIntoAccount = (baseColliderData.Height >= baseColliderData.Length);
                        // Upright cylinders are rotated about X by Constants.Pi_2, while lying
                        // ones keep the identity orientation; the scale factors follow the
                        // capsule's choice of axes.
                        quaternion rotation = hasHeightTakenIntoAccount ? quaternion.EulerXYZ(new float3(Constants.Pi_2, 0f, 0f)) : quaternion.identity;
                        float radiusScaleFactor = hasHeightTakenIntoAccount ? Mathf.Max(baseColliderData.Scale.x, baseColliderData.Scale.z) : Mathf.Max(baseColliderData.Scale.y, baseColliderData.Scale.z);
                        float lengthScaleFactor = hasHeightTakenIntoAccount ? baseColliderData.Scale.y : baseColliderData.Scale.x;
                        float height = (hasHeightTakenIntoAccount ? baseColliderData.Height : baseColliderData.Length) * lengthScaleFactor;
                        float radius = baseColliderData.Radius * radiusScaleFactor;

                        float3 localCenter = baseColliderData.CenterOffset;
                        localCenter.y += baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;
                        // Upright, the trim comes off the height; lying, half of it comes off the
                        // radius. With the centre lifted by half the trim, both keep the top and
                        // raise the bottom by the full trim.
                        if (hasHeightTakenIntoAccount)
                        {
                            height -= baseColliderData.VerticalOffsetToRemoveFromCollisionHeight;
                        }
                        else
                        {
                            radius -= baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;
                        }
                        // The cylinder is built with no bevel and 32 sides.
                        collider = CylinderCollider.Create(
                            new CylinderGeometry
                            {
                                Center = localCenter,
                                Orientation = rotation,
                                Radius = radius,
                                Height = height,
                                BevelRadius = 0,
                                SideCount = 32
                            },
                            collisionFilter,
                            physicsMaterial
                        );
                        break;
                    }
                case BaseColliderType.Box:
                    {
                        float3 offset = baseColliderData.CenterOffset;
                        // With unit scale the box keeps its top: Height 2 and trim 0.4 give a
                        // height of 1.6 centred at 0.2, spanning -0.6 to 1.0. Scale multiplies the
                        // size but not the centre offset.
                        offset.y += baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;
                        collider = Unity.Physics.BoxCollider.Create(
                            new BoxGeometry
                            {
                                Center = offset,
                                Orientation = quaternion.identity,
                                Size = new float3(baseColliderData.Width, baseColliderData.Height - baseColliderData.VerticalOffsetToRemoveFromCollisionHeight, baseColliderData.Length) * baseColliderData.Scale,
                                BevelRadius = 0
                            },
                            collisionFilter,
                            physicsMaterial
                        );
                        break;
                    }
                case BaseColliderType.BeveledBox:
                    {
                        float3 offset = baseColliderData.CenterOffset;
                        offset.y += baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;
                        float3 size = new float3(
                            baseColliderData.Width,
                            baseColliderData.Height - baseColliderData.VerticalOffsetToRemoveFromCollisionHeight,
                            baseColliderData.Length) * (float3)baseColliderData.Scale;
                        // The bevel is BevelRatio times the smallest scaled side, so it grows with
                        // the box; size (2,1.6,4) and ratio 0.1 give a bevel of 0.16.
                        float bevelRadius = baseColliderData.ColliderDimensionData.BevelRatio * math.cmin(size);
                        collider = Unity.Physics.BoxCollider.Create(
                            new BoxGeometry
                            {
                                Center = offset,
                                Orientation = quaternion.identity,
                                Size = size,
                                BevelRadius = bevelRadius
                            },
                            collisionFilter,
                            physicsMaterial
                        );
                        break;
                    }

                case BaseColliderType.Mesh:
                    {

                        // These temporary lists receive the mesh's vertices and triangles, already
                        // transformed by the pose.
                        NativeList<float3> vertices = new NativeList<float3>(1, Allocator.Temp);
                        NativeList<int3> triangles = new NativeList<int3>(1, Allocator.Temp);

                        // The pose scales first and then translates by CenterOffset, so the offset
                        // itself is not scaled.
                        var pose = math.mul(new float4x4(quaternion.identity, baseColliderData.CenterOffset), float4x4.Scale(baseColliderData.Scale));

                        Mesh mesh = baseColliderData.Mesh;

                        PhysicsShapeHelper.AppendMeshPropertiesToNativeBuffers(pose, mesh, ref vertices, ref triangles);

                        // MeshCollider.Create builds its own blob from the arrays, so the
                        // temporary lists are disposed right after.
                        collider = Unity.Physics.MeshCollider.Create(vertices.AsArray(), triangles.AsArray(), collisionFilter, physicsMaterial);

                        vertices.Dispose();
                        triangles.Dispose();
                        break;
                    }

                case BaseColliderType.FourCapsuleOneBox:
                    {
                        // Composes a rounded box from an inner box and four edge capsules, all
                        // children of one compound collider with identity child transforms,
                        // because each part's position is baked into its geometry.
                        NativeList<CompoundCollider.ColliderBlobInstance> children = new NativeList<CompoundCollider.ColliderBlobInstance>(16, Allocator.Temp);
                        // dif is the trimmed height; the capsule radius is the smaller of half of
                        // it and half the width.
                        float dif = baseColliderData.Height - baseColliderData.VerticalOffsetToRemoveFromCollisionHeight;
                        float radius = Mathf.Min(dif * 0.5f, baseColliderData.Width * 0.5f);
                        float smallestDistQ = radius * 2;
                        Vector3 offsetComposedPosition = baseColliderData.CenterOffset;
                        offsetComposedPosition.y += baseColliderData.VerticalOffsetToRemoveFromCollisionHeight * 0.5f;
                        // Example: Width 2, Length 4, Height 1 and no trim give radius 0.5, an
                        // inner box of 1 by 1 by 3, capsules along X at z ±1.5 and along Z at x
                        // ±0.5, and an overall footprint of 2 by 1 by 4.
                        if (baseColliderData.Length >= smallestDistQ && baseColliderData.Width >= smallestDistQ)
                        {
                            var boxSize = new Vector3(baseColliderData.Width - smallestDistQ, dif, baseColliderData.Length - smallestDistQ);
                            // An inner box with zero width or length is skipped, as when Width is
                            // exactly twice the radius; the four capsules are still added.
                            if (boxSize.x > 0 && boxSize.z > 0)
                            {
                                var box = Unity.Physics.BoxCollider.Create(
                                    new BoxGeometry
                                    {
                                        Center = offsetComposedPosition,
                                        Orientation = Quaternion.identity,
                                        Size = boxSize,
                                        BevelRadius = 0
                                    },
                                    collisionFilter,
                                    physicsMaterial
                                );
                                var boxChild = new CompoundCollider.ColliderBlobInstance
                                {
                                    Collider = box,
                                    CompoundFromChild = RigidTransform.identity
                                };
                                children.Add(boxChild);
                            }

                            var halfSmallestBoxDistQ = boxSize * 0.5f;
                            // Each call places a capsule centred on one inner-box edge, with
                            // endpoints at that centre plus and minus the given direction.
                            AddCapsuleCollider(ref children, offsetComposedPosition, new float3(0, 0, halfSmallestBoxDistQ.z), radius, new float3(halfSmallestBoxDistQ.x, 0, 0), collisionFilter, physicsMaterial);
                            AddCapsuleCollider(ref children, offsetComposedPosition, new float3(0, 0, -halfSmallestBoxDistQ.z), radius, new float3(halfSmallestBoxDistQ.x, 0, 0), collisionFilter, physicsMaterial);
                            AddCapsuleCollider(ref children, offsetComposedPosition, new float3(-halfSmallestBoxDistQ.x, 0, 0), radius, new float3(0, 0, halfSmallestBoxDistQ.z), collisionFilter, physicsMaterial);
                            AddCapsuleCollider(ref children, offsetComposedPosition, new float3(halfSmallestBoxDistQ.x, 0, 0), radius, new float3(0, 0, halfSmallestBoxDistQ.z), collisionFilter, physicsMaterial);
                        }
                        else
                        {
                            // When the footprint is narrower than the capsule diameter, one
                            // capsule along Z replaces the five parts; its radius is the larger of
                            // half the trimmed height and half the width, and its segment is
                            // shortened by that radius at each end so the caps reach ±Length/2.
                            radius = Mathf.Max(dif * 0.5f, baseColliderData.Width * 0.5f);
                            AddCapsuleCollider(ref children, offsetComposedPosition, new float3(0, 0, 0), radius, new float3(0, 0, baseColliderData.Length * 0.5f - radius), collisionFilter, physicsMaterial);
                        }



                        // CompoundCollider.Create copies the children into the new compound blob,
                        // so the temporary array, each child blob and the list are disposed
                        // afterwards.
                        var colliders = children.ToArray(Allocator.Temp);
                        collider = CompoundCollider.Create(colliders);
                        colliders.Dispose();
                        for (int i = 0; i < children.Length; i++)
                        {
                            var c = children[i];
                            c.Collider.Dispose();
                        }
                        children.Dispose();
                        break;

                    }

            }

            // Wraps the blob, Null included, so callers can test IsValid.
            return
            new PhysicsCollider
            {
                Value = collider
            };


        }

        /// <summary>
        /// Signature for a caller-supplied collider builder that receives local bounds, the
        /// collider data, a material and a filter.
        /// </summary>
        public delegate BlobAssetReference<Unity.Physics.Collider> CreateSpecialColliderDelegate(
            Aabb localBounds,
            BaseColliderData baseColliderData,
            Material colliderMaterial,
            CollisionFilter collisionFilter
        );

        /// <summary>
        /// Filter used by TryComputeLocalBoundFromChildMeshRenderer: returning false drops that
        /// renderer from the bounds.
        /// </summary>
        public delegate bool CheckRendererDelegate(Renderer render);



        /// <summary>
        /// Measures the child renderers of parentRenderer in its local space, then applies the same
        /// vertical trim and scale as BaseColliderData.ComputeBounds. Returns false with default
        /// bounds when the parent is null, with no log, or when no renderer passes the filter, with
        /// an error log.
        /// </summary>
        public static bool TryComputeLocalBoundFromChildMeshRenderer(
          Transform parentRenderer,
          Vector3 scale,
          float verticalOffset,
          float verticalOffsetToRemoveFromCollisionHeight,
          out Aabb localBounds,
          CheckRendererDelegate checkRendererDelegate = null)
        {

            if (parentRenderer == null)
            {
                localBounds = default;
                return false;
            }

            System.Collections.Generic.List<Renderer> meshRenderers =
               new System.Collections.Generic.List<Renderer>(16);

            parentRenderer.GetComponentsInChildrenExclusively(ref meshRenderers);
            // Walks backwards so RemoveAt does not shift renderers that are still to be checked.
            for (int i = meshRenderers.Count - 1; i >= 0; --i)
            {
                Renderer renderer = meshRenderers[i];
                if (checkRendererDelegate != null && !checkRendererDelegate(renderer))
                {
                    meshRenderers.RemoveAt(i);
                }
            }

            if (meshRenderers == null || meshRenderers.Count == 0)
            {
                localBounds = default;
                IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("No mesh renderer to compute the collision bound");
                return false;
            }

            ComputeLocalBounds(meshRenderers, parentRenderer, out localBounds);
            BaseColliderData.ApplyVerticalOffset(ref localBounds, verticalOffset, verticalOffsetToRemoveFromCollisionHeight);
            BaseColliderData.ApplyScaleOnBounds(ref localBounds, scale);
            return true;
        }

        /// <summary>
        /// Resets the parent's rotation to identity while renderer bounds are read and restores it
        /// afterwards, so world-space renderer bounds line up with the parent's axes.
        /// </summary>
        static void ComputeLocalBounds(System.Collections.Generic.List<Renderer> meshRenderers, Transform parentTransform, out Aabb localBounds)
        {
            localBounds = default;
            Quaternion cachedRotation = parentTransform.rotation;
            parentTransform.rotation = Quaternion.identity;
            foreach (var meshRenderer in meshRenderers)
            {
                EncapsulateBoundingBoxMeshRenderer(ref localBounds, parentTransform, meshRenderer);
            }

            parentTransform.rotation = cachedRotation;
        }

        /// <summary>
        /// Converts the world bounds' min and max corners into the transform's local space and uses
        /// them as Min and Max; this relies on the parent rotation having been reset so those
        /// corners stay the minimum and maximum.
        /// </summary>
        static Aabb GetLocalAabb(this Transform transform, Bounds bounds)
        {
            Vector3 localCenter = transform.GetLocalPoint(bounds.center - bounds.extents);
            Vector3 localSize = transform.GetLocalPoint(bounds.center + bounds.extents);
            return new Aabb
            {
                Min = localCenter,
                Max = localSize
            };
        }

        static void EncapsulateBoundingBoxMeshRenderer(
            ref Aabb localBounds,
            Transform parentTransform,
            Renderer meshRenderer
        )
        {
            // Include grows the running box so it also covers this renderer.
            localBounds.Include(GetLocalAabb(parentTransform, meshRenderer.bounds));
        }

        /// <summary>
        /// The segment runs from center + offset to center - offset, so offset is the half-segment
        /// vector.
        /// </summary>
        static CapsuleGeometry CreateCapsuleGeometry(
            float3 center,
            float radius,
            float3 offset)
        {
            return new CapsuleGeometry
            {
                Vertex0 = center + offset,
                Vertex1 = center - offset,
                Radius = radius
            };
        }

        /// <summary>
        /// Both endpoints are measured from localCenter + offsetCenter.
        /// </summary>
        static BlobAssetReference<Unity.Physics.Collider> CreateCapsuleCollider(
            float3 localCenter,
            float3 offsetCenter,
            float radius,
            float3 offsetDirection,
            CollisionFilter filter,
            Material physicsMaterial
        )
        {
            var geo = CreateCapsuleGeometry(localCenter + offsetCenter, radius, offsetDirection);
            return Unity.Physics.CapsuleCollider.Create(geo, filter, physicsMaterial);
        }

        static void AddCapsuleCollider(
            ref NativeList<CompoundCollider.ColliderBlobInstance> children,
            float3 localCenter,
            float3 offsetCenter,
            float radius,
            float3 offsetDirection,
            CollisionFilter filter,
            Material physicsMaterial
        )
        {
            var capsule = CreateCapsuleCollider(
                localCenter,
                offsetCenter,
                radius,
                offsetDirection,
                filter,
                physicsMaterial
            );
            // Identity child transform, since the capsule's placement is already in its vertices.
            var capsuleChild = new CompoundCollider.ColliderBlobInstance
            {
                Collider = capsule,
                CompoundFromChild = RigidTransform.identity
            };
            children.Add(capsuleChild);
        }
    }
}
