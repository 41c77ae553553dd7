/*
 * Holds serialized limits for the DOTS wall collision extension: the camera-to-vehicle distance
 * band within which collisions are handled, whether the camera's height is corrected, the height
 * of the ray origin and the collision filter categories, all read-only through properties.
 */
using Drasario.Core;
using Drasario.Common;
using Drasario.Racing.Camera;
using Unity.Physics.Authoring;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    [UseVisualElements]
    public class CameraWallCollisionsComponentSettings : IRacingCameraComponentSettings
    {
        /// <summary>
        /// Below this distance the extension ignores the hit point and places the camera exactly
        /// this far from the raised ray origin.
        /// </summary>
        [SerializeField]
        [Tooltip("Min distance between camera and target at which the collision will be considered")]
        private Distance _minCollisionDistance = Distance.FromMeters(1.0f);
        /// <summary>
        /// Beyond this distance from the vehicle no ray is cast at all.
        /// </summary>
        [SerializeField]
        [Tooltip("Max distance between camera and target at which the collision will be considered")]
        private Distance _maxCollisionDistance = Distance.FromMeters(10.0f);
        [SerializeField]
        [Tooltip("Should the camera move along the Y-axis when a collision occurs.")]
        private bool _correctYAxis = true;
        /// <summary>
        /// Height in metres along the vehicle's up axis of the raycast start point above the
        /// vehicle position.
        /// </summary>
        [SerializeField]
        private float _targetOffset = 0.5f;
        /// <summary>
        /// Read once, when the extension builds its collision filter in Initialize.
        /// </summary>
        [SerializeField]
        [Tooltip("The list of physical tags we check for collision from.")]
        private PhysicsCategoryTags _belongTo;
        [SerializeField]
        [Tooltip("The list of physical tags we check for collision with.")]
        private PhysicsCategoryTags _collidesWith;

        public Distance MinCollisionDistance => _minCollisionDistance;
        public Distance MaxCollisionDistance => _maxCollisionDistance;
        public bool CorrectYAxis => _correctYAxis;
        public float TargetOffset => _targetOffset;
        public PhysicsCategoryTags BelongTo => _belongTo;
        public PhysicsCategoryTags CollidesWith => _collidesWith;

        /// <summary>
        /// Returns null, so no IRacingCameraComponent comes from these settings.
        /// </summary>
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }
    }
}
