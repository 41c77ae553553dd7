/*
 * Holds the serialized shape and material settings of one collider and derives a local
 * axis-aligned bounding box from them. Shape sizes live in a nested ColliderDimensionData, which
 * the pass-through properties read on each access. ComputeBounds builds a base box for the
 * collider type, then applies ApplyVerticalOffset and after it ApplyScaleOnBounds. Those two
 * static helpers are internal, and BaseColliderHelper calls them too when it measures child
 * renderers, so a change to them alters both bound paths.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;
using Material = Unity.Physics.Material;

namespace Drasario.Physics.Dynamics
{
    [Serializable]
    public class BaseColliderData
    {
        /// <summary>
        /// Chooses the branch taken in ComputeBounds and in
        /// BaseColliderHelper.CreatePhysicsCollider; a new object starts as a Box.
        /// </summary>
        [SerializeField, DtdSerializeField]
        BaseColliderType _colliderType = BaseColliderType.Box;

        /// <summary>
        /// Starts as a newly constructed instance rather than unset, so the pass-through properties
        /// have an object to read before any constructor or Clone runs.
        /// </summary>
        [SerializeField, DtdSerializeField]
        ColliderDimensionData _colliderDimensionData = new ColliderDimensionData();

        /// <summary>
        /// Has no initializer, so it holds the enum's default value until a constructor, Clone or
        /// deserialization sets it; it becomes the CollisionResponse of the physics material.
        /// </summary>
        [SerializeField, DtdSerializeField]
        CollisionResponsePolicy _materialCollisionResponsePolicy;

        /// <summary>
        /// Both combine policies default to ArithmeticMean here and in the first constructor's
        /// optional parameters, so either way of building the object yields the same material.
        /// </summary>
        [SerializeField, DtdSerializeField]
        Material.CombinePolicy _materialFrictionCombinePolicy = Material.CombinePolicy.ArithmeticMean;

        [SerializeField, DtdSerializeField]
        Material.CombinePolicy _materialRestitutionCombinePolicy = Material.CombinePolicy.ArithmeticMean;

        [SerializeField, DtdSerializeField]
        bool _isCollisionEventPerEntityPairActivated;

        /// <summary>
        /// Friction and restitution start at 0 and are copied unchanged into the physics material
        /// by CreatePhysicsCollider.
        /// </summary>
        [SerializeField, DtdSerializeField]
        float _materialFriction;

        [SerializeField, DtdSerializeField]
        float _materialRestitution;

        public BaseColliderType ColliderType => _colliderType;

        public ColliderDimensionData ColliderDimensionData => _colliderDimensionData;

        /// <summary>
        /// Each of these properties reads through _colliderDimensionData at call time, so when
        /// Clone swaps in a new dimension object every property reflects it at once.
        /// </summary>
        public float Radius => _colliderDimensionData.Radius;

        public float Height => _colliderDimensionData.Height;

        public float Width => _colliderDimensionData.Width;

        public float Length => _colliderDimensionData.Length;

        public Mesh Mesh => _colliderDimensionData.Mesh;

        public Vector3 CenterOffset => _colliderDimensionData.CenterOffset;

        public float VerticalOffsetToRemoveFromCollisionHeight => _colliderDimensionData.VerticalOffsetToRemoveFromCollisionHeight;

        public Vector3 Scale => _colliderDimensionData.Scale;

        public CollisionResponsePolicy MaterialCollisionResponsePolicy => _materialCollisionResponsePolicy;

        public bool IsCollisionEventPerEntityPairActivated => _isCollisionEventPerEntityPairActivated;

        public Material.CombinePolicy MaterialFrictionCombinePolicy => _materialFrictionCombinePolicy;

        public Material.CombinePolicy MaterialRestitutionCombinePolicy => _materialRestitutionCombinePolicy;

        public float MaterialFriction => _materialFriction;

        public float MaterialRestitution => _materialRestitution;

        /// <summary>
        /// Leaves every field at its initializer: a Box with a fresh dimension object,
        /// arithmetic-mean combining, zero friction and restitution, and per-pair collision events
        /// off.
        /// </summary>
        public BaseColliderData()
        {
        }

        /// <summary>
        /// Stores the dimension object it is given, unlike the raw-value constructor below, which
        /// builds its own; the optional parameters mirror the field initializers.
        /// </summary>
        public BaseColliderData(
            BaseColliderType colliderType,
            ColliderDimensionData colliderDimensionData,
            CollisionResponsePolicy materialCollisionResponsePolicy,
            bool isCollisionEventPerEntityPairActivated = false,
            Material.CombinePolicy materialFrictionCombinePolicy = Material.CombinePolicy.ArithmeticMean,
            Material.CombinePolicy materialRestitutionCombinePolicy = Material.CombinePolicy.ArithmeticMean,
            float materialFriction = 0f,
            float materialRestitution = 0f
        )
        {
            _colliderType = colliderType;
            _colliderDimensionData = colliderDimensionData;
            _materialCollisionResponsePolicy = materialCollisionResponsePolicy;
            _isCollisionEventPerEntityPairActivated = isCollisionEventPerEntityPairActivated;
            _materialFrictionCombinePolicy = materialFrictionCombinePolicy;
            _materialRestitutionCombinePolicy = materialRestitutionCombinePolicy;
            _materialFriction = materialFriction;
            _materialRestitution = materialRestitution;
        }

        /// <summary>
        /// Builds the nested dimension data from raw numbers in the argument order
        /// ColliderDimensionData's constructor takes; no mesh is passed here.
        /// </summary>
        public BaseColliderData(
            BaseColliderType colliderType,
            float radius,
            float width,
            float height,
            float length,
            Vector3 centerOffset,
            float verticalOffsetToRemoveFromCollisionHeight,
            Vector3 scale,
            CollisionResponsePolicy materialCollisionResponsePolicy,
            bool isCollisionEventPerEntityPairActivated,
            Material.CombinePolicy materialFrictionCombinePolicy,
            Material.CombinePolicy materialRestitutionCombinePolicy,
            float materialFriction,
            float materialRestitution
        )
        {
            _colliderType = colliderType;
            _colliderDimensionData = new ColliderDimensionData(
                radius,
                width,
                height,
                length,
                centerOffset,
                verticalOffsetToRemoveFromCollisionHeight,
                scale
            );
            _materialCollisionResponsePolicy = materialCollisionResponsePolicy;
            _isCollisionEventPerEntityPairActivated = isCollisionEventPerEntityPairActivated;
            _materialFrictionCombinePolicy = materialFrictionCombinePolicy;
            _materialRestitutionCombinePolicy = materialRestitutionCombinePolicy;
            _materialFriction = materialFriction;
            _materialRestitution = materialRestitution;
        }

        public void OnPostDeserialize()
        {
        }

        /// <summary>
        /// Copies every setting from the source; the dimension data goes into a newly created
        /// object filled by its own Clone, instead of taking over the source's field.
        /// </summary>
        public void Clone(BaseColliderData baseColliderData)
        {
            _colliderType = baseColliderData._colliderType;
            _colliderDimensionData = new ColliderDimensionData();
            _colliderDimensionData.Clone(baseColliderData._colliderDimensionData);
            _materialCollisionResponsePolicy = baseColliderData._materialCollisionResponsePolicy;
            _isCollisionEventPerEntityPairActivated = baseColliderData._isCollisionEventPerEntityPairActivated;
            _materialFrictionCombinePolicy = baseColliderData._materialFrictionCombinePolicy;
            _materialRestitutionCombinePolicy = baseColliderData._materialRestitutionCombinePolicy;
            _materialFriction = baseColliderData._materialFriction;
            _materialRestitution = baseColliderData._materialRestitution;
        }

        /// <summary>
        /// Returns a box in collider-local space. Each shape is first sized around the origin,
        /// except a mesh, which keeps its own bounds centre; then the vertical trim and the scale
        /// are applied. Example: a Capsule with Radius 0.5 and Height 2 starts as 1 by 3 by 1, from
        /// (-0.5,-1.5,-0.5) to (0.5,1.5,0.5). A type with no case leaves the default Aabb, which
        /// still passes through both adjustments.
        /// </summary>
        public Aabb ComputeBounds()
        {
            Aabb localBounds = default;

            switch (ColliderType)
            {
                // A sphere's box is a cube whose side is the diameter.
                case BaseColliderType.Sphere:
                    {
                        float diameter = Radius * 2;
                        localBounds = CreateAabb(float3.zero, new float3(diameter, diameter, diameter));
                        break;
                    }
                // The capsule lies along Y when Height is at least Length and along Z otherwise;
                // its rounded caps add one diameter on that axis, so Height or Length holds only
                // the straight segment.
                case BaseColliderType.Capsule:
                    {
                        float diameter = Radius * 2;
                        if (Height >= Length)
                        {
                            localBounds = CreateAabb(float3.zero, new float3(diameter, Height + diameter, diameter));
                        }
                        else
                        {
                            localBounds = CreateAabb(float3.zero, new float3(diameter, diameter, Length + diameter));
                        }
                        break;
                    }
                // Same axis choice as the capsule, but a cylinder has flat ends, so its long side
                // is Height or Length alone; Radius 0.5 and Height 2 give 1 by 2 by 1.
                case BaseColliderType.Cylinder:
                    {
                        float diameter = Radius * 2;
                        if (Height >= Length)
                        {
                            localBounds = CreateAabb(float3.zero, new float3(diameter, Height, diameter));

                        }
                        else
                        {
                            localBounds = CreateAabb(float3.zero, new float3(diameter, diameter, Length));
                        }
                        break;
                    }
                // The three box-like types share the plain Width by Height by Length box, with no
                // allowance for bevel or capsule rounding.
                case BaseColliderType.Box:
                case BaseColliderType.FourCapsuleOneBox:
                case BaseColliderType.BeveledBox:
                    {
                        localBounds = CreateAabb(float3.zero, new float3(Width, Height, Length));
                        break;
                    }

                // Takes Mesh.bounds, so this box can sit off the origin before CenterOffset is
                // added.
                case BaseColliderType.Mesh:
                    {
                        Bounds bounds = Mesh.bounds;
                        localBounds = CreateAabb(bounds.center, bounds.size);
                        break;
                    }
            }
            


            // Offset before scale: scaling afterwards stretches about the offset box's centre, so
            // swapping the two calls gives a different box whenever the scale is not one.
            ApplyVerticalOffset(ref localBounds, CenterOffset, VerticalOffsetToRemoveFromCollisionHeight);
            ApplyScaleOnBounds(ref localBounds, Scale);
            return localBounds;
        }


        /// <summary>
        /// Converts a centre and a full size into min and max corners: centre (0,1,0) and size
        /// (2,4,2) give Min (-1,-1,-1) and Max (1,3,1).
        /// </summary>
        internal static Aabb CreateAabb(float3 center, float3 size)
        {
            float3 half = size * 0.5f;
            return new Aabb
            {
                Min = center - half,
                Max = center + half
            };
        }

        /// <summary>
        /// Scales the box about its own centre rather than the origin. Aabb.Extents is the full
        /// size, so halving it gives half-extents; size (2,4,2) with scale (1,0.5,1) becomes
        /// (2,2,2) around the same centre.
        /// </summary>
        internal static void ApplyScaleOnBounds(ref Aabb localBounds, Vector3 scale)
        {
            float3 center = localBounds.Center;
            float3 halfExtents = localBounds.Extents * 0.5f;
            halfExtents = new Vector3(
                halfExtents.x * scale.x, halfExtents.y * scale.y, halfExtents.z * scale.z);
            localBounds.Min = center - halfExtents;
            localBounds.Max = center + halfExtents;
        }

        /// <summary>
        /// Moves both corners by centerOffset, then lifts only Min.y by half the trim, so the box
        /// shrinks from the bottom while the top stays. Example: Min.y -1.5, Max.y 1.5, a zero
        /// offset and a trim of 0.4 give Min.y -1.3 and Max.y 1.5.
        /// </summary>
        internal static void ApplyVerticalOffset(ref Aabb localBounds, float3 centerOffset, float verticalOffsetToRemoveFromCollisionHeight)
        {
            localBounds.Min = localBounds.Min + centerOffset + new float3(0, verticalOffsetToRemoveFromCollisionHeight * 0.5f, 0);
            localBounds.Max = localBounds.Max + centerOffset;
        }
    }
}
