/*
 * Base type for colliders that holds local bounds and collider data behind internal setters, and
 * derives face centers and box projections from those bounds. The virtual CreateSpecialCollider
 * and GetFarthestPosition log an error and return empty results unless a subclass overrides them.
 * Clear, Destroy, Activate and Deactivate are empty hooks for subclasses.
 */
using Drasario.Common;
using Drasario.Physics.DOTS;
using Unity.Entities;
using Unity.Physics;
using UnityEngine;
using Material = Unity.Physics.Material;

namespace Drasario.Physics.Dynamics
{
    using Collider = Unity.Physics.Collider;
    public class BaseCollider
    {
        public BaseCollider() {}
        
        private Bounds _localBounds;
        private BaseColliderData _baseColliderData;
        public BaseColliderData BaseColliderData
        {
            get => _baseColliderData;
            internal set => _baseColliderData =  value;
        }

        public Bounds LocalBounds
        {
            get => _localBounds;
            internal set => _localBounds = value;
        }

        /// <summary>
        /// Each face center is the bounds center shifted by one extent along a single axis. With
        /// center (0, 1, 0) and extents (1, 1, 2), the front center is (0, 1, 2).
        /// </summary>
        public Vector3 LocalFrontCenter => LocalBounds.center + new Vector3(0, 0, _localBounds.extents.z);
        public Vector3 LocalRightCenter => LocalBounds.center + new Vector3(_localBounds.extents.x, 0, 0);
        public Vector3 LocalLeftCenter => LocalBounds.center + new Vector3(-_localBounds.extents.x, 0, 0);
        public Vector3 LocalRearCenter => LocalBounds.center + new Vector3(0, 0, -_localBounds.extents.z);

        /// <summary>
        /// The base version logs and returns a null blob reference, so subclasses must override it.
        /// </summary>
        public virtual BlobAssetReference<Unity.Physics.Collider> CreateSpecialCollider(Bounds localBounds,
            BaseColliderData baseColliderData, Material colliderMaterial, CollisionFilter collisionFilter)
        {
            IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("Do set special ColliderType if you do not override this function");
            return BlobAssetReference<Unity.Physics.Collider>.Null;
        }

        /// <summary>
        /// Scales the direction until it reaches the nearest face of a box centered at the origin
        /// with these extents, taking the smallest extent/|component| ratio over the nonzero
        /// components. With extents (1, 2, 3) and direction (2, 1, 0), the ratios are 0.5 and 2, so
        /// the result is (1, 0.5, 0).
        /// </summary>
        public Vector3 GetLocalProjectionPosition(Vector3 localDirection)
        {
            float scale = localDirection.x != 0 ?
                Mathf.Abs(_localBounds.extents.x / localDirection.x) : float.MaxValue;
            scale = localDirection.y != 0 ?
                Mathf.Min(scale, Mathf.Abs(_localBounds.extents.y / localDirection.y)) : scale;
            scale = localDirection.z != 0 ?
                Mathf.Min(scale, Mathf.Abs(_localBounds.extents.z / localDirection.z)) : scale;

            // Only an all-zero direction leaves scale at MaxValue, and it yields the zero vector.
            if (scale == float.MaxValue)
                return Vector3.zero;

            return scale * localDirection;
        }

        /// <summary>
        /// Picks the box corner whose signs match the direction. A zero component counts as
        /// positive, and the bounds center is not added.
        /// </summary>
        public Vector3 GetLocalFarthestPosition(Vector3 localDirection)
        {
            return new Vector3(
                localDirection.x < 0 ? -_localBounds.extents.x : _localBounds.extents.x,
                localDirection.y < 0 ? -_localBounds.extents.y : _localBounds.extents.y,
                localDirection.z < 0 ? -_localBounds.extents.z : _localBounds.extents.z);
        }

        public virtual Vector3 GetFarthestPosition(Vector3 direction)
        {
            IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("GetFarthestPosition is not valid for this class");
            return Vector3.zero;
        }

        /// <summary>
        /// Empty in the base class; subclasses override the lifecycle hooks they need.
        /// </summary>
        protected internal virtual void Clear()
        {
            
        }

        protected internal virtual void Destroy()
        {
            
        }

        internal virtual void Deactivate()
        {
            
        }
        
        internal virtual void Activate()
        {
            
        }
    }
}
