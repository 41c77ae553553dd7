/*
 * Extends ValueComparisonSwitcher's greater, lesser and equal callbacks by recoloring a
 * TextMeshPro label from a color array after the base behavior runs.
 */
using UnityEngine;
using Drasario.Core;
using TMPro;

namespace Drasario.CoreUI
{
    public class ValueComparisonTextColorSwitcher : ValueComparisonSwitcher
    {

        /// <summary>
        /// Holds one color per CompareResult member, sized from the enum's member count. The switch
        /// methods read fixed positions: 0 for greater, 1 for lesser and 2 for equal.
        /// </summary>
        [EnumArray(typeof(CompareResult))]
        [SerializeField]
        private Color[] _colors = new Color[System.Enum.GetValues(typeof(CompareResult)).Length];

        [SerializeField]
        private TextMeshProUGUI _text = default;

        protected override void SwitchToGreater(float value)
        {
            base.SwitchToGreater(value);

            // When no text is assigned, recoloring is skipped, but the base call has already run.
            if (_text)
            {
                _text.color = _colors[0];
            }
            
        }

        protected override void SwitchToLesser(float value)
        {
            base.SwitchToLesser(value);

            if (_text)
            {
                _text.color = _colors[1];
            }
            
        }

        protected override void SwitchToEquals(float value)
        {
            base.SwitchToEquals(value);

            if (_text)
            {
                _text.color = _colors[2];
            }
            
        }
    }
}
