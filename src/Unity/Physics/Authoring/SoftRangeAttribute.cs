/*
 * Property attribute that holds two ranges for one field: a fixed slider range and a text-field
 * range. The text-field range starts equal to the slider range but can be changed later through
 * its setters.
 */
using UnityEngine;

namespace Unity.Physics.Authoring
{
    sealed class SoftRangeAttribute : PropertyAttribute
    {
        public float TextFieldMin { get; set; }
        public float TextFieldMax { get; set; }
        public readonly float SliderMin;
        public readonly float SliderMax;

        public SoftRangeAttribute(float min, float max)
        {
            SliderMin = TextFieldMin = min;
            SliderMax = TextFieldMax = max;
        }
    }
}
