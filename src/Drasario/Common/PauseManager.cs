/*
 * TrueSingleton-based registry of IPausable objects. PauseGame calls OnGamePaused on each object
 * in registration order and can drop Time.timeScale to a near-zero value; ResumeGame calls
 * OnGameResumed and restores the saved scale. The _isPaused flag makes a repeated pause or resume
 * do nothing.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Common
{
    public class PauseManager : TrueSingleton<PauseManager>
    {
        private const float PAUSE_TIME_SCALE = 0.00001f;

        private List<IPausable> _pausableObjects = new List<IPausable>();

        private bool _isPaused;
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }
        }

        /// <summary>
        /// Holds a value only while a pause has changed the time scale, so ResumeGame restores the
        /// scale only in that case and then clears it.
        /// </summary>
        private float? _previousTimeScale;

        public void PauseGame(bool changeTimeScale = false)
        {
            // While already paused the call does nothing, even when changeTimeScale is true.
            if (!_isPaused)
            {
                for (int i = 0; i < _pausableObjects.Count; ++i)
                {
                    _pausableObjects[i].OnGamePaused();
                }

                if (changeTimeScale)
                {
                    _previousTimeScale = Time.timeScale;
                    Time.timeScale = PAUSE_TIME_SCALE;
                }

                _isPaused = true;
            }
        }

        public void ResumeGame()
        {
            if (_isPaused)
            {
                for (int i = 0; i < _pausableObjects.Count; ++i)
                {
                    _pausableObjects[i].OnGameResumed();
                }

                if (_previousTimeScale.HasValue)
                {
                    Time.timeScale = _previousTimeScale.Value;
                    _previousTimeScale = null;
                }

                _isPaused = false;
            }
        }

        public void RegisterPausable(IPausable pausable)
        {
            // Duplicate registrations are ignored, so each object is notified once per pause or
            // resume.
            if(!_pausableObjects.Contains(pausable))
            {
                _pausableObjects.Add(pausable);
            }
        }

        public void UnregisterPausable(IPausable pausable)
        {
            _pausableObjects.Remove(pausable);
        }

        protected override void OnNullify()
        {
            _pausableObjects.Clear();
            // After this the list is null, so any later call that reaches it throws
            // NullReferenceException.
            _pausableObjects = null;

            base.OnNullify();
        }
    }
}
