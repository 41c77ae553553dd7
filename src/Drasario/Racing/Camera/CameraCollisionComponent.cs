/*
 * Pulls the racing camera toward its look-at point when world geometry blocks the view. Initialize
 * builds a physics collision filter from the vehicle dynamics manager's raycast mask. Each
 * UpdateCameraState then casts a ray from a point minDistance out from the look-at point toward
 * the corrected camera position. On a hit, the offset to the hit point is written to the state's
 * PositionCorrection and kept for GetDeltaPosition. Initialize has to run before the first update
 * so the filter is built.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using Unity.Physics;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Racing.Camera
{
    [UseVisualElements]
    public sealed class CameraCollisionComponent : IRacingCameraComponent<CameraCollisionComponentSettings>, ISerializationCallbackReceiver
    {
        #region serialized members
        /// <summary>
        /// Legacy minimum distance in meters, read only while migrating version 1 data into
        /// _minimumDistance.
        /// </summary>
        [SerializeField, HideInInspector] private float _collisionMinimumDistance = 1f;
        [SerializeField, HideInInspector] private int _serializationVersion = 1;

        [SerializeField]
        private Distance _minimumDistance = Distance.FromMeters(1f);
        #endregion

        /// <summary>
        /// Built in Initialize. BelongsTo has every bit set and GroupIndex is 0, so CollidesWith is
        /// the only mask that decides what the ray can hit.
        /// </summary>
        private CollisionFilter _collisionFilter;

        /// <summary>
        /// Offset from the last hit. It is reset to zero at the start of each update that has a
        /// racer, so it stays zero when the ray hits nothing.
        /// </summary>
        private Vector3 _deltaPosition = Vector3.zero;

        public CameraCollisionComponent(CameraCollisionComponentSettings settings, IRacingCamera racingCamera) : base(settings, racingCamera)
        {
        }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, Actor.VehicleActor.IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            _collisionFilter = new CollisionFilter()
            {
                BelongsTo = ~0u,
                CollidesWith = Drasario.Vehicle.VehicleDynamicsManager.Instance.VehicleRaycastCollideWith.Value,
                GroupIndex = 0
            };
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            //We don't have a racer
            if (Racer == null)
            {
                // Returns before _deltaPosition is reset, so GetDeltaPosition keeps the value from
                // the last update that had a racer.
                return;
            }

            _deltaPosition = Vector3.zero;

            var lookAtPosition = cameraState.LookAt;
            var cameraDirection = cameraState.CorrectedPosition - lookAtPosition;

            // Starting the ray minDistance out from the look-at point keeps geometry right at the
            // target from pulling the camera in any closer than that. Example: look-at (0,0,0),
            // camera (0,0,-10) and a 1 m minimum give origin (0,0,-1).
            float minDistance = _minimumDistance.ToMeters();

            // The offset uses the normalized direction, so it depends only on minDistance.
            Vector3 origin = lookAtPosition + minDistance * cameraDirection.normalized;

            RaycastInput input = new RaycastInput()
            {
                Start = origin,
                End = cameraState.CorrectedPosition,
                Filter = _collisionFilter,
            };

            var physicsWorldSingleton = DOTS.DOTSSingletonHelper.GetOrCreateSingleton<PhysicsWorldSingleton>();
            // Fraction runs from 0 at Start to 1 at End. Continuing the example, fraction 0.5 puts
            // the camera at (0,0,-5.5) and the delta at (0,0,4.5). The delta replaces
            // PositionCorrection rather than adding to it.
            if (physicsWorldSingleton.PhysicsWorld.CollisionWorld.CastRay(input, out Unity.Physics.RaycastHit raycastHit))
            {
                var fraction = raycastHit.Fraction;

                // The camera is placed at the hit fraction of the ray from its origin to the
                // camera.
                Vector3 correctedPos = origin + (cameraState.CorrectedPosition - origin) * fraction;
                _deltaPosition = correctedPos - cameraState.CorrectedPosition;
                cameraState.PositionCorrection = _deltaPosition;
            }
        }

        #region Serialization

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Version 1 data holds the distance only as the legacy float, so it is converted into
            // _minimumDistance. OnBeforeSerialize stamps 2, so later loads skip this conversion.
            if (_serializationVersion == 1)
            {
                _minimumDistance = Distance.FromMeters(_collisionMinimumDistance);
            }
        }
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }
        #endregion

        public override Vector3 GetDeltaPosition(out bool enabled)
        {
            // Always reports enabled, even when the last update had no hit and the delta is zero.
            enabled = true;
            return _deltaPosition;
        }
    }

}
