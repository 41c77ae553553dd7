/*
 * Builds the minimap's view and projection matrices each update from the displayed vehicle's speed
 * and pose, and writes them into the command buffer. Initialize must run first: it stores the
 * actor and the minimap mode, looks up the dynamics module and takes the aspect ratio from the
 * minimap's render texture. Speed becomes a 0–1 factor that blends camera distance, elevation
 * angle and forward offset between the low-speed and high-speed settings, so the camera sits
 * farther back and lower as the vehicle speeds up.
 */
using UnityEngine;
using UnityEngine.Rendering;

using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.MiniMap
{
    public class MiniMapCamera : IMiniMapComponent
    {
        [SerializeField]
        private float _highSpeedVelocityKmph = 100f;
        [SerializeField, Range(1, 16)]
        private float _speedFactorPower = 1f;

        [SerializeField]
        private float _distanceLowSpeed = 200f;
        [SerializeField]
        private float _distanceHighSpeed = 300f;

        [SerializeField, Range(0.01f, 89.9f)]
        private float _angleLowSpeed = 75;
        [SerializeField, Range(0.01f, 89.9f)]
        private float _angleHighSpeed = 45;

        [SerializeField]
        private float _offsetLowSpeed = -50;
        [SerializeField]
        private float _offsetHighSpeed = -100;

        [SerializeField, Range(1, 90)]
        private float _fieldOfView = 45;
        [SerializeField]
        private float _nearPlane = 0.1f;
        [SerializeField]
        private float _farPlane = 1000f;

        private float _aspectRatio = 1f;
        private Vector3 _lastCameraPosition = Vector3.zero;

        private IVehicleActor _actor = null;
        private IVehicleActorDynamicsModule _dynamicsModule = null;
        private MiniMapRenderer.MiniMapMode _mode = MiniMapRenderer.MiniMapMode.ThreeDimension;

        public override void Initialize(MiniMapRenderer miniMap)
        {
            _actor = miniMap.DisplayedActor;
            _mode = miniMap.Mode;

            if (!_actor.TryGetFirstModule(out _dynamicsModule))
            {
                Common.Logger.LogError(GetType().Name, "Could not find a dynamics module on this actor, the Minimap won't work correctly.");
            }

            SetTargetTexture(miniMap.RenderTexture);
        }

        public override void Release()
        {
            _actor = null;
        }

        public void SetTargetTexture(RenderTexture targetTexture)
        {
            if (targetTexture == null)
            {
                return;
            }

            // Aspect is width over height, for example 512x256 gives 2. A null texture keeps the
            // previous value, which starts at 1.
            _aspectRatio = (float)targetTexture.width / (float)targetTexture.height;
        }

        public override void UpdateComponent(CommandBuffer buffer)
        {
            // When Initialize found no dynamics module, the matrices are never set. Speed itself
            // is read from the actor's data module.
            if (_dynamicsModule == null)
            {
                return;
            }

            float speedFactor = Mathf.Clamp01(_actor.DataModule.Speed.ToKmh() / _highSpeedVelocityKmph);
            // This eases the factor. At 50 km/h with a 100 km/h high speed, the factor is 0.5; a
            // power of 2 gives 1 - 0.5² = 0.75. A power of 1 keeps it linear, and higher powers
            // reach the high-speed settings sooner.
            speedFactor = 1f - Mathf.Pow(1f - speedFactor, _speedFactorPower);

            float distance = Mathf.Lerp(_distanceLowSpeed, _distanceHighSpeed, speedFactor);
            float angle = Mathf.Lerp(_angleLowSpeed, _angleHighSpeed, speedFactor) * Mathf.Deg2Rad;
            float offset = Mathf.Lerp(_offsetLowSpeed, _offsetHighSpeed, speedFactor);

            Transform vehicleActorTransform = _actor.transform;
            Vector3 vehiclePosition = vehicleActorTransform.position;
            Vector3 vehicleForward = vehicleActorTransform.forward;

            if (_mode != MiniMapRenderer.MiniMapMode.ThreeDimension)
            {
                // Outside 3D mode, height is squashed to almost zero and the forward vector is
                // flattened to the horizontal. Camera placement then ignores terrain height and
                // vehicle pitch.
                vehiclePosition.y *= 0.0001f;

                vehicleForward.y = 0f;
                vehicleForward.Normalize();
            }

            // At factor 0: y = 200·sin75° ≈ 193.2 and z = -50 + 200·cos75° ≈ 1.8. The camera ends
            // up 193.2 above the vehicle and 1.8 behind it, looking at a point 50 ahead, because
            // the offset is negated.
            Vector3 relativeCamPosition = new Vector3(0f, distance * Mathf.Sin(angle), offset + distance * Mathf.Cos(angle));
            Vector3 camPosition = vehiclePosition + relativeCamPosition.y * Vector3.up + vehicleForward * -relativeCamPosition.z;
            Vector3 camTarget = vehiclePosition + vehicleForward * -offset;

            _lastCameraPosition = camPosition;

            // The inverse of the camera's TRS gives world-to-view. The -1 Z scale flips to the
            // convention Matrix4x4.Perspective expects, in which the view looks down -Z.
            Matrix4x4 viewMatrix = Matrix4x4.TRS(camPosition, Quaternion.LookRotation(camTarget - camPosition), new Vector3(1f, 1f, -1f)).inverse;
            Matrix4x4 projMatrix = Matrix4x4.Perspective(_fieldOfView, _aspectRatio, _nearPlane, _farPlane);

            buffer.SetViewProjectionMatrices(viewMatrix, projMatrix);
        }
    }
}
