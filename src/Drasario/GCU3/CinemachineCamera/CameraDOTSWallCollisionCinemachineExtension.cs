/*
 * Pushes a Cinemachine camera out of walls around a vehicle. Each camera update, if the camera is
 * within the maximum collision distance of the vehicle, it casts a Unity Physics ray from a point
 * above the vehicle to the camera. On a hit, it moves the camera to the hit point, or to the
 * minimum distance when it is too close. The ray runs in a Burst job executed synchronously on the
 * main thread and writes into a one-element persistent NativeArray, created in Initialize and
 * disposed in OnDestroy, so Initialize must run before the first update.
 */
using Cinemachine;
using Drasario.Core;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.GCU3;
using Drasario.Racing.CinemachineCamera;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    public class CameraDOTSWallCollisionCinemachineExtension : IRacingCameraCinemachineExtension<CameraWallCollisionsComponentSettings>
    {
        private Vector3 _deltaPosition = Vector3.zero;
        /// <summary>
        /// Built once in Initialize from the settings' category tags, so later edits to BelongTo or
        /// CollidesWith do not reach it; GroupIndex 0 leaves filtering to the category masks alone.
        /// </summary>
        private CollisionFilter _cameraCollisionFilter;

        private NativeArray<CameraCollisionData> _raycastOutput;

        public override void Initialize()
        {
            _cameraCollisionFilter = new CollisionFilter()
            {
                BelongsTo    = Settings.BelongTo.Value,
                CollidesWith = Settings.CollidesWith.Value,
                GroupIndex   = 0,
            };

            // One slot, reused by the job on every update; Persistent because it lives as long as
            // the extension does.
            _raycastOutput = new NativeArray<CameraCollisionData>(1, Allocator.Persistent);
            _ = CommonDOTSManager.Instance.GetMainWorld();
        }

        protected override void OnDestroy()
        {
            if (_raycastOutput.IsCreated)
                _raycastOutput.Dispose();

            base.OnDestroy();
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            Transform vehicle = VehicleActor.transform;
            Vector3 toCamera = state.RawPosition - vehicle.position;
            float distanceSqr = toCamera.sqrMagnitude;

            // Settings are in Distance in meters. Convert then square.
            float maxDist = Settings.MaxCollisionDistance.ToMeters();
            // Compared against squared lengths to avoid a square root: a 10 m maximum becomes 100,
            // so a camera 12 m away (144) is skipped without casting.
            maxDist *= maxDist;

            if (distanceSqr > maxDist)
                return;

            // The ray origin is raised along the vehicle's own up axis, so it follows the
            // vehicle's roll and pitch rather than world up.
            Vector3 targetPosition = vehicle.position + vehicle.up * Settings.TargetOffset;

            if (CheckIfPositionIsValid(state.RawPosition, targetPosition, out Vector3 hitPosition))
                return;

            float minDist = Settings.MinCollisionDistance.ToMeters();
            float minDistSqr = minDist * minDist;

            if (distanceSqr < minDistSqr)
            {
                // Too close to the vehicle: the raw position is replaced outright, putting the
                // camera minDist metres from the raised target along the original
                // vehicle-to-camera direction, and the hit point is not used.
                state.RawPosition = targetPosition + toCamera.normalized * minDist;
            }
            else
            {
                if (!Settings.CorrectYAxis)
                    hitPosition.y = state.RawPosition.y;

                // Cinemachine adds PositionCorrection to RawPosition, so this delta lands the
                // final camera on the hit point; with CorrectYAxis off the camera keeps its height
                // and only moves horizontally.
                _deltaPosition = hitPosition - state.RawPosition;
                state.PositionCorrection = _deltaPosition;
            }
        }

        private bool CheckIfPositionIsValid(Vector3 requestedCamPosition, Vector3 targetPosition, out Vector3 hitPosition)
        {
            if (DOTSSingletonHelper.TryGetSingleton<PhysicsWorldSingleton>(out PhysicsWorldSingleton physicsWorldSingleton))
            {
                PhysicsWorld physicsWorld = physicsWorldSingleton.PhysicsWorld;

                var raycastInput = new RaycastInput
                {
                    Start = targetPosition,
                    End = requestedCamPosition,
                    Filter = _cameraCollisionFilter
                };

                var job = new CameraCollisionJob
                {
                    PhysicsWorldRO = physicsWorld,
                    RaycastInputRO = raycastInput,
                    RaycastOutput = _raycastOutput,
                };

                // Run the job
                job.Run();

                // Run blocks until Execute has finished, so the slot already holds this update's
                // result.
                CameraCollisionData raycastOutput = _raycastOutput[0];
                bool posIsCorrect = !raycastOutput.HasHit;
                hitPosition = raycastOutput.HitPosition;
                return posIsCorrect;
            }
            if (Settings.Debug)
                IDrasarioLogger.LogWarning<GCU3Tags.Camera>($"[{GetType().Name}] PhysicsWorldSingleton unavailable - skipping camera collision correction.");
            hitPosition = Vector3.zero;
            // Without a physics world the requested position counts as valid, so the caller leaves
            // the camera untouched.
            return true;
        }

        public readonly struct CameraCollisionData
        {
            public readonly bool HasHit;
            public readonly Vector3 HitPosition;

            public CameraCollisionData(bool hasHit, Vector3 hitPosition)
            {
                HasHit = hasHit;
                HitPosition = hitPosition;
            }
        }

        /// <summary>
        /// The ReadOnly and WriteOnly attributes declare access to the job safety system; the
        /// output array is the caller's persistent buffer, not owned by the job.
        /// </summary>
        [BurstCompile]
        public struct CameraCollisionJob : IJob
        {
            [ReadOnly]
            public PhysicsWorld PhysicsWorldRO;
            [ReadOnly]
            public RaycastInput RaycastInputRO;
            [WriteOnly]
            public NativeArray<CameraCollisionData> RaycastOutput;

            public void Execute()
            {
                bool raycastHit = PhysicsWorldRO.CastRay(
                    RaycastInputRO,
                    out Unity.Physics.RaycastHit hit);

                // hit.Position is stored even when nothing was hit; the caller only uses it when
                // HasHit is true.
                RaycastOutput[0] = new CameraCollisionData(raycastHit, hit.Position);
            }
        }
    }
}
