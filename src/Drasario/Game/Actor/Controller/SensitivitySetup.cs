/*
 * Asset that shapes an input value by blending a minimum-sensitivity curve and a
 * maximum-sensitivity curve according to a sensitivity factor.
 */
using Drasario.Common;
using Drasario.Common.Tools;
using UnityEngine;

namespace Drasario.Game.Actor.Controller
{
    [UseVisualElements]
    public class SensitivitySetup : ScriptableObject
    {
        // Sensitivity Curves, must be assigned via ScriptableObject.
        [Tooltip("minimum sensitivity curve (when sensitivity is set to its min value)")]
        [SerializeField]
        [AnimationCurveBuilder]
        AnimationCurve _sensitivityCurveMin = new AnimationCurve();
        [Tooltip("Extreme sensitivity curve (when sensitivity is set to its max value)")]
        [SerializeField]
        [AnimationCurveBuilder]
        AnimationCurve _sensitivityCurveMax = new AnimationCurve();

        public AnimationCurve SensitivityCurveMin => _sensitivityCurveMin;
        public AnimationCurve SensitivityCurveMax => _sensitivityCurveMax;

        /// <summary>
        /// Evaluates both curves at value, then blends the results with Mathf.Lerp, which clamps
        /// sensitivity to [0, 1]. Example: if the min curve gives 0.2 and the max curve gives 0.8,
        /// sensitivity 0.5 yields 0.5 and sensitivity 1.5 yields 0.8.
        /// </summary>
        public float ApplySensitivity(float value, float sensitivity)
        {
            return Mathf.Lerp(_sensitivityCurveMin.Evaluate(value), _sensitivityCurveMax.Evaluate(value), sensitivity);
        }
    }
}
