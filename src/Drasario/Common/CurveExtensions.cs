/*
 * Finds the smallest or largest keyframe value of an AnimationCurve; only values at keys count,
 * not the curve between them.
 */
using UnityEngine;

namespace Drasario.Common
{
    public static class CurveExtensions
    {
        public static float GetMinValue(this AnimationCurve curve)
        {
            // With no keys this float.MaxValue is returned.
            float value = float.MaxValue;
            foreach (var key in curve.keys)
            {
                value = Mathf.Min(value, key.value);
            }
            return value;
        }

        public static float GetMaxValue(this AnimationCurve curve)
        {
            // With no keys this stays float.MinValue, the most negative float.
            float value = float.MinValue;
            foreach (var key in curve.keys)
            {
                value = Mathf.Max(value, key.value);
            }
            return value;
        }
    }
}
