using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// The vibration of one device: it plays the sources given to it, each on its motor (engine),
    /// and each frame hands every motor the description of its playing source of highest priority,
    /// and once all have theirs the motors are driven. Sources that ended are dropped.
    /// </summary>
    public abstract class IVibrationControl
    {
        private const int DEFAULT_ENGINE_COUNT = 2;

        private readonly List<IVibrationSource> _sources = new List<IVibrationSource>();
        private InputDevice _owner;
        private float[] _motorAmplitudes = new float[DEFAULT_ENGINE_COUNT];
        private float[] _motorFrequencies = new float[DEFAULT_ENGINE_COUNT];

        public InputDevice Owner => _owner;

        public IReadOnlyList<IVibrationSource> Sources => _sources;

        public virtual void Create(InputDevice owner)
        {
            _owner = owner;
            int engines = GetNbEngine();
            _motorAmplitudes = new float[engines];
            _motorFrequencies = new float[engines];
        }

        public virtual void Destroy()
        {
            StopVibration();
            for (int i = 0; i < _sources.Count; i++)
            {
                _sources[i].Destroy();
            }
            _sources.Clear();
            _owner = null;
        }

        /// <summary>Motors of the device: 0 is the left (low) one, 1 the right (high) one.</summary>
        public virtual int GetNbEngine()
        {
            return DEFAULT_ENGINE_COUNT;
        }

        public void AddVibrationSource(IVibrationSource source)
        {
            if (source != null && !_sources.Contains(source))
            {
                _sources.Add(source);
            }
        }

        public void PauseAllVibration(bool paused)
        {
            for (int i = 0; i < _sources.Count; i++)
            {
                if (paused) _sources[i].Pause();
                else _sources[i].Resume();
            }
        }

        public void KillAllVibration()
        {
            for (int i = 0; i < _sources.Count; i++)
            {
                _sources[i].Kill();
            }
        }

        public virtual void Update(float deltaTime)
        {
            for (int i = 0; i < _sources.Count; i++)
            {
                if (!_sources[i].IsPaused)
                {
                    _sources[i].Update(deltaTime);
                }
            }

            int engines = GetNbEngine();
            for (int engine = 0; engine < engines; engine++)
            {
                IVibrationSource felt = null;
                for (int i = 0; i < _sources.Count; i++)
                {
                    IVibrationSource source = _sources[i];
                    if (source.IndexEngine == engine && !source.IsPaused && source.IsAlive() && source.CurrentDescription != null
                        && (felt == null || source.Priority > felt.Priority))
                    {
                        felt = source;
                    }
                }
                ApplyVibration(engine, felt?.CurrentDescription);
            }

            for (int i = _sources.Count - 1; i >= 0; i--)
            {
                if (!_sources[i].IsAlive())
                {
                    _sources[i].Destroy();
                    _sources.RemoveAt(i);
                }
            }

        }

        /// <summary>
        /// Takes the description a motor is to play (null: silent): motor 0 plays the low part,
        /// the others the high part.
        /// </summary>
        protected virtual void ApplyVibration(int indexEngine, VibrationControlDesc vibrationControlDesc)
        {
            if (indexEngine < 0 || indexEngine >= _motorAmplitudes.Length)
            {
                return;
            }
            if (vibrationControlDesc == null)
            {
                _motorAmplitudes[indexEngine] = 0f;
                _motorFrequencies[indexEngine] = 0f;
            }
            else
            {
                _motorAmplitudes[indexEngine] = indexEngine == 0 ? vibrationControlDesc.AmplitudeLow : vibrationControlDesc.AmplitudeHigh;
                _motorFrequencies[indexEngine] = indexEngine == 0 ? vibrationControlDesc.FrequencyLow : vibrationControlDesc.FrequencyHigh;
            }

            // The motors are driven once every motor has its description for the frame.
            if (indexEngine == _motorAmplitudes.Length - 1)
            {
                Vibrate(_motorAmplitudes[0], _motorAmplitudes.Length > 1 ? _motorAmplitudes[1] : _motorAmplitudes[0],
                        _motorFrequencies[0], _motorFrequencies.Length > 1 ? _motorFrequencies[1] : _motorFrequencies[0]);
            }
        }

        /// <summary>Drives the device's motors.</summary>
        protected abstract void Vibrate(float leftMotorAmplitude, float rightMotorAmplitude, float leftMotorFrequency = 0, float rightMotorFrequency = 0);

        protected virtual void StopVibration()
        {
            for (int i = 0; i < _motorAmplitudes.Length; i++)
            {
                _motorAmplitudes[i] = 0f;
            }
            Vibrate(0f, 0f);
        }
    }

    /// <summary>
    /// The vibration of a plain gamepad: two motors, left and right, driven with their amplitudes.
    /// </summary>
    public class GamepadVibrationControl : IVibrationControl
    {
        public float LeftMotorAmplitude { get; private set; }
        public float RightMotorAmplitude { get; private set; }

        protected override void Vibrate(float leftMotorAmplitude, float rightMotorAmplitude, float leftMotorFrequency = 0, float rightMotorFrequency = 0)
        {
            // The motors themselves belong to the device; no device is connected here, so the
            // levels are kept for whoever reads them.
            LeftMotorAmplitude = leftMotorAmplitude;
            RightMotorAmplitude = rightMotorAmplitude;
        }
    }
}
