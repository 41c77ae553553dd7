/*
 * Tuning for the cockpit camera's head-look, stored as a ScriptableObject asset. It holds ranges
 * for the composer aim point, curves that map distance from the default point to rotation and
 * return speeds, and the delay before recentring. The values are exposed through read-only
 * properties that the cockpit module reads each frame.
 */
using UnityEngine;

namespace Drasario.GCU3.Camera
{
    public sealed class CockpitRacingCameraModuleSettings : ScriptableObject
    {
        #region Fields
        [Header("Head Rotation")]
        [SerializeField, Tooltip("The range to lift up/down the head.")] private Vector2 _pitchRange = new(-1.5f, 2);
        [SerializeField, Tooltip("The range to rotate left/right the head.")] private Vector2 _yawRange = new(-1.5f, 2);
        /// <summary>
        /// Sampled with the Manhattan distance from the default point and multiplied by frame time,
        /// so its value acts as a rate per second.
        /// </summary>
        [SerializeField, Tooltip("The speed of the rotation in function of the distance to center.")] private AnimationCurve _speedRotationFromCenterAnimationCurve;

        [Header("Return to center view")]
        [SerializeField, Tooltip("The amount of time we engage the return to center after the player didn't move the camera.")] private float _returnToCenterAfterNoInputTimer = 1f;
        [SerializeField, Tooltip("The speed of the return to center view in function of the distance to center.")] private AnimationCurve _returnToCenterSpeedAnimationCurve;
        /// <summary>
        /// The defaults are also the centre used to measure distance and the target of recentring.
        /// </summary>
        [SerializeField, Tooltip("Default Screen Y value")] private float _defaultPitch = 0.5f;
        [SerializeField, Tooltip("Default Screen X value.")] private float _defaultYaw = 0.5f;
        #endregion

        #region Properties
        public Vector2 PitchRange => _pitchRange;

        public Vector2 YawRange => _yawRange;

        public float ReturnToCenterAfterNoInputTimer => _returnToCenterAfterNoInputTimer;

        public float DefaultPitch => _defaultPitch;

        public float DefaultYaw => _defaultYaw;

        public AnimationCurve SpeedRotationFromCenterAnimationCurve => _speedRotationFromCenterAnimationCurve;

        public AnimationCurve ReturnToCenterSpeedAnimationCurve => _returnToCenterSpeedAnimationCurve;
        #endregion
    }
}
