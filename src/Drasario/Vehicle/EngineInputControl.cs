/*
 * Holds one vehicle's throttle input: pedal and raw pedal values clamped to 0 to 1, plus flags for
 * manual acceleration and disabled control. The fields are protected, and a subclass that writes
 * them directly skips the clamping that the setters apply.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class EngineInputControl : InputControl
    {
        #region Fields

        protected bool _hasManualAcceleration;

        protected bool _isControlDisabled;

        protected float _pedalPosition;

        protected float _rawPedalPosition;

        #endregion Fields



        #region Properties

        public bool HasManualAcceleration
        {
            get { return _hasManualAcceleration; }
            set { _hasManualAcceleration = value; }
        }

        public bool IsControlDisabled
        {
            get { return _isControlDisabled; }
            set { _isControlDisabled = value; }
        }

        public float PedalPosition
        {
            get { return _pedalPosition; }
            set { _pedalPosition = Mathf.Clamp(value, 0.0f, 1.0f); }
        }

        public float RawPedalPosition
        {
            get { return _rawPedalPosition; }
            set { _rawPedalPosition = Mathf.Clamp(value, 0.0f, 1.0f); }
        }

        #endregion Properties



        #region Methods

        /// <summary>
        /// Clears only the disabled flag, so HasManualAcceleration keeps its value; Reset then
        /// zeroes the pedal but leaves RawPedalPosition unchanged.
        /// </summary>
        public void ResetAll()
        {
            IsControlDisabled = false;

            Reset();
        }

        public void Reset()
        {
            PedalPosition = 0.0f;
        }

        #endregion Methods
    }
}
