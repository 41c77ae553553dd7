/*
 * Unity attribute, allowed once per field and inherited, that records a float minimum and maximum
 * exposed through read-only properties.
 */
using System;
using UnityEngine;

namespace Drasario.Core
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class MinMaxAttribute : PropertyAttribute
    {
        private float _min;
        /// <summary>
        /// The constructor always overwrites this default of 1.
        /// </summary>
        private float _max         = 1;

        public float Min => _min;
        public float Max => _max;

        public MinMaxAttribute(float min, float max)
        {
            _min = min;
            _max = max;
        }
    }
}
