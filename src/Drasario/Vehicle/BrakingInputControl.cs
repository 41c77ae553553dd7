/*
 * Holds one vehicle's brake input: a foot-pedal value with its previous value, a handbrake value,
 * raw copies of both, and flags for manual braking and disabled control. Every float setter clamps
 * to the range 0 to 1, and the pedal setter shifts the old pedal value into the previous slot, so
 * reading both after a write gives the change over one step. ResetAll clears the flags before
 * Reset zeroes the pedal and handbrake.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class BrakingInputControl : InputControl
    {



        #region Fields

        private bool _hasManualBrake;

        private bool _isControlDisabled;

        private float _previousPedalPosition;

        private float _pedalPosition;

        private float _rawPedalPosition;

        private float _handBrakePosition;

        private float _rawHandBrakePosition;

        #endregion Fields



        #region Properties

        public bool HasManualBrake
        {
            get { return _hasManualBrake; }
            set { _hasManualBrake = value; }
        }

        public bool IsControlDisabled
        {
            get { return _isControlDisabled; }
            set { _isControlDisabled = value; }
        }

        public float PreviousPedalPosition
        {
            get { return _previousPedalPosition; }
            set { _previousPedalPosition = Mathf.Clamp(value, 0.0f, 1.0f); }
        }

        /// <summary>
        /// Writing records the old value before clamping the new one: with the pedal at 0.3,
        /// setting 1.5 leaves PreviousPedalPosition at 0.3 and PedalPosition at 1.0.
        /// </summary>
        public float PedalPosition
        {
            get
            {
                return _pedalPosition;
            }
            set
            {
                _previousPedalPosition = _pedalPosition;
                _pedalPosition = Mathf.Clamp(value, 0.0f, 1.0f);
            }
        }

        public float RawPedalPosition
        {
            get { return _rawPedalPosition; }
            set { _rawPedalPosition = Mathf.Clamp(value, 0.0f, 1.0f); }
        }

        public float HandbrakePosition
        {
            get { return _handBrakePosition; }
            set { _handBrakePosition = Mathf.Clamp(value, 0.0f, 1.0f); }
        }

        public float RawHandbrakePosition
        {
            get { return _rawHandBrakePosition; }
            set { _rawHandBrakePosition = Mathf.Clamp(value, 0.0f, 1.0f); }
        }

        /// <summary>
        /// Compares exactly with zero, so any positive amount, however small, counts as pressed.
        /// </summary>
        public bool IsPedalPressed
        {
            get { return _pedalPosition != 0.0f; }
        }

        public bool IsPedalReleased
        {
            get { return !IsPedalPressed; }
        }

        #endregion Properties



        #region Methods

        public void ResetAll()
        {
            HasManualBrake = false;
            IsControlDisabled = false;

            Reset();
        }

        /// <summary>
        /// Goes through PedalPosition, so the pressed value moves into PreviousPedalPosition; the
        /// raw values are left as they are.
        /// </summary>
        public void Reset()
        {
            PedalPosition = 0.0f;
            HandbrakePosition = 0.0f;
        }

        #endregion Methods
    }
}
