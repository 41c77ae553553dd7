/*
 * Asset holding per-device force feedback shaping that ApplySpecificForceFeedbackSettings reads.
 * It stores a type name compared against the device's runtime type string, a flag choosing
 * filtered over raw constant force, and three curves remapping force magnitudes.
 */
using UnityEngine;

namespace Drasario.Racing.Game
{
    public sealed class SpecificForceFeedbackSettings : ScriptableObject
    {
        [SerializeField] private string _wheelTypeName = string.Empty;

        [SerializeField] private bool _useFilteredConstantForce;

        /// <summary>
        /// Curves are evaluated at the absolute force and the sign is reapplied afterwards, so keys
        /// are only needed from 0 upward. The default is an identity line up to 10000, the clamp
        /// limit applied after remapping.
        /// </summary>
        [SerializeField] private AnimationCurve _constantForceAnimationCurve = new AnimationCurve(
            new Keyframe(0.0f, 0.0f, 1f, 1f),
            new Keyframe(10000f, 10000f, 1f, 1f));

        [SerializeField] private AnimationCurve _frictionForceAnimationCurve = new AnimationCurve(
            new Keyframe(0.0f, 0.0f, 1f, 1f),
            new Keyframe(10000f, 10000f, 1f, 1f));

        [SerializeField] private AnimationCurve _springForceAnimationCurve = new AnimationCurve(
            new Keyframe(0.0f, 0.0f, 1f, 1f),
            new Keyframe(10000f, 10000f, 1f, 1f));

        public string WheelTypeName => _wheelTypeName;

        public bool UseFilteredConstantForce => _useFilteredConstantForce;

        public AnimationCurve ConstantForceAnimationCurve => _constantForceAnimationCurve;

        public AnimationCurve FrictionForceAnimationCurve => _frictionForceAnimationCurve;

        public AnimationCurve SpringForceAnimationCurve => _springForceAnimationCurve;
    }
}
