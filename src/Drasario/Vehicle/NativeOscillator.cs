/*
 * Sine oscillator whose amplitude and frequency are each blended by Utils.ClampedIntervalLerp
 * between values set at a minimum and a maximum abscissa. The six DtdSerializeField fields are
 * configuration, saved in binary or text form. _elapsedTime is runtime state with its own
 * serialize pair. The expected order is Start to reset the clock, UpdateState each step, then
 * GetValue to sample. Sequential layout keeps the fields in declaration order in memory.
 */
using Drasario.Common;
using Drasario.Serialization;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Drasario.Vehicle
{
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeOscillator
    {
        [DtdSerializeField]
        private float _minAbscissa;
        [DtdSerializeField]
        private float _maxAbscissa;
        [DtdSerializeField]
        private float _amplitudeAtMinAbscissa;
        [DtdSerializeField]
        private float _amplitudeAtMaxAbscissa;
        [DtdSerializeField]
        private float _frequencyAtMinAbscissa;
        [DtdSerializeField]
        private float _frequencyAtMaxAbscissa;

        /// <summary>
        /// Runtime clock, not part of the description. Only the Variables and Debug methods write
        /// it.
        /// </summary>
        private float _elapsedTime;

        /// <summary>
        /// The default covers abscissa 0 to maxAbscissa with zero amplitudes and frequencies, so
        /// GetValue returns 0 until amplitudes are set.
        /// </summary>
        public NativeOscillator(float maxAbscissa = 1.0f)
        {
            _amplitudeAtMinAbscissa = 0.0f;
            _frequencyAtMinAbscissa = 0.0f;

            _minAbscissa = 0.0f;
            _maxAbscissa = maxAbscissa;

            _amplitudeAtMinAbscissa = 0.0f;
            _amplitudeAtMaxAbscissa = 0.0f;
            _frequencyAtMinAbscissa = 0.0f;
            _frequencyAtMaxAbscissa = 0.0f;

            _elapsedTime = 0.0f;
        }
        /// <summary>
        /// Sets only the values at abscissa 0 over a 0 to 1 range. The max-end amplitude and
        /// frequency stay 0, so the result is blended toward zero as the abscissa nears 1.
        /// </summary>
        public NativeOscillator(float amplitudeAtMinAbscissa, float frequencyAtMinAbscissa)
        {
            _amplitudeAtMinAbscissa = amplitudeAtMinAbscissa;
            _frequencyAtMinAbscissa = frequencyAtMinAbscissa;

            _minAbscissa = 0.0f;
            _maxAbscissa = 1.0f;

            _amplitudeAtMaxAbscissa = 0.0f;
            _frequencyAtMaxAbscissa = 0.0f;

            _elapsedTime = 0.0f;
        }

        public float MinAbscissa
        {
            get => _minAbscissa;
            set => _minAbscissa = value;
        }
        public float MaxAbscissa
        {
            get => _maxAbscissa;
            set => _maxAbscissa = value;
        }
        public float AmplitudeAtMinAbscissa
        {
            get => _amplitudeAtMinAbscissa;
            set => _amplitudeAtMinAbscissa = value;
        }
        public float AmplitudeAtMaxAbscissa
        {
            get => _amplitudeAtMaxAbscissa;
            set => _amplitudeAtMaxAbscissa = value;
        }
        public float FrequencyAtMinAbscissa
        {
            get => _frequencyAtMinAbscissa;
            // Only frequencies are clamped to non-negative values, and only through these setters.
            // DeserializeDescription assigns the fields directly.
            set => _frequencyAtMinAbscissa = Mathf.Max(0.0f, value);
        }
        public float FrequencyAtMaxAbscissa
        {
            get => _frequencyAtMaxAbscissa;
            set => _frequencyAtMaxAbscissa = Mathf.Max(0.0f, value);
        }

        /// <summary>
        /// Writes six floats: min, max, the two amplitudes, then the two frequencies. Readers must
        /// consume them in this order.
        /// </summary>
        public void SerializeDescription(SerializationWriter writer)
        {
            writer.Write(_minAbscissa);
            writer.Write(_maxAbscissa);

            writer.Write(_amplitudeAtMinAbscissa);
            writer.Write(_amplitudeAtMaxAbscissa);

            writer.Write(_frequencyAtMinAbscissa);
            writer.Write(_frequencyAtMaxAbscissa);
        }
        public void DeserializeDescription(SerializationReader reader)
        {
            _minAbscissa = reader.ReadSingle();
            _maxAbscissa = reader.ReadSingle();

            _amplitudeAtMinAbscissa = reader.ReadSingle();
            _amplitudeAtMaxAbscissa = reader.ReadSingle();

            _frequencyAtMinAbscissa = reader.ReadSingle();
            _frequencyAtMaxAbscissa = reader.ReadSingle();
        }
        /// <summary>
        /// Reads the same six-float layout and order as DeserializeDescription.
        /// </summary>
        public void DeserializeOutdatedDescription(SerializationReader reader)
        {
            _minAbscissa = reader.ReadSingle();
            _maxAbscissa = reader.ReadSingle();

            _amplitudeAtMinAbscissa = reader.ReadSingle();
            _amplitudeAtMaxAbscissa = reader.ReadSingle();

            _frequencyAtMinAbscissa = reader.ReadSingle();
            _frequencyAtMaxAbscissa = reader.ReadSingle();
        }
        /// <summary>
        /// Writes one named entry per description field, each with linePrefix. The clock is not
        /// written.
        /// </summary>
        public void WriteDescriptionFile(TextWriter fileWriter, string linePrefix)
        {
            Utils.Write(fileWriter, linePrefix, "MinAbscissa", _minAbscissa);
            Utils.Write(fileWriter, linePrefix, "MaxAbscissa", _maxAbscissa);

            Utils.Write(fileWriter, linePrefix, "AmplitudeAtMinAbscissa", _amplitudeAtMinAbscissa);
            Utils.Write(fileWriter, linePrefix, "AmplitudeAtMaxAbscissa", _amplitudeAtMaxAbscissa);

            Utils.Write(fileWriter, linePrefix, "FrequencyAtMinAbscissa", _frequencyAtMinAbscissa);
            Utils.Write(fileWriter, linePrefix, "FrequencyAtMaxAbscissa", _frequencyAtMaxAbscissa);
        }

        public void Destroy() { }
        public void Start()
        {
            _elapsedTime = 0.0f;
        }
        /// <summary>
        /// The clock accumulates unwrapped, since the period depends on the abscissa and no single
        /// time span keeps the phase continuous.
        /// </summary>
        public void UpdateState(float deltaTime)
        {
            _elapsedTime = _elapsedTime + deltaTime;
        }
        /// <summary>
        /// Only the clock is runtime state, so it is the only value saved here.
        /// </summary>
        public void SerializeVariables(SerializationWriter writer)
        {
            writer.Write(_elapsedTime);
        }
        public void DeserializeVariables(SerializationReader reader)
        {
            _elapsedTime = reader.ReadSingle();
        }
        public void SerializeDebug(SerializationWriter writer)
        {
            writer.Write(_elapsedTime);
        }
        public void DeserializeDebug(SerializationReader reader)
        {
            // The float is read and discarded to step past what SerializeDebug wrote, keeping
            // later reads aligned. The clock itself is not restored.
            reader.ReadSingle();
        }

        private float GetAmplitude(float abscissa)
        {
            return Utils.ClampedIntervalLerp(abscissa,
                                             _minAbscissa, _maxAbscissa,
                                             _amplitudeAtMinAbscissa, _amplitudeAtMaxAbscissa);
        }
        private float GetFrequency(float abscissa)
        {
            return Utils.ClampedIntervalLerp(abscissa,
                                             _minAbscissa, _maxAbscissa,
                                             _frequencyAtMinAbscissa, _frequencyAtMaxAbscissa);
        }
        private float GetPulse(float abscissa)
        {
            // Angular pulse is 2π times frequency. For example, frequency 0.5 gives π, so the sine
            // repeats every 2 units of elapsed time.
            return Constants._2Pi * GetFrequency(abscissa);
        }

        public float GetValue(float abscissa)
        {
            // The phase is pulse times the total elapsed time. Changing the abscissa between calls
            // therefore changes the phase at once, not only the rate.
            return GetAmplitude(abscissa) * Mathf.Sin(GetPulse(abscissa) * _elapsedTime);
        }

        /// <summary>
        /// Uses the caller's time instead of the internal clock, with the phase kept within a 2π
        /// span.
        /// </summary>
        public float GetValue(float elapsedTime, float abscissa)
        {
            // C# float % keeps the dividend's sign, so a negative elapsedTime yields a phase
            // between -2π and 0. The sine still matches because it is periodic.
            return GetAmplitude(abscissa) * Mathf.Sin((GetPulse(abscissa) * elapsedTime) % Constants._2Pi);
        }
    }
}
