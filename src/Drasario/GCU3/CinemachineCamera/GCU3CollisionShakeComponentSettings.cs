/*
 * Serialized tuning for the collision shake extension, grouped into collision filtering, HUD shake
 * and camera noise, each value exposed through a read-only property; CreateRacingCameraComponent
 * returns null.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Camera;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    [UseVisualElements]
    public sealed class GCU3CollisionShakeComponentSettings : IRacingCameraComponentSettings
    {
        [Header("Collision")]
        [SerializeField]
        private CollisionType _collisionType;
        [SerializeField]
        private Speed _normalCollisionVelocity; 
        [SerializeField]
        private Speed _tangentialCollisionVelocity;
        [SerializeField]
        private bool _collideWithDynamics = true;
        [SerializeField]
        private bool _collideWithWalls = true;

        [Header("UI")]
        [SerializeField]
        private bool _shakeUI = true;
        [SerializeField]
        private float _uiAmplitude = 10;
        [SerializeField]
        private float _uiDuration = 0.3f;
        [SerializeField]
        private AnimationCurve _intensityCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);

        [Header("Camera")]
        [SerializeField]
        private bool _shakeCamera = true;
        [SerializeField]
        private float _cameraFrequencyGain = 0.3f;
        [SerializeField]
        private float _cameraAmplitudeGain = 0.3f;
        [SerializeField]
        private float _cameraShakeDuration = 0.3f;

        [SerializeField]
        private NoiseSettings _cameraNoiseProfile;

        public CollisionType CollisionType => _collisionType;
        public Speed NormalCollisionVelocity => _normalCollisionVelocity;
        public Speed TangentialCollisionVelocity => _tangentialCollisionVelocity;
        public bool CollideWithDynamics => _collideWithDynamics;
        public bool CollideWithWalls => _collideWithWalls;

        public bool ShakeUI => _shakeUI;
        public float UIAmplitude => _uiAmplitude;
        public float UIDuration => _uiDuration;
        public AnimationCurve UIIntensityCurve => _intensityCurve;
        public bool ShakeCamera => _shakeCamera;
        public float CameraFrequencyGain => _cameraFrequencyGain;
        public float CameraAmplitudeGain => _cameraAmplitudeGain;
        public float CameraShakeDuration => _cameraShakeDuration;
        public NoiseSettings CameraNoiseProfile => _cameraNoiseProfile;

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }
    }
}
