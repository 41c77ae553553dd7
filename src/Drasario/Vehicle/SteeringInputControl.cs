/*
 * Holds one vehicle's steering input: position and raw position clamped to -1 to 1, an unclamped
 * velocity, and flags for disabled and reversed control. PositionWithReversed applies the reversal
 * on read, so the stored position keeps its original sign. ResetAll clears both flags before Reset
 * zeroes position and velocity.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class SteeringInputControl : InputControl
    {
        #region Fields

        private bool _isControlDisabled;

        private bool _isControlReversed;

        private float _position;

        private float _rawPosition;

        private float _velocity;

        #endregion Fields



        #region Properties

        public bool IsControlDisabled
        {
            get { return _isControlDisabled; }
            set { _isControlDisabled = value; }
        }

        public bool IsControlReversed
        {
            get { return _isControlReversed; }
            set { _isControlReversed = value; }
        }

        public float Position
        {
            get { return _position; }
            set { _position = Mathf.Clamp(value, -1.0f, 1.0f); }
        }

        public float RawPosition
        {
            get { return _rawPosition; }
            set { _rawPosition = Mathf.Clamp(value, -1.0f, 1.0f); }
        }

        /// <summary>
        /// Stored without clamping, unlike the positions.
        /// </summary>
        public float Velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }

        /// <summary>
        /// With Position at 0.4 and reversal on, this returns -0.4; clamping already happened on
        /// write, so the result stays within -1 to 1.
        /// </summary>
        public float PositionWithReversed
        {
            get { return IsControlReversed ? -Position : Position; }
        }

        #endregion Properties



        #region Methods

        public void ResetAll()
        {
            IsControlDisabled = false;
            IsControlReversed = false;

            Reset();
        }

        public void Reset()
        {
            Position = 0.0f;
            Velocity = 0.0f;
        }

        #endregion Methods
    }
}
