/*
 * Holds an inspector-set minimum and maximum and rolls a random pattern length between them.
 * PatternLength reads 0 until CreatePatternLength is called, and each call rolls a new value.
 */
using System;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Traffic
{
    [Serializable]
    public sealed class TrafficCarPattern
    {
        [SerializeField]
        private float _patternLengthMin = 5.0f;

        [SerializeField]
        private float _patternLengthMax = 15.0f;

        private float _currentPatternLength = 0.0f;

        public float PatternLength => _currentPatternLength;

        public void CreatePatternLength()
        {
            // The float overload of Random.Range includes both bounds, so the defaults give a
            // length from 5 to 15.
            _currentPatternLength = UnityEngine.Random.Range(_patternLengthMin, _patternLengthMax);
        }
    }
}
