/*
 * Builds and queries a vehicle's box-shaped collision volume. The box is found in local space by
 * merging the bounds of child MeshRenderers whose names match an include list and no exclude list,
 * plus any renderer whose name contains Rotor. TryInitialize shrinks the box by a per-side offset,
 * stores it, and adds a PhysicsCollider made by the subclass to the ECS entity when the Dynamics
 * has collision. Activate and Deactivate add or remove the PhysicsWorldIndex shared component. The
 * remaining methods answer geometric questions against the stored box: its farthest corner in a
 * direction, where a ray from its centre leaves it, and per-axis overlap with another vehicle.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Assertions;
using Unity.Physics;
using Unity.Entities;
using Unity.Mathematics;
using Plane = UnityEngine.Plane;

namespace Drasario.Vehicle
{
    public abstract class BaseCollider
    {
        /// <summary>
        /// Matching uses string.Contains, a case-sensitive substring test. A renderer whose name
        /// contains any of these entries is skipped even when it also contains an include name, so
        /// a name such as "Body_Mirror" is excluded.
        /// </summary>
        public static readonly string[] BodyMeshRendererNamesToExclude = new[]
        {
            "Neon",
            "Details",
            "Mirror",
            "Interior",
            "NumberPlate",
            "SideSkirt_"
        };
        /// <summary>
        /// A renderer is merged once for each include name it contains; repeats do no harm because
        /// encapsulating the same box again changes nothing.
        /// </summary>
        public static readonly string[] BodyMeshRendererNames = new[]
        {
            "FrontBumper",
            "RearBumper",
            "Body",
            "Roof",
            "SideSkirtStatic",
            "Frame_RES",
        };
        
        #region Fields
        protected Dynamics _dynamics;
        private Bounds _localBounds;
        /// <summary>
        /// Initialize sets this equal to _localBounds. Subclasses may replace it through the
        /// protected setter, while the queries below keep using _localBounds.
        /// </summary>
        private Bounds _localCollisionBounds;
        #endregion

        #region Properties
        public Bounds LocalBounds => _localBounds;
        public Bounds LocalCollisionBounds
        {
	        get => _localCollisionBounds;
	        protected set => _localCollisionBounds = value;
        }
        private CollisionFilter _defaultCollisionFilter = CollisionFilter.Default;

        public CollisionFilter DefaultCollisionFilter
        {
	        get => _defaultCollisionFilter;
	        protected set => _defaultCollisionFilter = value;
        }
        #endregion

        #region Constructors and destructor
        public BaseCollider(Dynamics dynamics)
        {
            _dynamics = dynamics;
        }
        #endregion

        protected internal virtual void Clear()
        {
        }

        protected internal virtual void Destroy()
        {
            _dynamics = null;
        }

        /// <summary>
        /// Removing PhysicsWorldIndex takes the entity out of the set of entities Unity Physics
        /// builds its world from, without destroying the entity or its collider. Nothing happens
        /// when the vehicle has no collision or no world is found.
        /// </summary>
        internal virtual void Deactivate()
        {
	        if (_dynamics.HasCollision)
	        {
		        Unity.Entities.World dynamicsWorld = Dynamics.GetDynamicsWorld(_dynamics);
		        if (dynamicsWorld != null)
		        {
			        dynamicsWorld.EntityManager.RemoveComponent<PhysicsWorldIndex>(_dynamics.EntityECS);
		        }
	        }
        }

        /// <summary>
        /// Adds a default PhysicsWorldIndex (world 0) to put the entity back into the physics
        /// world; the HasComponent check stops repeated calls from adding it twice.
        /// </summary>
        internal virtual void Activate()
        {
	        if (_dynamics.HasCollision)
	        {
		        EntityManager entityManager = Dynamics.GetDynamicsWorld(_dynamics).EntityManager;
		        if (!entityManager.HasComponent<PhysicsWorldIndex>(_dynamics.EntityECS))
		        {
			        entityManager.AddSharedComponentManaged(_dynamics.EntityECS, new PhysicsWorldIndex());
		        }
	        }
        }

        /// <summary>
        /// Renderer bounds are merged in the frame of _dynamics.transform, using the built-in
        /// include and exclude lists.
        /// </summary>
        protected bool TryComputeBodyLocalBounds(MeshRenderer[] meshRenderers, out Bounds localBounds)
        {
            // A size of float.MinValue (the most negative float) makes an inverted box with its
            // min far above its max. The first Encapsulate then replaces it with that renderer's
            // box instead of also pulling in the origin.
            Vector3 minVector = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            localBounds = new Bounds(Vector3.zero, minVector);

            foreach (MeshRenderer meshRenderer in meshRenderers)
            {
                bool excludeMesh = false;
                foreach (string excludedMeshRenderNames in BodyMeshRendererNamesToExclude)
                {
                    if (meshRenderer.name.Contains(excludedMeshRenderNames))
                    {
                        excludeMesh = true;
                    }
                }

                if (!excludeMesh)
                {
                    foreach (string includedMeshRenderNames in BodyMeshRendererNames)
                    {
                        if (meshRenderer.name.Contains(includedMeshRenderNames))
                        {
                            EncapsulateBoundingBoxMeshRenderer(ref localBounds, _dynamics, meshRenderer);
                        }
                    }
                }
            }

            // Succeeds only when the box is longer than 0.1 along local z. If no renderer matched,
            // the size stays negative and the test fails.
            return localBounds.size.z > .1f;
        }

        /// <summary>
        /// Uses the same filtering as the instance overload, but the caller supplies the name lists
        /// and the frame, so no Dynamics is needed.
        /// </summary>
        protected static bool TryComputeBodyLocalBounds(Transform transform, MeshRenderer[] meshRenderers, 
	        string[] includedMeshRenderNames, string[] excludedMeshRenderNames, out Bounds localBounds)
        {
            Vector3 minVector = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            localBounds = new Bounds(Vector3.zero, minVector);

            foreach (MeshRenderer meshRenderer in meshRenderers)
            {
                bool excludeMesh = false;
                foreach (string excludedMeshRenderName in excludedMeshRenderNames)
                {
                    if (meshRenderer.name.Contains(excludedMeshRenderName))
                    {
                        excludeMesh = true;
                    }
                }

                if (!excludeMesh)
                {
                    foreach (string includedMeshRenderName in includedMeshRenderNames)
                    {
                        if (meshRenderer.name.Contains(includedMeshRenderName))
                        {
	                        EncapsulateBoundingBoxMeshRenderer(ref localBounds, transform, meshRenderer);
                        }
                    }
                }
            }

            return localBounds.size.z > .1f;
        }
        
        /// <summary>
        /// Rotor renderers are merged only after the filtered bounds have succeeded, so rotors on
        /// their own never make this return true; the bounds are expressed in parentRenderer's
        /// frame.
        /// </summary>
        public static bool TryComputeBodyLocalBounds(Transform parentRenderer, 
	        string[] includedMeshRenderNames, string[] excludedMeshRenderNames, out Bounds localBounds)
        {
	        Vector3 minVector = new Vector3(float.MinValue, float.MinValue, float.MinValue);
	        // Assigned here so that the early return for an empty renderer list still sets the out
	        // value, to the inverted empty box.
	        localBounds = new Bounds(Vector3.zero, minVector);

	        List<MeshRenderer> meshRendererList = new List<MeshRenderer>(16);
	        parentRenderer.GetComponentsInChildrenExclusively(ref meshRendererList);
	        if (meshRendererList == null || meshRendererList.Count == 0)
	        {
		        return false;
	        }

	        MeshRenderer[] meshRenderers = meshRendererList.ToArray();

	        if (!TryComputeBodyLocalBounds(parentRenderer, meshRenderers, includedMeshRenderNames, 
		        excludedMeshRenderNames, out localBounds))
	        {
		        Debug.LogError("BaseCollider.TryInitialize: No valid mesh renderer to generate colliders !");
		        return false;
	        }

	        foreach (MeshRenderer meshRenderer in meshRenderers)
	        {
		        if (meshRenderer.name.Contains("Rotor"))
		        {
			        EncapsulateBoundingBoxMeshRenderer(ref localBounds, parentRenderer, meshRenderer);
		        }
	        }
	        
	        return true;
        }

        /// <summary>
        /// When localBoundsInitialized is true, localBoundsFound is used as given and no renderers
        /// are read. Otherwise the box is computed in the Dynamics' frame with the built-in name
        /// lists, then Rotor renderers are added. Either way the shrink and Initialize follow, and
        /// false means no collider was set up.
        /// </summary>
        internal bool TryInitialize(Entity entity, Transform parentRenderer, bool isSimplified, 
	        Vector3 offsetToRemoveOnEachSideInMeters, bool collideWithVehicle,
	        bool collideWithWall, bool collideWithGround, bool localBoundsInitialized = false, Bounds localBoundsFound = default)
        {
	        Bounds localBounds;
	        if (localBoundsInitialized)
	        {
		        localBounds = localBoundsFound;
	        }
	        else
	        {
		        Transform vehicleTransform = _dynamics.Transform;
		        List<MeshRenderer> meshRendererList = new List<MeshRenderer>(16);
		        parentRenderer.GetComponentsInChildrenExclusively(ref meshRendererList);
		        if (meshRendererList == null || meshRendererList.Count == 0)
		        {
			        return false;
		        }

		        MeshRenderer[] meshRenderers = meshRendererList.ToArray();

		        if (!TryComputeBodyLocalBounds(meshRenderers, out localBounds))
		        {
			        Debug.LogError("BaseCollider.TryInitialize: No valid mesh renderer to generate colliders !");
			        return false;
		        }

		        foreach (MeshRenderer meshRenderer in meshRenderers)
		        {
			        if (meshRenderer.name.Contains("Rotor"))
			        {
				        EncapsulateBoundingBoxMeshRenderer(ref localBounds, _dynamics, meshRenderer);
			        }
		        }
	        }

	        // Extents are half-sizes, so each face moves inward by the offset and the size shrinks
	        // by twice the offset: extents (1, 0.7, 2.2) minus (0.05, 0.1, 0.1) gives (0.95, 0.6,
	        // 2.1).
	        localBounds.extents -= offsetToRemoveOnEachSideInMeters;

	        Initialize(entity, localBounds, isSimplified, collideWithVehicle, collideWithWall, collideWithGround);

            return true;
        }

        /// <summary>
        /// Both stored boxes receive the shrunk bounds. The PhysicsCollider is added only when the
        /// Dynamics has collision, so a vehicle without collision still gets bounds for the
        /// geometric queries.
        /// </summary>
        protected virtual void Initialize(Entity entity, Bounds localBounds, bool isSimplified,
	        bool collideWithVehicle, bool collideWithWall, bool collideWithGround)
        {
            _localBounds = localBounds;
            _localCollisionBounds = localBounds;

            EntityManager entityManager = Dynamics.GetDynamicsWorld(_dynamics).EntityManager;
            if (_dynamics.HasCollision)
            {
                var collider = CreateColliderComponent(entity, localBounds, isSimplified,
                    collideWithVehicle, collideWithWall, collideWithGround);
                entityManager.AddComponentData(entity, collider);
            }
        }

        private void EncapsulateBoundingBoxMeshRenderer(ref Bounds localBounds, Dynamics dynamics, MeshRenderer meshRenderer)
        {
	        EncapsulateBoundingBoxMeshRenderer(ref localBounds, dynamics.transform, meshRenderer);
        }
        
        /// <summary>
        /// Works on a copy and writes it back; the box can only grow, never shrink.
        /// </summary>
        public static void EncapsulateBoundingBoxMeshRenderer(ref Bounds localBounds, Transform transform, MeshRenderer meshRenderer)
        {
	        Bounds newBounds = localBounds;
	        // Converts the world-space renderer box into the vehicle's local space.
	        Bounds meshRendererBounds = transform.GetLocalBounds(meshRenderer.bounds);
	        newBounds.Encapsulate(meshRendererBounds);

	        localBounds = newBounds;
        }

        protected abstract PhysicsCollider CreateColliderComponent(Entity entity, Bounds localBounds, bool isSimplified,
	        bool collideWithVehicle, bool collideWithWall, bool collideWithGround);
        
        /// <summary>
        /// The base accepts any size; an override can reject a box.
        /// </summary>
        protected virtual bool CheckBoudingBoxSize(Vector3 boundingBoxSize)
        {
	        return true;
        }
        #region Utils
        /// <summary>
        /// Measures from the vehicle's centre position to the plane; a directionSign of -1 flips
        /// which side counts as positive. The base reports the same value as the front distance,
        /// and overrides can report different values for the two.
        /// </summary>
        protected internal virtual float GetSignedMinDistance(Plane plane, float directionSign, out float signedFrontDistance)
        {
            float signedMinDistance = directionSign * plane.GetDistanceToPoint(_dynamics.Position);
            signedFrontDistance = signedMinDistance;
            return signedMinDistance;
        }
        #endregion
        
        /// <summary>
        /// Treats localDirection as a ray from the box centre and scales it to where it first meets
        /// a face: t is the smallest |extent / component| over the non-zero components. With
        /// extents (1, 0.5, 2), direction (0, 0, 1) gives t = 2 and point (0, 0, 2), while (1, 0,
        /// 1) gives t = min(1, 2) = 1 and point (1, 0, 1). The direction need not be unit length.
        /// </summary>
        internal Vector3 GetLocalProjectionPosition(Vector3 localDirection)
        {
	        float timeToProjection = localDirection.x != 0f
		        ? Mathf.Abs(_localBounds.extents.x / localDirection.x)
		        : float.MaxValue;
	        timeToProjection = localDirection.y != 0f
		        ? Mathf.Min(timeToProjection, Mathf.Abs(_localBounds.extents.y / localDirection.y))
		        : timeToProjection;
	        timeToProjection = localDirection.z != 0f
		        ? Mathf.Min(timeToProjection, Mathf.Abs(_localBounds.extents.z / localDirection.z))
		        : timeToProjection;

	        // Reached only when every component is zero, in which case the centre is returned.
	        if (timeToProjection == float.MaxValue)
	        {
		        return Vector3.zero;
	        }
	        return timeToProjection * localDirection;
        }
        
        /// <summary>
        /// Converts the world direction into the vehicle frame, projects it, then turns the local
        /// point back into a world position around _dynamics.Position.
        /// </summary>
        internal Vector3 GetProjectionPosition(Vector3 direction)
        {
	        Vector3 localDirection = _dynamics.GetLocalVector(direction);
	        Vector3 localProjectionPosition = GetLocalProjectionPosition(localDirection);
	        return _dynamics.Position + _dynamics.GetVector(localProjectionPosition);
        }
        
        /// <summary>
        /// Compares the opponent's box with this box along one of this vehicle's local axes, where
        /// this box spans -E to E. The opponent's extremes come from its farthest corners along
        /// +axis and -axis, read in this vehicle's local frame. The result is either a gap in
        /// localOffset (positive ahead, zero or negative behind) or a signed fraction of this box's
        /// size in localOverlappingCoefficient, never both.
        /// </summary>
        private bool IsOverlapping(Dynamics opponentDynamics, Axis axis, out float localOffset, out float localOverlappingCoefficient)
        {
	        localOffset = 0f;
	        localOverlappingCoefficient = 0f;

	        BaseCollider opponentCollider = opponentDynamics.Collider;

	        Vector3 globalAxis = _dynamics.GetAxis(axis);
	        
	        // Local coordinate, on this axis, of the opponent's farthest corner along +axis.
	        float opponentCarPositionOnAxis = _dynamics.GetLocalPoint(opponentCollider.GetFarthestPosition(globalAxis))[(int)axis];
	        float thisColliderExtremumPositionOnAxis = _localBounds.extents[(int)axis];
	        if (opponentCarPositionOnAxis > thisColliderExtremumPositionOnAxis)
	        {
		        // Other vehicle "ahead" of this vehicle on axis, check if there is overlapping or offset on axis

		        float otherVehiclePositionOnAxis = _dynamics.GetLocalPoint(opponentCollider.GetFarthestPosition(-globalAxis))[(int)axis];
		        if (otherVehiclePositionOnAxis > thisColliderExtremumPositionOnAxis)
		        {
			        // No overlapping on axis 
			        localOffset = otherVehiclePositionOnAxis - thisColliderExtremumPositionOnAxis;
		        }
		        else if (otherVehiclePositionOnAxis > -thisColliderExtremumPositionOnAxis)
		        {
			        // Other vehicle overlapping on axis
			        float colliderSize = _localBounds.size[(int)axis];
			        // With E = 2 (size 4) and the opponent's near end at 1, the result is (2 - 1)
			        // / 4 = 0.25, a quarter of this box overlapped from the front.
			        localOverlappingCoefficient = (thisColliderExtremumPositionOnAxis - otherVehiclePositionOnAxis) / colliderSize;
		        }
		        else
		        {
			        // Complete overlapping on axis, this vehicle is completely between other vehicle bounds on this axis
			        localOverlappingCoefficient = 1f;
		        }
	        }
	        else if (opponentCarPositionOnAxis > -thisColliderExtremumPositionOnAxis)
	        {
		        // Other vehicle overlapping on axis from "behind", coefficient is negative
		        float colliderSize = _localBounds.size[(int)axis];
		        // Only the opponent's far end is used here. With E = 2 and the far end at 1, the
		        // result is (-2 - 1) / 4 = -0.75; the negative sign marks overlap from behind.
		        localOverlappingCoefficient = (-thisColliderExtremumPositionOnAxis - opponentCarPositionOnAxis) / colliderSize;
	        }
	        else
	        {
		        // Other vehicle "behind" this vehicle on axis, no overlapping
		        localOffset = opponentCarPositionOnAxis + thisColliderExtremumPositionOnAxis;
	        }

	        // Exact contact, with an opponent end at E or at -E, gives a zero coefficient and
	        // counts as not overlapping.
	        return localOverlappingCoefficient != 0f;
        }

        /// <summary>
        /// Returns true only when every axis overlaps, a box test on this vehicle's own axes. The
        /// &amp;= operator does not short-circuit, so offsets and coefficients are filled for all
        /// axes even after one axis shows a gap.
        /// </summary>
        internal bool IsOverlapping(Dynamics opponentDynamics, out Vector3 localOffset, out Vector3 localOverlappingCoefficient)
        {
	        BaseCollider opponentCollider = opponentDynamics.Collider;

	        bool isOverlapping = true;
	        localOffset = Vector3.zero;
	        localOverlappingCoefficient = Vector3.zero;
	        for (Axis axis = 0; axis < Axis.Count; axis++)
	        {
		        float localOffsetOnAxis;
		        float localOverlappingCoefficientOnAxis;
		        isOverlapping &= IsOverlapping(opponentDynamics, axis,  out localOffsetOnAxis,
			        out localOverlappingCoefficientOnAxis);
		        localOffset[(int)axis] = localOffsetOnAxis;
		        localOverlappingCoefficient[(int)axis] = localOverlappingCoefficientOnAxis;
	        }

	        return isOverlapping;
        }

        /// <summary>
        /// Picks the corner that matches the sign of each component, and a zero component takes the
        /// positive extent: direction (-0.3, 0, 1) with extents (1, 0.5, 2) gives (-1, 0.5, 2).
        /// </summary>
        public Vector3 GetLocalFarthestPosition(Vector3 localDirection)
        {
	        Vector3 localFarthestPosition;
	        localFarthestPosition.x = localDirection.x < 0f ? -_localBounds.extents.x : _localBounds.extents.x;
	        localFarthestPosition.y = localDirection.y < 0f ? -_localBounds.extents.y : _localBounds.extents.y;
	        localFarthestPosition.z = localDirection.z < 0f ? -_localBounds.extents.z : _localBounds.extents.z;
	        return localFarthestPosition;
        }
        
        /// <summary>
        /// IsOverlapping calls this on the opponent's collider; the local corner is turned back
        /// into a world point around that vehicle's _dynamics.Position.
        /// </summary>
        public Vector3 GetFarthestPosition(Vector3 direction)
        {
	        Vector3 localDirection = _dynamics.GetLocalVector(direction);
	        Vector3 localFarthestPosition = GetLocalFarthestPosition(localDirection);
	        return _dynamics.Position + _dynamics.GetVector(localFarthestPosition);
        }

        public abstract void ComputeExtremumFrontPositions(out Vector3 positionRight, out Vector3 positionLeft);
    }
}
