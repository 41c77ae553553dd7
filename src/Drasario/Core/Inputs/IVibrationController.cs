using Drasario.Core.Vibrations;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// Drives the vibration of one input device: it holds the device's vibration control (made by
    /// CreateVibrationControl while the device is set and vibration is wanted), starts vibrations
    /// as sources on the motors of a position, and updates the control each frame.
    /// </summary>
    public abstract class IVibrationController : MonoBehaviour
    {
        private InputDevice _inputDevice;
        private IVibrationControl _vibrationControl;

        public InputDevice InputDevice => _inputDevice;

        public IVibrationControl VibrationControl => _vibrationControl;

        /// <summary>
        /// Changes the device; a control already made moves to the new device (or goes, without one).
        /// </summary>
        public void SetInputDevice(InputDevice inputDevice)
        {
            if (_inputDevice == inputDevice)
            {
                return;
            }
            bool hadControl = _vibrationControl != null;
            RemoveVibrationControl();
            _inputDevice = inputDevice;
            if (hadControl && inputDevice != null)
            {
                AddVibrationControl(inputDevice);
            }
        }

        protected bool HasInputAndVibrationControl()
        {
            return _inputDevice != null && _vibrationControl != null;
        }

        protected void AddVibrationControl(InputDevice inputDevice)
        {
            RemoveVibrationControl();
            if (inputDevice != null)
            {
                _vibrationControl = CreateVibrationControl(inputDevice);
            }
        }

        protected void RemoveVibrationControl()
        {
            if (_vibrationControl != null)
            {
                KillAllVibrations();
                _vibrationControl.Destroy();
                _vibrationControl = null;
            }
        }

        /// <summary>
        /// The control for a device; a plain gamepad control unless a project knows the device
        /// better.
        /// </summary>
        protected virtual IVibrationControl CreateVibrationControl(InputDevice inputDevice)
        {
            var control = new GamepadVibrationControl();
            control.Create(inputDevice);
            return control;
        }

        /// <summary>
        /// Starts the vibration on the motors of the position (both for no position) and returns the
        /// handler holding its sources: the given one, or a new one when none is given or it has
        /// been deleted. Without a control, nothing plays and the handler comes back as given.
        /// </summary>
        protected VibrationHandler AddVibrationSource(VibrationHandler handler, PositionType position, VibrationData data, float amplitudeFactor, float pitch, bool isLoop = false)
        {
            if (_vibrationControl == null || data == null)
            {
                return handler;
            }

            handler ??= new VibrationHandler();
            int engines = _vibrationControl.GetNbEngine();
            for (int engine = 0; engine < engines; engine++)
            {
                if (!IsOnPosition(engine, position))
                {
                    continue;
                }
                IVibrationSource source = CreateVibrationSource(engine, data, amplitudeFactor, pitch, isLoop);
                if (source != null)
                {
                    _vibrationControl.AddVibrationSource(source);
                    handler.AddVibrationSource(source);
                }
            }
            return handler;
        }

        private static bool IsOnPosition(int engine, PositionType position)
        {
            switch (position)
            {
                case PositionType.FrontLeft: return engine == 0;
                case PositionType.FrontRight: return engine == 1;
                default: return true;
            }
        }

        private IVibrationSource CreateVibrationSource(int engine, VibrationData data, float amplitudeFactor, float pitch, bool isLoop)
        {
            IVibrationSource source;
            switch (data)
            {
                case CurveVibrationData curve:
                    source = new CurveVibrationSource(this, engine, curve, amplitudeFactor, isLoop);
                    break;
                case TimeVibrationData time:
                    source = new TimeVibrationSource(this, engine, time, amplitudeFactor, isLoop);
                    break;
                case FileVibrationData file:
                    file.Load();
                    return new FileVibrationSource(this, engine, file, amplitudeFactor, isLoop, pitch);
                default:
                    Common.IDrasarioLogger.LogError<CoreTags.Inputs.Vibrations>("Vibration", "Unknown vibration data " + data.GetType().Name);
                    return null;
            }
            source.SetPitch(pitch);
            return source;
        }

        public void PauseAllVibration(bool paused)
        {
            _vibrationControl?.PauseAllVibration(paused);
        }

        protected virtual void Update()
        {
            if (!HasInputAndVibrationControl())
            {
                return;
            }
            UpdateInternal();
            _vibrationControl.Update(Time.deltaTime);
        }

        /// <summary>Starts this frame's vibrations, before the control plays them.</summary>
        protected virtual void UpdateInternal()
        {
        }

        /// <summary>Stops the vibrations the controller keeps track of.</summary>
        protected virtual void KillAllVibrations()
        {
            _vibrationControl?.KillAllVibration();
        }

        protected virtual void PauseStateChanged(bool paused)
        {
        }

        protected virtual void OnMainDeviceChanged(InputDevice previousDevice, InputDevice newDevice)
        {
        }

        protected virtual void OnEnable()
        {
            if (Game.IGameManager.HasInstance)
            {
                Game.IGameManager.Instance.GamePausedEvent += OnGamePaused;
            }
        }

        protected virtual void OnDisable()
        {
            if (Game.IGameManager.HasInstance)
            {
                Game.IGameManager.Instance.GamePausedEvent -= OnGamePaused;
            }
        }

        private void OnGamePaused(bool paused)
        {
            PauseAllVibration(paused);
            PauseStateChanged(paused);
        }

        protected virtual void OnDestroy()
        {
            RemoveVibrationControl();
            _inputDevice = null;
        }
    }
}
