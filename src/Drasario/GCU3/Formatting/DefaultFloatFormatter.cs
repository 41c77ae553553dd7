/*
 * Formats a float multiplied by a factor, with a fixed number of decimals and optional left zero
 * padding. When the caller's existing string already has the expected length, NoAllocStringHelper
 * rewrites it in place. Otherwise a new string is built with a cached F format.
 */
using System;
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.GCU3.Formatting
{
    [Serializable]
    public class DefaultFloatFormatter : IFloatFormatter
    {
        [SerializeField, Tooltip("Factor by which the value will be multipled before display")]
        private float _factor = 1f;
        [SerializeField, Tooltip("How many decimals needs to be displayed after the comma")]
        private int _decimalsCount;
        [SerializeField, Tooltip("Minimum number of digits, zeros will be padded before the value if necessary. Leave -1 to ignore this setting.")]
        private int _minimumDigitsCount = -1;
        
        private string _format;
        
        public float Factor => _factor;
        
        public int DecimalsCount => _decimalsCount;

        public int MinimumDigitsCount => _minimumDigitsCount;

        public override void FormatValue(float value, ref string formattedString)
        {
            value *= _factor;
            // Expected length is the integer digits of the truncated value, plus the decimals and
            // one separator when decimals are used, raised to the minimum digit count. Example:
            // 12.345 with 2 decimals gives 2 + 3 = 5, matching "12.35".
            var length = Math.Max(NoAllocStringHelper.ComputeNbDigits((int)value) + (_decimalsCount > 0 ? _decimalsCount + 1 : 0), _minimumDigitsCount);

            if (formattedString != null && length == formattedString.Length)
            {
                NoAllocStringHelper.FormatNumber(ref formattedString, value, _decimalsCount);
                return;
            }
            
            if (_format == null)
            {
                // Built once and cached, so changing _decimalsCount after the first call does not
                // change the format.
                _format = $"F{_decimalsCount}";
            }

            formattedString = value.ToString(_format);
            
            // A value of -1 or 0 disables padding. PadLeft counts the whole string, decimals and
            // separator included.
            if (_minimumDigitsCount > 0)
            {
                formattedString = formattedString.PadLeft(_minimumDigitsCount, '0');
            }
        }
    }
}
