/*
 * Holds the settings for one vibration that depends on speed and surface, and turns a reference
 * speed into an amplitude and a pitch. IsValid decides whether the vibration applies for a given
 * speed and physics material GUID. ComputeAmplitude and ComputePitch each map the speed onto a 0–1
 * ratio between MinSpeed and MaxSpeed, multiply an optional curve value by a value interpolated
 * between a min and a max, and return 0 outside the speed range. None of these calls changes
 * state, so they can be made in any order.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Inputs;
using Drasario.Physics;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Serializable, so Unity stores these private fields with whatever owns them and edits them in
    /// the inspector.
    /// </summary>
    [Serializable, UseVisualElements]
    public class CarVibrationParameters
    {
        [SerializeField] private VibrationData _vibrationData;
        [SerializeField] private float _minSpeed;
        /// <summary>
        /// Upper bound of the speed window. It is used by both IsValid and the ratio, in the same
        /// unit as the speedRef values passed in.
        /// </summary>
        [SerializeField] private float _maxSpeed = 400;
        [SerializeField] private float _minAmplitude = 1;
        /// <summary>
        /// Amplitude scale reached at ratio 1; _minAmplitude is the scale at ratio 0.
        /// </summary>
        [SerializeField] private float _maxAmplitude = 1;
        [SerializeField, Tooltip("Amplitude [s.o.] with respect to speed ratio between 0 (corresponding to min speed) and 1 (corresponding to max speed). Empty curve corresponds to the curve constant equal to 1.")]
        private AnimationCurve _curveAmplitude = new AnimationCurve();
        [SerializeField] private float _minPitch = 1;
        /// <summary>
        /// Pitch scale at ratio 1; _minPitch is the scale at ratio 0.
        /// </summary>
        [SerializeField] private float _maxPitch = 1;
        [SerializeField, Tooltip("Pitch [s.o.] with respect to speed ratio between 0 (corresponding to min speed) and 1 (corresponding to max speed). Empty curve corresponds to the curve constant equal to 1.")]
        private AnimationCurve _curvePitch = new AnimationCurve();
        [SerializeField, Tooltip("List of materials on which this vibration applies. If this list is empty, it applies to all materials.")]
        private List<PhysicsMaterialExtraInfosReference> _physicsMaterialExtraInfos;
        
        //====================================
        
        #region Gets / Sets

        public VibrationData VibrationData => _vibrationData;
        public float MinSpeed => _minSpeed;
        public float MaxSpeed => _maxSpeed;
        public float MinAmplitude => _minAmplitude;
        public float MaxAmplitude => _maxAmplitude;
        public float MinPitch => _minPitch;
        public float MaxPitch => _maxPitch;

        #endregion
        
        //====================================

        public bool IsValid(float speedRef, Guid physicsMaterialGUID)
        {
            // A zero or negative bound turns the speed check off. Otherwise speedRef must lie in
            // [min, max) with the max excluded. For example, with min 20 and max 400, 399.9 passes
            // and 400 fails.
            if ((_minSpeed <= 0 || _maxSpeed <= 0 || (speedRef >= _minSpeed && speedRef < _maxSpeed)))
            {
                var iCount = _physicsMaterialExtraInfos.Count;
                // No specific materials in input: this basically means the vibration applies to all materials
                if (iCount == 0)
                {
                    return true;
                }
                for (int i = 0; i < iCount; i++)
                {
                    // A match on any one entry is enough; duplicate entries make no difference.
                    if (_physicsMaterialExtraInfos[i].MaterialGuid == physicsMaterialGUID)
                    {
                        return true;
                    }
                }
            }
            
            // Reached when the speed is outside the window or no listed material has this GUID.
            return false;
        }
        
        /// <summary>
        /// Returns the curve value times the interpolated amplitude for the speed's ratio, or 0
        /// outside [MinSpeed, MaxSpeed].
        /// </summary>
        public float ComputeAmplitude(float speedRef)
        {
            // Both bounds are inclusive here, and non-positive bounds get no special treatment,
            // unlike in IsValid. With min 0, a negative speed returns 0.
            if (speedRef < MinSpeed || speedRef > MaxSpeed)
            {
                return 0;
            }
            
            float ratio = ComputeRatioFromSpeed(speedRef);
            
            float s31 = 1;
            // A null or keyless curve counts as the constant 1, so the result is just the
            // interpolated amplitude.
            if (_curveAmplitude != null && _curveAmplitude.length > 0)
            {
                s31 = _curveAmplitude.Evaluate(ratio);
            }
            
            // Ratio 0 gives MinAmplitude and ratio 1 gives MaxAmplitude. For example, with speeds
            // 0–400, a speed of 100 gives ratio 0.25, and amplitudes 1 and 3 give 1.5.
            float s32 = LerpInterval.Lerp(ratio, 0, 1, MinAmplitude, MaxAmplitude);

            return s31 * s32;
        }

        /// <summary>
        /// Same steps as ComputeAmplitude, using the pitch curve and the pitch bounds.
        /// </summary>
        public float ComputePitch(float speedRef)
        {
            if (speedRef < MinSpeed || speedRef > MaxSpeed)
            {
                return 0;
            }
            
            float ratio = ComputeRatioFromSpeed(speedRef);
            
            float s41 = 1;
            if (_curvePitch != null && _curvePitch.length > 0)
            {
                s41 = _curvePitch.Evaluate(ratio);
            }
            
            // With the default min and max pitch of 1, this factor stays 1 and only the curve
            // shapes the pitch.
            float s42 = LerpInterval.Lerp(ratio, 0, 1, MinPitch, MaxPitch);

            return s41 * s42;
        }

        /// <summary>
        /// Shared by both Compute methods: MinSpeed maps to 0 and MaxSpeed maps to 1.
        /// </summary>
        private float ComputeRatioFromSpeed(float speedRef)
        {
            return LerpInterval.Lerp(speedRef, MinSpeed, MaxSpeed, 0, 1);
        }
    }
}
