/*
 * Holds serialized settings for environment-based camera collision: a target offset, a minimum
 * distance from the environment, smoothing frame count, damper force and physics category filters,
 * each with a default and exposed through a read-only property.
 */
using Drasario.Common;
using Drasario.Racing.Camera;
using Unity.Physics.Authoring;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    [UseVisualElements]
    public class CameraEnvironementCollisionComponentSettings : IRacingCameraComponentSettings
    {
        [SerializeField]
        [Tooltip("The up offset to apply to the look at and the down offset to apply to the camera when raycasting. Can be changed at runtime for testing.")]
        private Vector3 _targetOffset = new Vector3(0.0f, 0.5f, 0.0f);
        [SerializeField]
        [Tooltip("The minimum distance from the environment the camera should be at.")]
        private float _minDistanceFromEnvironment = 2.0f;
        [SerializeField]
        [Tooltip("The number of frame on which the camera position is smoothed. Can be changed at runtime for testing.")]
        private int _smoothFrameCount = 5;
        [SerializeField]
        [Tooltip("The damper forced used to smooth camera movement form one position to another. Can be changed at runtime for testing.")]
        private float _damperForce = 0.5f;
        [SerializeField]
        [Tooltip("The list of physical tags we check for collision from. Can't be changed at runtime")]
        private PhysicsCategoryTags _belongTo;
        [SerializeField]
        [Tooltip("The list of physical tags we check for collision with. Can't be changed at runtime.")]
        private PhysicsCategoryTags _collidesWith;

        /// <summary>
        /// Getter-only properties, so code reading these settings cannot change them; values come
        /// from the serialized fields.
        /// </summary>
        public Vector3 TargetOffset => _targetOffset;
        public float MinDistanceFromEnvironment => _minDistanceFromEnvironment;
        public int SmoothFrameCount => _smoothFrameCount;
        public float DamperForce => _damperForce;
        public PhysicsCategoryTags BelongTo => _belongTo;
        public PhysicsCategoryTags CollidesWith => _collidesWith;

        /// <summary>
        /// Returns null, so no IRacingCameraComponent is created from these settings.
        /// </summary>
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }
    }
}
