/*
 * Turns a gear value into a display label. Negative values show the reverse label and zero shows
 * the neutral label. Whole numbers below 10 come from a static label table, and any other value
 * falls back to ToString.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Formatting
{
    [Serializable]
    public sealed class GearRatioFormatter : IFloatFormatter
    {
        public string ReverseLabel => _reverseLabel;
        public string NeutralLabel => _neutralLabel;
        
        private static readonly string[] GEAR_LABELS = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        
        [SerializeField, Tooltip("Label when the value is negative.")]
        private string _reverseLabel = "R";

        [SerializeField, Tooltip("Label when the value is 0")]
        private string _neutralLabel = "N";
        
        public override void FormatValue(float value, ref string formattedString)
        {
            if (value < 0)
            {
                formattedString = _reverseLabel;
                return;
            }

            if (value == 0)
            {
                formattedString = _neutralLabel;
                return;
            }

            var floored = (int)value;

            // Reusing the static strings avoids allocating a new string for common gears. Example:
            // 3.0 gives "3", while 2.5 or 12 go through value.ToString().
            formattedString = floored == value && floored < GEAR_LABELS.Length ? GEAR_LABELS[floored] : value.ToString();
        }
    }
}
