/*
 * Holds a single clutch value clamped to the range 0 to 1; ResetAll and Reset both just set it
 * back to zero.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class ClutchInputControl : InputControl
    {
        #region Fields

        private float _position;

        #endregion Fields



        #region Properties

        public float Position
        {
            get { return _position; }
            set { _position = Mathf.Clamp(value, 0.0f, 1.0f); }
        }

        #endregion Properties



        #region Methods

        public void ResetAll()
        {
            Reset();
        }

        public void Reset()
        {
            Position = 0.0f;
        }

        #endregion Methods
    }
}
