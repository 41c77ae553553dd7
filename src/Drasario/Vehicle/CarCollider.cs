/*
 * Builds and queries a car's physics shape. Initialize trims the local bounds vertically and
 * derives a capsule radius and four corner centers (front and rear, left and right).
 * CreateColliderComponent builds a beveled box from the same trimmed bounds and wraps it in a
 * compound collider that this instance owns and Destroy releases. GetSignedMinDistance and
 * ComputeExtremumFrontPositions place the corner centers through _dynamics.GetPoint, then measure
 * the car against a plane or find its front extremes.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Physics.Extensions;
using Drasario.Vehicle.DOTS;
using UnityEngine;
using static Unity.Entities.SystemAPI;
using static Unity.Mathematics.math;
using Collider = Unity.Physics.Collider;
using BoxCollider = Unity.Physics.BoxCollider;
using CapsuleCollider = Unity.Physics.CapsuleCollider;
using Material = Unity.Physics.Material;
using Plane = UnityEngine.Plane;
using RigidTransform = Unity.Mathematics.RigidTransform;

namespace Drasario.Vehicle
{
    public sealed class CarCollider : BaseCollider
    {
        #region Attributes

        private const float VERTICAL_OFFSET = 0.15f;

        /// <summary>
        /// Half the trimmed height; it is also the distance from each corner center to the nearest
        /// box faces.
        /// </summary>
        private float _capsuleRadius;

        /// <summary>
        /// Corner centers in the car's local space, set by Initialize and zero until then.
        /// </summary>
        private Vector3 _localFrontLeftCenter = Vector3.zero;
        private Vector3 _localFrontRightCenter = Vector3.zero;
        private Vector3 _localRearLeftCenter = Vector3.zero;
        private Vector3 _localRearRightCenter = Vector3.zero;

        /// <summary>
        /// Owned by this instance: replaced in CreateColliderComponent and disposed there or in
        /// Destroy.
        /// </summary>
        private BlobAssetReference<Collider> _compoundCollider;
        #endregion

        #region Properties

        public float CapsuleRadius => _capsuleRadius;

        public Vector3 LocalFrontLeftCenter => _localFrontLeftCenter;

        public Vector3 LocalFrontRightCenter => _localFrontRightCenter;

        public Vector3 LocalRearLeftCenter => _localRearLeftCenter;

        public Vector3 LocalRearRightCenter => _localRearRightCenter;

        #endregion

        #region Methods

        public CarCollider(CarDynamics dynamics) : base(dynamics) { }

        protected override void Initialize(Entity entity, Bounds localBounds, bool isSimplified, bool collideWithVehicle, bool collideWithWall, bool collideWithGround)
        {
            // The collider is higher than what the object va look like
            //This is because the computation of the contact on the ground is more or less shifted (around 0.15)
            var weirdShift = VERTICAL_OFFSET;
            var boundsSize = localBounds.size;
            // With a height of 1.2, the trimmed height is 1.05, weirdShift becomes 0.15 and the
            // center rises 0.075, so the top stays put and only the bottom moves up by 0.15. The
            // floor of 0.1 handles short bounds: a height of 0.2 gives 0.1, a real shift of only
            // 0.1.
            boundsSize.y = Mathf.Max(0.1f, boundsSize.y - weirdShift);
            // Recomputed because the 0.1 floor can make the real trim smaller than
            // VERTICAL_OFFSET.
            weirdShift = localBounds.size.y - boundsSize.y;
            var halfYShift = weirdShift * 0.5f;
            var boundsCenter = localBounds.center;
            boundsCenter.y += halfYShift;

            //the collider is a capsule (2 hemisphere linked by a cylinder
            //so we need to fit the box into the capsule
            var size = boundsSize;
            // Shrinking width and length by the height insets each corner center by the radius. A
            // trimmed size of (2, 1.05, 4.5) becomes (0.95, 1.05, 3.45), giving radius 0.525 and
            // centers at x ±0.475 and z ±1.725. Adding the radius gives back the half width 1.0
            // and half length 2.25. A side shorter than the height is left unshrunk.
            if (size.y <= size.x)
                size.x -= size.y;

            if (size.y <= size.z)
                size.z -= size.y;

            var halfSize = size * 0.5f;
            float radius = halfSize.y;
            _capsuleRadius = radius;
            var localY0 = boundsCenter;
            localY0.z += halfSize.z;
            _localFrontLeftCenter = localY0;
            _localFrontLeftCenter.x -= halfSize.x;
            _localFrontRightCenter = localY0;
            _localFrontRightCenter.x += halfSize.x;
            var localY1 = boundsCenter;
            localY1.z -= halfSize.z;
            _localRearLeftCenter = localY1;
            _localRearLeftCenter.x -= halfSize.x;
            _localRearRightCenter = localY1;
            _localRearRightCenter.x += halfSize.x;

            base.Initialize(entity, localBounds, isSimplified, collideWithVehicle, collideWithWall, collideWithGround);
        }

        protected internal override void Destroy()
        {            
            if (_compoundCollider.IsCreated)
                _compoundCollider.Dispose();
            
            base.Destroy();
        }
        protected override PhysicsCollider CreateColliderComponent(Entity entity, Bounds localBounds, bool isSimplified, bool collideWithVehicle, bool collideWithWall, bool collideWithGround)
        {
            // The collider is higher than what the object va look like
            // This is because the computation of the contact on the ground is more or less shifted (around 0.15)
            var weirdShift = VERTICAL_OFFSET;
            // Repeats the vertical trim of Initialize, so this box and the corner centers come
            // from the same trimmed bounds.
            var boundsSize = localBounds.size;
            boundsSize.y = Mathf.Max(0.1f, boundsSize.y - weirdShift);
            weirdShift = localBounds.size.y - boundsSize.y;
            var halfYShift = weirdShift * 0.5f;
            var boundsCenter = localBounds.center;
            boundsCenter.y += halfYShift;

            var bounds = localBounds;
            bounds.center = boundsCenter;

            // Stores the shifted center with the untrimmed size, unlike the box collider below,
            // which uses the trimmed size.
            LocalCollisionBounds = bounds;

            var children = new NativeList<CompoundCollider.ColliderBlobInstance>(16, Allocator.TempJob);

            // The filter follows the three collide flags and is kept in DefaultCollisionFilter;
            // the filter and material values come from the VehicleDynamicsManager scene singleton.
            DefaultCollisionFilter = BaseSceneSingleton<VehicleDynamicsManager>.Instance.GenerateVehicleCollisionFilter(collideWithVehicle, collideWithWall, collideWithGround);
            
            var material = new Material
            {
                Friction = BaseSceneSingleton<VehicleDynamicsManager>.Instance.VehiclePhysicsMaterialFriction,
                Restitution = BaseSceneSingleton<VehicleDynamicsManager>.Instance.VehiclePhysicsMaterialRestitution,
                CollisionResponse = CollisionResponsePolicy.Collide
            };

            // The bevel scales with the smallest trimmed dimension: a bevel ratio of 0.1 and a
            // size of (2, 1.05, 4.5) give 0.105.
            var bevelRadius = BaseSceneSingleton<VehicleDynamicsManager>.Instance.BevelRatio * math.cmin(boundsSize);

            // This single box, aligned with the car's local axes, is the compound's only child.
            var boundingBoxReference = BoxCollider.Create(new BoxGeometry
                {
                    Center = boundsCenter,
                    Orientation = Quaternion.identity,
                    Size = boundsSize,
                    BevelRadius = bevelRadius
                }, 
                DefaultCollisionFilter, 
                material
            );

            var blob = new CompoundCollider.ColliderBlobInstance
            {
                Collider = boundingBoxReference,
                CompoundFromChild = RigidTransform.identity,
            };
            
            children.Add(blob);
            
            //1st copy if created for one indirection only
            var childrenArray = children.ToArray(Allocator.TempJob);

            // Releases any compound from an earlier call before it is replaced.
            if (_compoundCollider.IsCreated) _compoundCollider.Dispose();

            //2nd copy of children.ToArray(Allocator.TempJob) : mandatory (as defined by Unity) to create the compound
            _compoundCollider = CompoundCollider.Create(childrenArray);
            
            // Both temporary containers are freed once the compound has been created from the
            // array.
            childrenArray.Dispose();
            children.Dispose();

            blob.Collider.Dispose();//Not mentioned by documentation ?

            // The returned component points at _compoundCollider, so it stays valid only until the
            // next rebuild or Destroy.
            return new PhysicsCollider { Value = _compoundCollider };
        }

        /// <summary>
        /// The capsule runs between center + offset and center - offset, so offset is half its
        /// segment.
        /// </summary>
        private CapsuleGeometry CreateCapsuleGeometry(float3 center, float radius, float3 offset)
        {
            return new CapsuleGeometry
            {
                Vertex0 = center + offset,
                Vertex1 = center - offset,
                Radius = radius
            };
        }

        /// <summary>
        /// Shifts localCenter by offsetCenter and builds a capsule blob there; the caller owns the
        /// returned blob.
        /// </summary>
        private BlobAssetReference<Collider> CreateCapsuleCollider(float3 localCenter, float3 offsetCenter, float radius,float3 offsetDirection, CollisionFilter filter, Material physicsMaterial)
        {
            var center = localCenter;
            center += offsetCenter;
            return CapsuleCollider.Create(CreateCapsuleGeometry(center, radius, offsetDirection), filter, physicsMaterial);
        }

        private void AddCapsuleCollider(ref NativeList<CompoundCollider.ColliderBlobInstance> children, float3 localCenter, float3 offsetCenter, float radius,float3 offsetDirection, CollisionFilter filter, Material physicsMaterial)
        {
            var capsuleReference = CreateCapsuleCollider(localCenter, offsetCenter, radius, offsetDirection, filter, physicsMaterial);
            var capsuleBlob = new CompoundCollider.ColliderBlobInstance
            {
                Collider = capsuleReference,
                CompoundFromChild = RigidTransform.identity,
            };
            children.Add(capsuleBlob);
        }

        /// <summary>
        /// direction is the normal of an unlimited plane
        /// positive is where the normal is pointing to
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="directionSign">1 if forward, -1 if backward</param>
        /// <param name="signedFrontDistance"></param>
        /// <returns></returns>
        protected internal override float GetSignedMinDistance(Plane plane, float directionSign, out float signedFrontDistance)
        {
            // Each of the four corner centers is placed through _dynamics.GetPoint and measured
            // against the plane, keeping the smallest and largest signed distances.
            var centerFrontLeftPoint = _dynamics.GetPoint(_localFrontLeftCenter);
            var distanceCenterFrontLeftToPlane = plane.GetDistanceToPoint(centerFrontLeftPoint);
            float signedMinDistance = distanceCenterFrontLeftToPlane;
            float signedMaxDitance = distanceCenterFrontLeftToPlane;

            var centerFrontRightPoint = _dynamics.GetPoint(_localFrontRightCenter);
            var distanceCenterFrontRightToPlane = plane.GetDistanceToPoint(centerFrontRightPoint);
            signedMinDistance = Mathf.Min(signedMinDistance, distanceCenterFrontRightToPlane);
            signedMaxDitance = Mathf.Max(signedMaxDitance, distanceCenterFrontRightToPlane);

            var centerRearLeftPoint = _dynamics.GetPoint(_localRearLeftCenter);
            var distanceCenterRearLeftToPlane = plane.GetDistanceToPoint(centerRearLeftPoint);
            signedMinDistance = Mathf.Min(signedMinDistance, distanceCenterRearLeftToPlane);
            signedMaxDitance = Mathf.Max(signedMaxDitance, distanceCenterRearLeftToPlane);

            var centerRearRightPoint = _dynamics.GetPoint(_localRearRightCenter);
            var distanceCenterRearRightToPlane = plane.GetDistanceToPoint(centerRearRightPoint);
            signedMinDistance = Mathf.Min(signedMinDistance, distanceCenterRearRightToPlane);
            signedMaxDitance = Mathf.Max(signedMaxDitance, distanceCenterRearRightToPlane);
            
            // Forward reach is the farthest center plus the radius; backward reach is the radius
            // minus the nearest center. With max 3, min 1 and radius 0.5, that gives 3.5 forward
            // and -0.5 backward.
            signedFrontDistance = directionSign > 0 ? 
                signedMaxDitance + _capsuleRadius:
                _capsuleRadius - signedMinDistance;
            
            
            //points on both side of the plane
            if (Mathf.Sign(signedMinDistance) != Mathf.Sign(signedMaxDitance))
                return 0f;
            
            // Mathf.Sign returns 1 for zero, so a center lying on the plane counts as in front.
            // When all centers are behind the plane, the car is clear only if max + radius stays
            // below zero: max -2 with radius 0.5 returns -1.5 times directionSign, while max -0.3
            // returns 0.
            if (Mathf.Sign(signedMinDistance) == -1)//behind the plane
            {
                if (signedMaxDitance >= -_capsuleRadius) return 0f;
                return directionSign * (signedMaxDitance + _capsuleRadius);
            }

            // All centers in front: min 3 with radius 0.5 returns 2.5 times directionSign, and any
            // min up to the radius means the shape reaches the plane, giving 0.
            if (signedMinDistance <= _capsuleRadius) return 0f;
            return directionSign * (signedMinDistance - _capsuleRadius);
        }

        protected override bool CheckBoudingBoxSize(Vector3 boundingBoxSize)
        {
            // Only boxes whose height is at most both their width and length go on to the base
            // check, which matches the side shrinking in Initialize.
            if (boundingBoxSize.y <= boundingBoxSize.x && boundingBoxSize.y <= boundingBoxSize.z)
                return base.CheckBoudingBoxSize(boundingBoxSize);
            
            Drasario.Common.IDrasarioLogger.LogError<VehicleRuntimeTags.Dynamics>($"invalid box size:{boundingBoxSize} for vehicle {_dynamics.name}");
            return false;
        }

        public override void ComputeExtremumFrontPositions(out Vector3 positionRight, out Vector3 positionLeft)
        {
            // positionRight comes from the front-right center and positionLeft from the front-left
            // one, each pushed forward along local z by the radius to reach the front face.
            var localLeftCenter = _localFrontRightCenter;
            localLeftCenter.z += _capsuleRadius;
            var localRightCenter = _localFrontLeftCenter;
            localRightCenter.z += _capsuleRadius;
            positionRight = _dynamics.GetPoint(localLeftCenter);
            positionLeft = _dynamics.GetPoint(localRightCenter);
        }
        #endregion
    }
}
