/*
 * Simulates two touch points with mouse and keyboard so pinch handling can run without a touch
 * screen. Sample either starts a gesture, choosing in priority order right mouse drag, mouse
 * wheel, or left button with an arrow key, or updates the running gesture until its input stops.
 * When the input stops, the state returns to None. IsPinching and the two positions report what
 * the last Sample produced, in screen pixels.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public class PincherSampler_Windows : IPincherSampler
    {
        private enum HackState
        {
            None = 0,
            RightButtonYTranslate = 1,
            MouseWheel = 2,
            LeftMouseButtonAndArrows = 3,
        }

        /* Members */
        private HackState _hackPinchState;
        private Vector2 _mousePosition;
        private Vector2 _motionCenter;
        private Vector2 _firstTouchPosition;
        private Vector2 _secondTouchPosition;
        private float _wheelPinchTimeLeft;
        private KeyCode _heldArrowKey;
        /// <summary>
        /// Sign of the last wheel step: 1 spreads the points apart and -1 draws them together.
        /// </summary>
        private float _wheelDirection = 1;
        /// <summary>
        /// Multiplier applied to the wheel motion per second.
        /// </summary>
        private float _wheelScrollSpeed = 3;


        /* Accessors */
        public sealed override bool IsPinching() { return _hackPinchState != HackState.None; }

        public sealed override Vector2 GetPosition1() { return _firstTouchPosition; }

        public sealed override Vector2 GetPosition2() { return _secondTouchPosition; }

        public sealed override void Sample()
        {
            // A new gesture only starts from None, so pressing another input during a gesture does
            // not switch modes.
            if (!IsPinching())
            {
                if (Input.GetMouseButton(1)/*right mouse button*/)
                {
                    _hackPinchState = HackState.RightButtonYTranslate;
                    _mousePosition = Input.mousePosition;
                    _motionCenter = _mousePosition;
                    // The points start 0.3 of the screen width on either side of the mouse, e.g.
                    // 300 pixels each way on a 1000-pixel-wide screen.
                    _firstTouchPosition = _motionCenter - (Vector2.right * Screen.width * 0.3f);
                    _secondTouchPosition = _motionCenter + (Vector2.right * Screen.width * 0.3f);
                }
                else if (Input.GetAxis("Mouse ScrollWheel") != 0f)
                {
                    _hackPinchState = HackState.MouseWheel;
                    // The wheel gesture lasts 0.08 seconds after the last scroll step.
                    _wheelPinchTimeLeft = 0.08f;
                    _wheelDirection = Input.GetAxis("Mouse ScrollWheel") < 0 ? -1 : 1;
                    _motionCenter = Input.mousePosition;
                    _firstTouchPosition = _motionCenter - new Vector2(Screen.width * 0.2f, Screen.height * 0.1f);
                    _secondTouchPosition = _motionCenter + new Vector2(Screen.width * 0.2f, Screen.height * 0.1f);
                }
                else if (Input.GetMouseButton(0)/*left mouse button*/)
                {
                    if (Input.GetKey(KeyCode.LeftArrow))
                    {
                        // The second point is pinned 20 pixels inside the screen edge the arrow
                        // points to, while the first follows the mouse.
                        _secondTouchPosition = new Vector2(20, Screen.height * 0.5f);
                        _heldArrowKey = KeyCode.LeftArrow;
                    }
                    else if (Input.GetKey(KeyCode.RightArrow))
                    {
                        _secondTouchPosition = new Vector2(Screen.width - 20, Screen.height * 0.5f);
                        _heldArrowKey = KeyCode.RightArrow;
                    }
                    else if (Input.GetKey(KeyCode.UpArrow))
                    {
                        _secondTouchPosition = new Vector2(Screen.width * 0.5f, Screen.height - 20);
                        _heldArrowKey = KeyCode.UpArrow;
                    }
                    else if (Input.GetKey(KeyCode.DownArrow))
                    {
                        _secondTouchPosition = new Vector2(Screen.width * 0.5f, 20);
                        _heldArrowKey = KeyCode.DownArrow;
                    }
                    else
                    {
                        // Vector2.zero marks that no arrow is held, so no gesture starts.
                        _secondTouchPosition = Vector2.zero;
                    }

                    if (_secondTouchPosition != Vector2.zero)
                    {
                        _hackPinchState = HackState.LeftMouseButtonAndArrows;
                        _firstTouchPosition = Input.mousePosition;
                    }
                }
            }
            else
            {
                if (_hackPinchState == HackState.RightButtonYTranslate && Input.GetMouseButton(1))
                {
                    Vector2 newMousePosition = Input.mousePosition;
                    // Moving the mouse up widens the pair by the same number of pixels and moving
                    // it down narrows it, but never below 50 pixels from the centre. Example: 300
                    // plus a 20-pixel rise gives 320.
                    float distanceToCenter = Mathf.Max(Vector2.Distance(_firstTouchPosition, _motionCenter) + (newMousePosition.y - _mousePosition.y), 50);

                    _firstTouchPosition = _motionCenter - (Vector2.right * distanceToCenter);
                    _secondTouchPosition = _motionCenter + (Vector2.right * distanceToCenter);
                    _mousePosition = newMousePosition;
                }
                else if (_hackPinchState == HackState.MouseWheel && _wheelPinchTimeLeft > 0)
                {
                    // Each frame, each point moves by 0.2 of the width and 0.1 of the height,
                    // times deltaTime, times 3. On a 1000×600 screen at 0.016 s per frame, that is
                    // about 9.6 and 2.9 pixels.
                    _firstTouchPosition -= new Vector2(Screen.width * 0.2f, Screen.height * 0.1f) * Time.deltaTime * _wheelDirection * _wheelScrollSpeed;
                    _secondTouchPosition += new Vector2(Screen.width * 0.2f, Screen.height * 0.1f) * Time.deltaTime * _wheelDirection * _wheelScrollSpeed;
                    _wheelPinchTimeLeft -= Time.deltaTime;
                    // Further scrolling refreshes the timer and may flip the direction, so
                    // continuous scrolling keeps the gesture alive.
                    if (Input.GetAxis("Mouse ScrollWheel") != 0f)
                    {
                        _wheelPinchTimeLeft = 0.08f;
                        _wheelDirection = Input.GetAxis("Mouse ScrollWheel") < 0 ? -1 : 1;
                    }
                }
                else if (_hackPinchState == HackState.LeftMouseButtonAndArrows && Input.GetMouseButton(/*left mouse button*/0) && Input.GetKey(_heldArrowKey))
                {
                    _firstTouchPosition = Input.mousePosition;
                }
                else
                {
                    // Releasing the input, or the wheel timer running out, ends the gesture. The
                    // points keep their last values, and a new gesture can start on the next
                    // Sample.
                    _hackPinchState = HackState.None;
                }
            }
        }
    }
}
