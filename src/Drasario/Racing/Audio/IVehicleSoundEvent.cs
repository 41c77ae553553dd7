/*
 * Base for vehicle audio events: it owns an FMOD event handler, hooks rewind playback, and
 * registers with the pause manager on construction. TryCreateEvent makes the instance, then has
 * the subclass resolve its parameter ids through CheckParameters. Update feeds a position-derived
 * velocity to the Doppler recorder when one was requested. Delete undoes every registration and
 * releases the handler.
 */
using System;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.Racing.Audio
{
    public abstract class IVehicleSoundEvent : IDeletable, IPausable
    {
        public FMODEventHandler EventHandler => _eventHandler;
        protected bool IsVehicleSoundEnabled => _isVehicleSoundEnabled;

        public IVehicleSoundEvent()
        {
            _eventHandler = new FMODEventHandler();
            
            // Rewind hooks are attached only when a game mode manager exists, its current mode is
            // a RaceMode, and that mode has a RaceModeRecordModule. Otherwise vehicle sound stays
            // enabled for the object's lifetime.
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance != null)
            {
                RaceMode raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;
                if (raceMode != null)
                {
                    if (raceMode.TryGetFirstModuleOfType<RaceModeRecordModule>(out _rewindModule))
                    {
                        _rewindModule.ReadStarted += OnRewindStarted;
                        _rewindModule.ReadStopped += OnRewindStopped;
                    }
                }
            }

            TrueSingleton<PauseManager>.Instance.RegisterPausable(this);
        }

        public virtual bool TryCreateEvent(string eventPath, Transform vehicleTransform, Rigidbody rigidbody, bool doppler, int dopplerAverageFrames)
        {
            bool instanceCreated = TryCreateInstance(eventPath, vehicleTransform, doppler, dopplerAverageFrames);
            if (!instanceCreated)
            {
                IDrasarioLogger.LogWarning<RacingTags.Vehicle>(GetType().Name, $"{eventPath} - Unable to create instance");
            }

            // Parameters are checked even when instance creation failed, so both problems get
            // logged. Success needs both steps to pass.
            bool parametersChecked = CheckParameters();
            if (!parametersChecked)
            {
                IDrasarioLogger.LogWarning<RacingTags.Vehicle>(GetType().Name, $"{eventPath} - Problem with parameters");
            }

            return instanceCreated && parametersChecked;
        }
        
        public virtual void Delete()
        {
            if (_rewindModule != null)
            {
                _rewindModule.ReadStarted -= OnRewindStarted;
                _rewindModule.ReadStopped -= OnRewindStopped;
                _rewindModule = null;
            }
            
            if (_eventHandler != null)
            {
                _eventHandler.Delete();
                _eventHandler = null;
            }
            TrueSingleton<PauseManager>.Instance.UnregisterPausable(this);

            if (_dopplerVelocity != null)
            {
                _dopplerVelocity.Destroy();
                _dopplerVelocity = null;
            }
        }
        
        public virtual void Update(float deltaTime)
        {
            // Nothing happens until TryCreateInstance has set up a Doppler recorder, and while the
            // vehicle transform exists. Unity's bool check on the transform also catches one that
            // has been destroyed.
            if (_dopplerVelocity == null || !_vehicleTransform)
            {
                return;
            }
            
            // Velocity is a finite difference: moving 2 units in a 0.02 s frame gives 100 units
            // per second. A zero or negative delta is skipped and leaves the last position
            // unchanged.
            if (deltaTime > 0.0f)
            {
                Vector3 currentPosition = _vehicleTransform.position;
                Vector3 velocity = (currentPosition - _lastFramePosition) / deltaTime;
                _lastFramePosition = currentPosition;

                _dopplerVelocity.AddValue(velocity);
            }
        }

        // ------------------
        // IPausable
        public virtual void OnGamePaused()
        {
            EventHandler.TrySetPausedState(true);
        }
        
        public virtual void OnGameResumed()
        {
            EventHandler.TrySetPausedState(false);
        }
        
        // PRIVATE
        private void OnRewindStarted()
        {
            _isVehicleSoundEnabled = false;
        }
        
        private void OnRewindStopped()
        {
            _isVehicleSoundEnabled = true;
        }
        
        protected bool TryCreateInstance(string eventPath, Transform vehicleTransform, bool doppler = false, int dopplerFrameAverage = 10)
        {
            _vehicleTransform = vehicleTransform;
            // Seeding the last position here keeps the first Update from measuring motion from the
            // origin.
            _lastFramePosition = vehicleTransform.position;
            // With Doppler on, the recorder averages over the given number of frames. Without
            // Doppler, the handler gets null instead.
            _dopplerVelocity = doppler ? new Vector3Recorder(dopplerFrameAverage) : null;
            return _eventHandler.TryCreateInstance(eventPath, vehicleTransform, null, _dopplerVelocity);
        }
        
        protected abstract bool CheckParameters();

        private FMODEventHandler _eventHandler;
        private Transform _vehicleTransform;
        private Vector3Recorder _dopplerVelocity;
        private bool _isVehicleSoundEnabled = true;
        private Vector3 _lastFramePosition = Vector3.zero;
        private RaceModeRecordModule _rewindModule;
    }
}
