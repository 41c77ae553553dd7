/*
 * Holds five turbo compressor values: low and high pressure coefficients, and three transition
 * times between normal, high and low pressure. They are exposed through read-only properties and
 * filled by Convert from a TurboCompressorData.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;


namespace Drasario.Vehicle.Legacy
{
    public class LegacyTurboCompressorData : IData
    {
        [DtdSerializeField]
        float _lowPressureCoefficient;


        [DtdSerializeField]
        float _highPressureCoefficient;


        /// <summary>
        /// Each of the three times is named after the pressure transition it covers: normal to
        /// high, high to low, and low to normal.
        /// </summary>
        [DtdSerializeField]
        float _normalToHighPressureTime;


        [DtdSerializeField]
        float _highToLowPressureTime;


        [DtdSerializeField]
        float _lowToNormalPressureTime;

        public float LowPressureCoefficient
        {
            get
            {
                return _lowPressureCoefficient;
            }
        }


        public float HighPressureCoefficient
        {
            get
            {
                return _highPressureCoefficient;
            }
        }


        public float NormalToHighPressureTime
        {
            get
            {
                return _normalToHighPressureTime;
            }
        }


        public float HighToLowPressureTime
        {
            get
            {
                return _highToLowPressureTime;
            }
        }


        public float LowToNormalPressureTime
        {
            get
            {
                return _lowToNormalPressureTime;
            }
        }

        /// <summary>
        /// Overwrites all five fields, so no value from an earlier conversion survives. No
        /// assignment reads another field, so their order has no effect.
        /// </summary>
        internal void Convert(TurboCompressorData turboCompressorData)
        {
            _lowPressureCoefficient = turboCompressorData.LowPressureCoefficient;
            _highPressureCoefficient = turboCompressorData.HighPressureCoefficient;
            _normalToHighPressureTime = turboCompressorData.NormalToHighPressureTime;
            _highToLowPressureTime = turboCompressorData.HighToLowPressureTime;
            _lowToNormalPressureTime = turboCompressorData.LowToNormalPressureTime;
        }
    }
}
