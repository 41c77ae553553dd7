/*
 * Maps a value to a color between two endpoints. Mathf.InverseLerp gives a clamped 0 to 1 factor,
 * so over 0 to 10 a value of 2.5 yields 0.25 and 20 yields the max color. Equal bounds yield the
 * min color.
 */
using System;
using UnityEngine;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Utility class to interpolate between two Color objects over a value interval.
    /// </summary>
    [Serializable]
    public class IntervalColorLerper
    {
        [SerializeField] private float _intervalMinValue = 0f;
        [SerializeField] private Color _colorAtMinValue = Color.white;

        [SerializeField] private float _intervalMaxValue = 1f;
        [SerializeField] private Color _colorAtMaxValue = Color.white;

        //-------------------------------------------------------------------------------------------------
        public Color ComputeIntervalLerpValue(float value)
        {
            float t = Mathf.InverseLerp(_intervalMinValue, _intervalMaxValue, value);
            return Color.Lerp(_colorAtMinValue, _colorAtMaxValue, t);
        }
    }
}
