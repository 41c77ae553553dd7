/*
 * Adds extra value steps to a horizontal slider while an arrow key is held and no selectable lies
 * in that direction. Each move event counts as part of the same hold if it has the same direction
 * and comes within 0.2 s of the last one. Extra steps start after 0.5 s and ramp up to 9 over the
 * next 2 s. These steps are added on top of whatever the move already does.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class SliderNavigationAccelerator : MonoBehaviour, IMoveHandler
    {
        /// <summary>
        /// Taken from the same GameObject in Awake; if it is missing, every move is ignored.
        /// </summary>
        private Slider _slider;

        private const float HOLD_BREAK_GAP = 0.2f;
        /// <summary>
        /// Starting at float.MinValue makes the first event always count as a new press.
        /// </summary>
        private float _lastMoveTime = float.MinValue;
        private MoveDirection _lastDirection = MoveDirection.None;

        private const float ACCELERATION_DELAY = 0.5f;
        private const float ACCELERATION_RAMP_DURATION = 2f;
        private const int MAX_EXTRA_STEPS = 9; // 1 normal + 9 accelerated = 10 total per Left/Right arrow
        private float _holdStartTime;

        private void Awake()
        {
            _slider = GetComponent<Slider>();
        }

        public void OnMove(AxisEventData eventData)
        {
            // Skip sliders that don't respond to horizontal input;
            // on a vertical slider, Left/Right flow through to navigation.
            if (_slider == null || !_slider.IsActive() || !_slider.IsInteractable())
            {
                return;
            }

            var isHorizontalSlider = _slider.direction == Slider.Direction.LeftToRight
                || _slider.direction == Slider.Direction.RightToLeft;
            if (!isHorizontalSlider)
            {
                return;
            }

            var dir = eventData.moveDir;
            // Only arrows with no neighbour in that direction are accelerated; arrows that lead to
            // another selectable are left alone.
            var isEdgeArrow = (dir == MoveDirection.Left
                    && _slider.FindSelectableOnLeft() == null)
                || (dir == MoveDirection.Right
                    && _slider.FindSelectableOnRight() == null);
            if (!isEdgeArrow)
            {
                return;
            }

            var now = Time.unscaledTime;

            // If the direction changed or enough time passed since the last input, it's a new press - reset
            if (dir != _lastDirection || now - _lastMoveTime > HOLD_BREAK_GAP)
            {
                _holdStartTime = now;
            }

            _lastDirection = dir;
            _lastMoveTime = now;

            var holdDuration = now - _holdStartTime;
            var t = Mathf.Clamp01((holdDuration - ACCELERATION_DELAY) / ACCELERATION_RAMP_DURATION);
            // Example: a hold of 1.5 s gives t = (1.5 - 0.5) / 2 = 0.5, so 4.5 rounds to 4 extra
            // steps (Mathf rounds halves to even).
            var extraSteps = Mathf.RoundToInt(t * MAX_EXTRA_STEPS);

            if (extraSteps <= 0)
            {
                return;
            }

            // Whole-number sliders move by 1 per step; others move by 10% of the range, so 4 extra
            // steps on 0..1 add 0.4.
            var step = _slider.wholeNumbers ? 1f : (_slider.maxValue - _slider.minValue) * 0.1f;
            var sign = dir == MoveDirection.Right ? 1f : -1f;

            // Flip for reverse direction sliders
            if (_slider.direction == Slider.Direction.RightToLeft)
            {
                sign = -sign;
            }

            // The Slider.value setter clamps to its min and max and raises onValueChanged when the
            // value changes.
            _slider.value += sign * step * extraSteps;
        }
    }
}
