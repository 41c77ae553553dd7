using Drasario.Common;
using System;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    [Serializable]
    public class CameraFreeRoamIntentAttenuation
    {
        public enum AttenuationFormula
        {
            Pow,
            Linear,
        }

        /// <summary>
        /// This is the grip distance over which we'll start the attenuation (meters).
        /// </summary>
        [SerializeField, HideInInspector]
        private float _attenuationStartingDistance = 10f;
        [FieldTooltip("This is the grip distance over which we'll start the attenuation (meters).")]
        public float AttenuationStartingDistance {
            get => _attenuationStartingDistance;
            // The setter clamps the value to at least 0.01, which keeps the value that Attenuate
            // compares against positive.
            set => _attenuationStartingDistance = Mathf.Max(0.01f, value);
        }

        /// <summary>
        /// This affects how attenuated distance is computed. Intent is then affected as if the grip distance were
        /// the attenuated one in the first place.
        /// Pow : overshooting distance will be powered by Parameter.
        /// Linear : overshooting distance will be multiplied by Parameter.
        /// </summary>
        [SerializeField, HideInInspector]
        private AttenuationFormula _attenuationFormula = AttenuationFormula.Pow;
        [FieldTooltip("This affects how attenuated distance is computed. Intent is then affected as if the grip distance were the attenuated one in the first place.\n" +
                       "Pow : overshooting distance will be powered by Parameter.\n" +
                       "Linear : overshooting distance will be multiplied by Parameter.")]
        public AttenuationFormula Formula {
            get => _attenuationFormula;
            set => _attenuationFormula = value;
        }

        /// <summary>
        /// Parameter used depending on the Formula. Typically set parameter &lt; 1 to have an attenuation.
        /// Formula tooltips for more info.
        /// </summary>
        [SerializeField, HideInInspector]
        private float _formulaParameter = 0.4f;
        [FieldTooltip("Parameter used depending on the Formula. Typically set parameter < 1 to have an attenuation. See Formula tooltip for more intel.")]
        public float FormulaParameter {
            get => _formulaParameter;
            set => _formulaParameter = value;
        }

        /// <summary>
        /// Scales the intent velocity by attenuatedDistance / gripDistance once gripDistance goes
        /// beyond the starting distance. Example, Linear with start 10, parameter 0.4 and grip 20:
        /// attenuated = 10 + 10*0.4 = 14, so the factor is 0.7.
        /// </summary>
        public Vector3 Attenuate (Vector3 intentVelocity, float gripDistance)
        {
            if (gripDistance > AttenuationStartingDistance)
            {
                var overshootDistance = gripDistance - AttenuationStartingDistance;
                var attenuatedDistance = gripDistance;
                switch (Formula)
                {
                    case AttenuationFormula.Pow:
                        // With Pow, an overshoot below 1 grows when the parameter is under 1; for
                        // example 0.25^0.4 ≈ 0.57. The clamp below caps the factor at 1.
                        attenuatedDistance = AttenuationStartingDistance + Mathf.Pow(overshootDistance, FormulaParameter);
                        break;

                    case AttenuationFormula.Linear:
                        attenuatedDistance = AttenuationStartingDistance + overshootDistance * FormulaParameter;
                        break;
                }

                // Clamp01 keeps the result from speeding up or reversing the intent when a
                // parameter of 1 or more pushes the ratio above 1. gripDistance is positive here
                // because it exceeds the clamped start.
                var attenuationFactor = Mathf.Clamp01(attenuatedDistance / gripDistance);

                return intentVelocity * attenuationFactor;
            }

            return intentVelocity;
        }
    }
}
