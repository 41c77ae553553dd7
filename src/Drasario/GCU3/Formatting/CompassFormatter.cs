/*
 * Formats a heading in degrees as one of eight compass labels. It uses the inspector labels only
 * when exactly eight are set, and the built-in N to NW set otherwise.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Formatting
{
    [Serializable]
    public sealed class CompassFormatter : IFloatFormatter
    {
        private static readonly string[] DEFAULT_LABELS = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        [SerializeField, Tooltip("8 labels clockwise from north. Empty uses N, NE, E, SE, S, SW, W, NW.")]
        private string[] _labels = Array.Empty<string>();

        public override void FormatValue(float value, ref string formattedString)
        {
            var labels = _labels != null && _labels.Length == 8 ? _labels : DEFAULT_LABELS;
            // Adding 22.5 centres each 45-degree sector on its direction, and Repeat wraps
            // negative values. Example: 350 becomes 12.5, giving octant 0 (N); 100 becomes 122.5,
            // giving octant 2 (E).
            var octant = Mathf.FloorToInt(Mathf.Repeat(value + 22.5f, 360f) / 45f) & 7;
            formattedString = labels[octant];
        }
    }
}
