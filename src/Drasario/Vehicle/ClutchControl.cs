/*
 * Simulates a clutch whose Position runs from 0 when engaged to 1 when disengaged. For an
 * automatic clutch, callers request Engaging or Disengaging through TrySetState, and Update moves
 * the position along an exponential curve over EngagingTime or DisengagingTime, then settles into
 * Engaged or Disengaged. For a manual clutch, Update copies the pedal set by SetControlFromInput
 * straight into Position. ApplyData supplies the timings, while TryForceState and
 * OverwritePosition set the state directly.
 */
using System;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Vehicle
{
    public struct ClutchControl
    {
        private ClutchType _type;
        public ClutchType Type { get => _type;
            set => _type = value; }

        private float _engagingTime;
        public float EngagingTime { get => _engagingTime;
            set => _engagingTime = value;
        }

        private float _disengagingTime;
        public float DisengagingTime { get => _disengagingTime;
            set => _disengagingTime = value;
        }

        private float _position;
        public float Position { get => _position;
            set => _position = value;
        }

        private ClutchState _state;
        public ClutchState State { get => _state;
            set => _state = value;
        }

        private float _stateTimer;
        public float StateTimer { get => _stateTimer;
            set => _stateTimer = value;
        }

        private float _pedalPosition;
        public float PedalPosition { get => _pedalPosition; internal set => _pedalPosition = value; }

        public bool AllowMixingInputOutputVelocities;

        /// <summary>
        /// Starts fully disengaged with a zero timer; the engaging and disengaging times are left
        /// for ApplyData.
        /// </summary>
        internal void Init(ClutchType type)
        {
            _type = type;
            _position = 1.0f;
            _state = ClutchState.Disengaged;
            _stateTimer = 0.0f;
            _pedalPosition = 0.0f;
        }

        internal void ApplyData(ClutchMechanismData clutchMechanismData)
        {
            _engagingTime = clutchMechanismData.EngagingTime;
            _disengagingTime = clutchMechanismData.DisengagingTime;
        }

        /// <summary>
        /// Unlike Init, keeps the clutch type, timings and pedal position.
        /// </summary>
        internal void Reset()
        {
            _position = 1.0f;
            _state = ClutchState.Disengaged;
            _stateTimer = 0.0f;
        }

        /// <summary>
        /// Returns true without change when already in the requested state. Otherwise only an
        /// automatic clutch changes state, and it refuses to start engaging when already engaged or
        /// disengaging when already disengaged; an accepted change restarts the timer.
        /// </summary>
        internal bool TrySetState(ClutchState state)
        {
            if (_state == state)
            {
                return true;
            }

            if (_type == ClutchType.Automatic)
            {
                if ((state == ClutchState.Engaging && _state == ClutchState.Engaged) || (state == ClutchState.Disengaging && _state == ClutchState.Disengaged))
                {
                    return false;
                }

                _state = state;
                _stateTimer = 0.0f;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Ignores the clutch type and the transition rules; returns false when the state is
        /// already the requested one, where TrySetState returns true.
        /// </summary>
        internal bool TryForceState(ClutchState state)
        {
            if (_state == state)
            {
                return false;
            }

            _state = state;
            _stateTimer = 0.0f;

            return true;
        }

        internal void SetControlFromInput(float pedalInputPosition)
        {
            _pedalPosition = pedalInputPosition;
        }

        /// <summary>
        /// A finished automatic transition snaps the position to its end value and switches state,
        /// so the next Update holds it there.
        /// </summary>
        internal void Update(float deltaTime)
        {
            if (_type == ClutchType.Automatic)
            {
                switch (_state)
                {
                    case ClutchState.Engaging:
                    {
                        _stateTimer += deltaTime;
                        bool isFinished = _stateTimer >= _engagingTime;

                        if (!isFinished)
                        {
                            // Fast exponential approach: with EngagingTime 0.5 s and 0.25 s
                            // elapsed, exp(-3) gives about 0.05. With a zero EngagingTime and a
                            // non-negative timer the step finishes at once, so this division is
                            // skipped.
                            _position = Mathf.Exp(-6.0f * (_stateTimer / _engagingTime)).Clamp(0.0f, 1.0f);
                        }
                        else
                        {
                            _position = 0.0f;
                            TrySetState(ClutchState.Engaged);
                        }
                        break;
                    }
                    case ClutchState.Disengaging:
                    {
                        _stateTimer += deltaTime;
                        bool isFinished = _stateTimer >= _disengagingTime;

                        if (!isFinished)
                        {
                            // Mirror of the engaging curve: with DisengagingTime 0.5 s and 0.25 s
                            // elapsed, 1 - exp(-3) gives about 0.95.
                            _position = 1.0f - Mathf.Exp(-6.0f * (_stateTimer / _disengagingTime)).Clamp(0.0f, 1.0f);
                        }
                        else
                        {
                            _position = 1.0f;
                            TrySetState(ClutchState.Disengaged);
                        }
                        break;
                    }
                    case ClutchState.Engaged:
                    {
                        _position = 0.0f;
                        break;
                    }
                    case ClutchState.Disengaged:
                    {
                        _position = 1.0f;
                        break;
                    }
                }
            }
            else if (_type == ClutchType.Manual)
            {
                // The pedal drives the clutch directly, and the requested state follows the
                // change: a pedal of 0 asks for Engaged, 1 for Disengaged, a rise for Disengaging
                // and a fall for Engaging.
                float targetPosition = _pedalPosition;

                if (_position != targetPosition)
                {
                    if (targetPosition == 0.0f)
                    {
                        TrySetState(ClutchState.Engaged);
                    }
                    else if (targetPosition == 1.0f)
                    {
                        TrySetState(ClutchState.Disengaged);
                    }
                    else if (_position < targetPosition)
                    {
                        TrySetState(ClutchState.Disengaging);
                    }
                    else
                    {
                        TrySetState(ClutchState.Engaging);
                    }
                }

                _position = targetPosition;
            }
        }

        /// <summary>
        /// Clamps the position to [0, 1] and the timer to zero or more. End positions also set the
        /// matching end state and zero the timer, while a position of 0.3 with a timer of 0.1 keeps
        /// the current state and stores 0.1.
        /// </summary>
        internal void OverwritePosition(float position, float stateTimer = 0.0f)
        {
            position = Mathf.Clamp01(position);
            stateTimer = Mathf.Clamp(stateTimer, 0.0f, float.PositiveInfinity);

            _position = position;

            if (position == 0.0f)
            {
                _state = ClutchState.Engaged;
                _stateTimer = 0.0f;
            }
            else if (position == 1.0f)
            {
                _state = ClutchState.Disengaged;
                _stateTimer = 0.0f;
            }
            else
            {
                _stateTimer = stateTimer;
            }
        }
    }
}
