/*
 * Moves a UI element by a fixed offset when switched on and back to its first recorded local
 * position when switched off, after the base switcher has handled the call.
 */
using UnityEngine;

namespace Drasario.CoreUI
{
    public class PositionOffsetSwitcher : Core.ISwitcher
    {
        [SerializeField]
        private RectTransform _rectTransform = null;

        [SerializeField]
        private Vector3 _offset = Vector3.zero;

        private bool _initialized = false;
        private Vector3 _initialPosition;

        public override void Switch(bool isOn)
        {
            base.Switch(isOn);

            if (_rectTransform != null)
            {
                // The base position is captured only on the first Switch call, so repeated on
                // calls do not stack the offset. For example, from (10,0,0) with offset (0,5,0),
                // on gives (10,5,0) and off returns (10,0,0).
                if (!_initialized)
                {
                    _initialPosition = _rectTransform.localPosition;
                    _initialized = true;
                }

                if (isOn)
                {
                    _rectTransform.localPosition = _initialPosition + _offset;
                }
                else
                {
                    _rectTransform.localPosition = _initialPosition;
                }
            }
            else
            {
                Common.Logger.LogError(GetType().ToString(), "RectTransform not set!");
            }
        }
    }
}
