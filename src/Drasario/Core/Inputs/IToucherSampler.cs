/*
 * Abstracts one tracked touch slot behind a sampler whose Sample call refreshes its state once per
 * frame, after which the getters report that slot's count, position, delta, phase, finger id and
 * pressure. The static factory always builds the Windows variant, which fakes touches from the
 * mouse and numeric keypad: slot 0 follows the left mouse button, slot 1 follows the keypad
 * arrows, and any other slot never touches. All Windows samplers share one static count of active
 * fake touches, raised when a touch begins and lowered once it has fully ended.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public abstract class IToucherSampler
    {
        protected Toucher _selfTapper;
        protected int _touchIndex;

        /// <summary>
        /// Builds the sampler for one slot and binds it to its owning Toucher; touchIndex is kept
        /// as the slot index, which the Windows variant also reports as its finger id.
        /// </summary>
        public static IToucherSampler InstantiateSpecializedSampler(Toucher selfTapper, int touchIndex)
        {
            IToucherSampler returnSampler = new ToucherSampler_Windows();
            if (returnSampler != null)
            {
                returnSampler.Init(selfTapper, touchIndex);
            }
            return returnSampler;
        }

        protected virtual void Init(Toucher tapper, int touchIndex)
        {
            _selfTapper = tapper;
            _touchIndex = touchIndex;
        }

        public abstract int GetTouchCount();
        public abstract bool IsTouching();
        public abstract Vector2 GetTouchPosition();
        public abstract Vector2 GetTouchDeltaPosition();
        public abstract TouchPhase GetTouchPhase();
        public abstract int GetFingerId();
        public abstract float GetPressure();

        /// <summary>
        /// Must run before the getters each frame, since they only return the values stored by the
        /// last Sample.
        /// </summary>
        public abstract void Sample();
    }

    /// <summary>
    /// Emulate Touchs with Mouse and keys on windows platform
    /// </summary>
    public class ToucherSampler_Windows : IToucherSampler
    {
        /// <summary>
        /// Shared by every Windows sampler instance, so GetTouchCount on any of them returns the
        /// number of slots currently touching.
        /// </summary>
        static int FakeTouchCount = 0;

        public ToucherSampler_Windows()
        {

        }

        public sealed override int GetTouchCount()
        {
            return ToucherSampler_Windows.FakeTouchCount;
        }
        public sealed override bool IsTouching()
        {
            return _touching;
        }
        public sealed override Vector2 GetTouchPosition()
        {
            return _fakeTouchPosition;
        }
        public sealed override Vector2 GetTouchDeltaPosition()
        {
            return _fakeTouchDeltaPosition;
        }
        public sealed override TouchPhase GetTouchPhase()
        {
            return _fakeTouchPhase;
        }
        public sealed override int GetFingerId()
        {
            return _touchIndex;
        }

        public sealed override float GetPressure()
        {
            // Mouse and keys carry no pressure, so a constant full pressure is reported.
            return 1;
        }

        private Vector2 _fakeTouchPosition = Vector2.zero;
        private Vector2 _fakeTouchDeltaPosition = Vector2.zero;
        private TouchPhase _fakeTouchPhase;
        private bool _touching = false;
        
        public sealed override void Sample()
        {
            bool currentTouching = false;
            Vector2 currentPos = Vector2.zero;
            // Slot 0 touches only while the left button is held, the right button is not, and the
            // pointer lies on screen.
            if(_touchIndex == 0)
            {
                if (Input.GetMouseButton(0) && !Input.GetMouseButton(1) && Platforms.ScreenUtils.IsOnScreen(Input.mousePosition))
                {
                    currentTouching = true;
                    currentPos = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                }
            }
            else if(_touchIndex == 1)
            {
                // Slot 1 touches while a keypad key is held, placing the touch 20 pixels in from
                // the middle of the left, right, top or bottom edge; on a 1920x1080 screen Keypad6
                // gives (1900, 540). Earlier keys in the chain win when several are held.
                if (Input.GetKey(KeyCode.Keypad4))
                {
                    currentPos = new Vector2(20, Screen.height * 0.5f);
                }
                else if (Input.GetKey(KeyCode.Keypad6))
                {
                    currentPos = new Vector2(Screen.width - 20, Screen.height * 0.5f);
                }
                else if (Input.GetKey(KeyCode.Keypad8))
                {
                    currentPos = new Vector2(Screen.width * 0.5f, Screen.height - 20);
                }
                else if (Input.GetKey(KeyCode.Keypad2))
                {
                    currentPos = new Vector2(Screen.width * 0.5f, 20);
                }
                else
                {
                    currentPos = Vector2.zero;
                }

                // A zero position stands for "no key held", since none of the key positions is the
                // origin.
                currentTouching = currentPos != Vector2.zero;
            }
            
            if (currentTouching)
            {
                // Delta is measured against the previous sample's position before that position is
                // overwritten.
                _fakeTouchDeltaPosition = currentPos - _fakeTouchPosition;
                _fakeTouchPosition = currentPos;
                // On the first touching frame the phase is Began, the delta is forced to zero so
                // the jump from the last release point is not reported as movement, and the shared
                // count rises.
                if (!_touching)
                {
                    _fakeTouchPhase = TouchPhase.Began;
                    _touching = true;
                    _fakeTouchDeltaPosition = Vector2.zero;
                    FakeTouchCount++;
                }
                else
                {
                    // Later frames are Stationary when the position did not change and Moved
                    // otherwise.
                    _fakeTouchPhase = _fakeTouchDeltaPosition.magnitude <= Mathf.Epsilon ? TouchPhase.Stationary : TouchPhase.Moved;
                }
            }
            else
            {
                // Releasing takes two samples: the first sets Ended while IsTouching still reports
                // true, so consumers see the end phase; the next, once IsOver holds for the stored
                // phase, clears the touch and lowers the shared count.
                if(_touching && !_fakeTouchPhase.IsOver())
                {
                    _fakeTouchPhase = TouchPhase.Ended;
                }
                else if(_touching)
                {
                    _touching = false;
                    FakeTouchCount--;
                }
            }
        }
    }
}
