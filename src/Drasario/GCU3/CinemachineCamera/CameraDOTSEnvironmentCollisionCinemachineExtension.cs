/*
 * Keeps a Cinemachine camera out of the environment by casting a Unity Physics ray on each camera
 * update. The ray runs from a point offset on the followed vehicle to the camera's requested
 * position. On a hit, an offset that moves the camera to the hit point, pushed off the surface, is
 * recorded; otherwise a zero offset is recorded. The recorded history and the newest offset are
 * blended with exponential damping and added to the camera state's position correction. Initialize
 * builds the collision filter and the one-element native buffer the raycast job writes to, so it
 * has to run before updates.
 */
namespace Drasario.GCU3.CinemachineCamera
{
    using Cinemachine;
    using Drasario.Common;
    using Drasario.DOTS;
    using Drasario.Racing.CinemachineCamera;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Jobs;
    using Unity.Mathematics;
    using Unity.Physics;
    using UnityEngine;

    public class CameraDOTSEnvironmentCollisionCinemachineExtension : IRacingCameraCinemachineExtension<CameraEnvironementCollisionComponentSettings>
    {
        /// <summary>
        /// Holds one raycast result; HitPosition and SurfaceNormal only carry meaning when HasHit
        /// is true.
        /// </summary>
        public readonly struct CameraCollisionData
        {
            public readonly bool HasHit;
            public readonly Vector3 HitPosition;
            public readonly Vector3 SurfaceNormal;
            public CameraCollisionData(bool hasHit, Vector3 hitPosition, Vector3 surfaceNormal)
            {
                HasHit = hasHit;
                HitPosition = hitPosition;
                SurfaceNormal = surfaceNormal;
            }
        }

        /// <summary>
        /// Burst-compiled job for camera collision raycasting.
        /// </summary>
        [BurstCompile]
        public struct CameraCollisionJob : IJob
        {
            [ReadOnly] public PhysicsWorld PhysicsWorldRO;
            [ReadOnly] public RaycastInput RaycastInputRO;
            [WriteOnly] public NativeArray<CameraCollisionData> RaycastOutput;

            public void Execute()
            {
                bool hasHit = PhysicsWorldRO.CastRay(RaycastInputRO, out Unity.Physics.RaycastHit raycastHit);
                // Writes the single result slot so the caller can read it after the job finishes.
                RaycastOutput[0] = new CameraCollisionData(hasHit, raycastHit.Position, raycastHit.SurfaceNormal);
            }
        }

        private CollisionFilter _cameraCollisionFilter;
        private NativeArray<CameraCollisionData> _raycastOutput;
        private Vector3Recorder _cameraOffsetPositionRecorder = null;

        public override void Initialize()
        {
            _cameraCollisionFilter = new CollisionFilter
            {
                BelongsTo = Settings.BelongTo.Value,
                CollidesWith = Settings.CollidesWith.Value,
                GroupIndex = 0
            };

            // Disposing an existing buffer first lets Initialize run again without leaking the
            // persistent allocation.
            if (_raycastOutput.IsCreated)
            {
                _raycastOutput.Dispose();
            }
            _raycastOutput = new NativeArray<CameraCollisionData>(1, Allocator.Persistent);
        }

        protected override void OnDestroy()
        {
            if (_raycastOutput.IsCreated)
            {
                _raycastOutput.Dispose();
            }

            if (_cameraOffsetPositionRecorder != null)
            {
                _cameraOffsetPositionRecorder.Destroy();
                _cameraOffsetPositionRecorder = null;
            }

            base.OnDestroy();
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            // The recorder is built on the first update and rebuilt whenever its ValueCount
            // differs from Settings.SmoothFrameCount, which discards the recorded history.
            if (_cameraOffsetPositionRecorder == null || (_cameraOffsetPositionRecorder != null && _cameraOffsetPositionRecorder.ValueCount != Settings.SmoothFrameCount))
            {
                _cameraOffsetPositionRecorder?.Destroy();
                _cameraOffsetPositionRecorder = new Vector3Recorder(Settings.SmoothFrameCount);
            }

            Vector3 targetPosition = VehicleActor.transform.TransformPoint(Settings.TargetOffset);

            Vector3 requestedCamPosition = state.CorrectedPosition;
            bool isCamPositionValid = CheckIfPositionIsValid(requestedCamPosition, targetPosition, out Vector3 hitPosition, out Vector3 cameraNormal);

            Vector3 targetCamPosition = Vector3.zero;
            if (isCamPositionValid == false)
            {
                // The offset runs from the requested position to the hit point, plus the surface
                // normal scaled by MinDistanceFromEnvironment. Example: with the target at z 0,
                // the camera requested at z 10, a wall hit at z 6 with normal (0,0,-1) and a
                // minimum of 0.5, the offset is (0,0,-4.5), placing the camera at z 5.5.
                targetCamPosition = hitPosition - requestedCamPosition + cameraNormal * Settings.MinDistanceFromEnvironment;
            }

            // A valid position records zero, so earlier corrections fade out over the following
            // frames instead of snapping away.
            _cameraOffsetPositionRecorder.AddValue(targetCamPosition);

            Vector3 dampedCamPosition = Damp(_cameraOffsetPositionRecorder.AverageValue, targetCamPosition, Settings.DamperForce, deltaTime);
            state.PositionCorrection += dampedCamPosition;
        }

        private bool CheckIfPositionIsValid(Vector3 requestedCamPosition, Vector3 targetPosition, out Vector3 hitPosition, out Vector3 surfaceNormal)
        {
            if (DOTSSingletonHelper.TryGetSingleton(out PhysicsWorldSingleton physicsWorldSingleton))
            {
                PhysicsWorld physicsWorld = physicsWorldSingleton.PhysicsWorld;
                var raycastInput = new RaycastInput
                {
                    Start = targetPosition,
                    End = requestedCamPosition,
                    Filter = _cameraCollisionFilter
                };

                CameraCollisionJob cameraCollisionJob = new CameraCollisionJob
                {
                    PhysicsWorldRO = physicsWorld,
                    RaycastInputRO = raycastInput,
                    RaycastOutput = _raycastOutput
                };

                // Run executes the job synchronously on the calling thread, so the output slot is
                // ready to read on the next line.
                cameraCollisionJob.Run();

                CameraCollisionData hitResult = _raycastOutput[0];
                bool isCamPositionValid = !hitResult.HasHit;
                hitPosition = hitResult.HitPosition;
                surfaceNormal = hitResult.SurfaceNormal;
                return isCamPositionValid;
            }

            if (Settings.Debug)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.Camera>(
                    $"[{GetType().Name}] PhysicsWorldSingleton unavailable - skipping camera collision correction.");
            }

            hitPosition = Vector3.zero;
            surfaceNormal = Vector3.zero;
            // Without a physics world the position is treated as valid, which makes the update
            // record a zero offset.
            return true;
        }

        private Vector3 Damp(Vector3 value, Vector3 destination, float damperForce, float deltaTime)
        {
            // Frame-rate independent factor 1 - e^(-force*dt): a force of 10 at dt 0.016 gives
            // about 0.15, so the result moves 15% of the way from value toward destination; a
            // force of zero keeps value unchanged.
            float velocity = 1 - Mathf.Exp(-damperForce * deltaTime);
            return Vector3.Lerp(value, destination, velocity);
        }
    }
}
