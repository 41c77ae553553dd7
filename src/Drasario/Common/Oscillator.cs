using System.IO;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Common
{
    /// <summary>
    /// Periodic signal generator.
    /// Can be use to give some liveness to your animations with some high variations.
    /// A good candidate could be to use it in the grass shader.
    /// </summary>
    public class	Oscillator {
	    #region	Public Constructors
	    /// <summary>
	    /// All fields keep their defaults: an abscissa interval of 0 to 1 with zero amplitudes and
	    /// frequencies, so GetValue returns 0.
	    /// </summary>
	    public Oscillator()
	    {}

	    /// <summary>
	    /// Only the min-abscissa values are set, and the max-abscissa amplitude and frequency stay
	    /// 0. The frequency is stored without the clamp the property applies.
	    /// </summary>
	    public Oscillator(float amplitudeAtMinAbscissa, float frequencyAtMinAbscissa) {
		    this._amplitudeAtMinAbscissa = amplitudeAtMinAbscissa;
		    this._frequencyAtMinAbscissa = frequencyAtMinAbscissa;
	    }
	    #endregion	//	Public Constructors

	    #region	Public Attributes
	    /// <summary>
	    /// Min abscissa access: the distance to the camera at which the amplitude and frequency are at their min.
	    /// </summary>
	    public float	MinAbscissa {
            get { return _minAbscissa; }
		    set { _minAbscissa = value; }
	    }

	    /// <summary>
	    /// Max abscissa access: the distance to the camera at which the amplitude and frequency are at their max.
	    /// Between the 2 (min and max) some interpolation will made to have nice transition between the 2 states.
	    /// </summary>
	    public float	MaxAbscissa {
            get { return _maxAbscissa; }
		    set { _maxAbscissa = value; }
	    }

	    /// <summary>
	    /// Amplitude at min abscissa access: the amplitude when the distance to the camera is equal to the min abscissa.
	    /// </summary>
	    public float	AmplitudeAtMinAbscissa {
            get { return _amplitudeAtMinAbscissa; }
		    set { _amplitudeAtMinAbscissa = value; }
	    }

	    /// <summary>
	    /// Amplitude at max abscissa access: the amplitude when the distance to the camera is equal to the max abscissa.
	    /// </summary>
	    public float	AmplitudeAtMaxAbscissa {
            get { return _amplitudeAtMaxAbscissa; }
		    set { _amplitudeAtMaxAbscissa = value; }
	    }

	    /// <summary>
	    /// Frequency at min abscissa access: the frequency when the distance to the camera is equal to the min abscissa.
	    /// </summary>
	    public float	FrequencyAtMinAbscissa {
            get { return _frequencyAtMinAbscissa; }
		    // Negative frequencies are clamped to 0. A zero frequency gives cos(0) = 1, so the
		    // value equals the amplitude.
		    set { _frequencyAtMinAbscissa = Mathf.Max(0f, value); }
	    }

	    /// <summary>
	    /// Frequency at max abscissa access: the frequency when the distance to the camera is equal to the max abscissa.
	    /// </summary>
	    public float	FrequencyAtMaxAbscissa {
            get { return _frequencyAtMaxAbscissa; }
		    set { _frequencyAtMaxAbscissa = Mathf.Max(0f, value); }
	    }
	    #endregion	//	Public Attributes

	    #region	Public Methods
        /// <summary>
        /// The six floats are written in a fixed order that both deserializers read back. Changing
        /// it breaks existing data.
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

	    /// <summary>
	    /// Assigns fields directly, so frequencies read here bypass the non-negative clamp of the
	    /// setters.
	    /// </summary>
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
	    /// Reads the same six floats in the same order as DeserializeDescription.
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

	    public void WriteDescriptionFile(TextWriter fileWriter, string linePrefix)
	    {
			Utils.Write(fileWriter, linePrefix, "MinAbscissa", _minAbscissa);
			Utils.Write(fileWriter, linePrefix, "MaxAbscissa", _maxAbscissa);
			Utils.Write(fileWriter, linePrefix, "AmplitudeAtMinAbscissa", _amplitudeAtMinAbscissa);
			Utils.Write(fileWriter, linePrefix, "AmplitudeAtMaxAbscissa", _amplitudeAtMaxAbscissa);
			Utils.Write(fileWriter, linePrefix, "FrequencyAtMinAbscissa", _frequencyAtMinAbscissa);
			Utils.Write(fileWriter, linePrefix, "FrequencyAtMaxAbscissa", _frequencyAtMaxAbscissa);
		}

        public	void	Destroy()	{
        }

        /// <summary>
        /// Restarts the phase. GetValue(abscissa) then returns the amplitude, since cos(0) is 1.
        /// </summary>
        public	void	Start()	{
			_elapsedTime = 0f;
        }

        public	void	UpdateState(float deltaTime)	{
			// Accumulates the time unwrapped, since the period depends on the abscissa and no
			// single time span keeps the phase continuous.
			_elapsedTime = _elapsedTime + deltaTime;
        }

        public	void	SerializeVariables(SerializationWriter writer)	{
			writer.Write(_elapsedTime);
        }

        public	void	DeserializeVariables(SerializationReader reader)	{
			_elapsedTime = reader.ReadSingle();
        }

        public	void	SerializeDebug(SerializationWriter writer)	{
			writer.Write(_elapsedTime);
        }

        /// <summary>
        /// The value is read and discarded only to keep the reader aligned with what SerializeDebug
        /// wrote.
        /// </summary>
        public	void	DeserializeDebug(SerializationReader reader)	{
			reader.ReadSingle();
        }

        /// <summary>
        /// Returns the amplitude correponding to the specified abscissa.
        /// </summary>
        /// <param name="abscissa">The abscissa (distance to the camera).</param>
        /// <returns>Amplitude corresponding to the interpolation between AmplitudeAtMinAbscissa and AmplitudeAtMaxAbscissa according to the abscissa.</returns>
        private float	GetAmplitude(float abscissa)	{
			return Utils.ClampedIntervalLerp(abscissa, _minAbscissa, _maxAbscissa, _amplitudeAtMinAbscissa, _amplitudeAtMaxAbscissa);
        }

        /// <summary>
        /// Returns the frequency interpolated according to the specified abscissa (distance to the camera).
        /// </summary>
        /// <param name="abscissa">The abscissa (distance to the camera).</param>
        /// <returns>The frequency corresponding to the interpolation between FrequencyAtMinAbscissa and FrequencyAtMaxAbscissa according to the abscissa.</returns>
        private float	GetFrequency(float abscissa)	{
			return Utils.ClampedIntervalLerp(abscissa, _minAbscissa, _maxAbscissa, _frequencyAtMinAbscissa,
				_frequencyAtMaxAbscissa);
        }

        /// <summary>
        /// Returns the pulse interpolated according to the specified abscissa (distance to the camera).
        /// </summary>
        /// <param name="abscissa">The abscissa (distance to the camera).</param>
        /// <returns>The pulse corresponding to the interpolation between FrequencyAtMinAbscissa and FrequencyAtMaxAbscissa according to the abscissa.</returns>
        private float	GetPulse(float abscissa)	{
			// Angular frequency ω = 2π·f, with f in Hz.
			return Constants._2Pi * GetFrequency(abscissa);
        }

        /// <summary>
        /// Uses the time accumulated by UpdateState. Example: amplitude 0.5, frequency 0.25 Hz and
        /// time 2 give 0.5 · cos(2π · 0.25 · 2) = 0.5 · cos(π) = -0.5.
        /// </summary>
        public	float	GetValue(float abscissa)	{
			return GetAmplitude(abscissa) * Mathf.Cos(GetPulse(abscissa) * _elapsedTime);
        }

        public	float	GetValue(float elapsedTime, float abscissa)	{
			// Uses the caller's time instead of the internal one, with the phase kept within a 2π
			// span.
			float	phase = (GetPulse(abscissa) * elapsedTime) % Constants._2Pi;
            return GetAmplitude(abscissa) * Mathf.Cos(phase);
        }
	    #endregion	//	Public Methods


	    #region	Private Fields
	    /// <summary>
	    /// The abscissa (distance to the camera) associated to AmplitudeAtMinAbscissa and FrequencyAtMinAbscissa (0f by default).
	    /// </summary>
	    private float	_minAbscissa;

	    /// <summary>
	    /// The abscissa (distance to the camera) associated to AmplitudeAtMaxAbscissa and FrequencyAtMaxAbscissa (1f by default).
	    /// </summary>
	    private float	_maxAbscissa = 1f;

	    /// <summary>
	    /// The amplitude when the abscissa (distance to the camera) is equal to MinAbscissa.
	    /// </summary>
	    private	float	_amplitudeAtMinAbscissa;

	    /// <summary>
	    /// The amplitude when the abscissa (distance to the camera) is equal to MaxAbscissa.
	    /// </summary>
	    private	float	_amplitudeAtMaxAbscissa;

	    /// <summary>
	    /// The frequency in Hz when the abscissa (distance to the camera) is equal to MinAbscissa.
	    /// </summary>
	    private float	_frequencyAtMinAbscissa;

	    /// <summary>
	    /// The frequency in Hz when the abscissa (distance to the camera) is equal to MaxAbscissa.
	    /// </summary>
	    private float	_frequencyAtMaxAbscissa;

	    /// <summary>
	    /// The global elapsed time.
	    /// </summary>
	    private float	_elapsedTime;
	    #endregion	//	Private Fields
    }
}
