/*
 * Struct copy of a NativeOscillator's abscissa range and of its amplitude and frequency at each
 * end of that range, filled field by field by Convert.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;
using Unity.Burst;


namespace Drasario.Vehicle.Legacy
{
    public struct LegacyOscillatorData
    {
        [DtdSerializeField]
        float _minAbscissa;


        [DtdSerializeField]
        float _maxAbscissa;


        [DtdSerializeField]
        float _amplitudeAtMinAbscissa;


        [DtdSerializeField]
        float _amplitudeAtMaxAbscissa;


        [DtdSerializeField]
        float _frequencyAtMinAbscissa;


        [DtdSerializeField]
        float _frequencyAtMaxAbscissa;

        /// <summary>
        /// Because this is a struct, Convert changes only the instance it is called on. Calling it
        /// on a copy leaves the original unchanged.
        /// </summary>
        internal void Convert(NativeOscillator oscillator)
        {
            _minAbscissa = oscillator.MinAbscissa;
            _maxAbscissa = oscillator.MaxAbscissa;
            _amplitudeAtMinAbscissa = oscillator.AmplitudeAtMinAbscissa;
            _amplitudeAtMaxAbscissa = oscillator.AmplitudeAtMaxAbscissa;
            _frequencyAtMinAbscissa = oscillator.FrequencyAtMinAbscissa;
            _frequencyAtMaxAbscissa = oscillator.FrequencyAtMaxAbscissa;
        }
    }
}
