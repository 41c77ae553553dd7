/*
 * Rotates one openable part about a hinge axis, driven by an open ratio where 0 is closed and 1 is
 * fully open. Touch positions become a ratio by casting a screen ray onto a plane through the
 * handle's track, then projecting the hit onto the segment between the handle's closed and opened
 * positions. The two coroutines ease the ratio to 1 or 0 over a duration and call Rotate each
 * frame. They report start and end to the optional PartOpenerTrigger and to the PartOpener. Rotate
 * refreshes the axis, handle vectors and plane through ComputeSpatials, and the touch handling
 * reads these values.
 */
using System.Collections;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Camera;
using UnityEngine;
using Plane = UnityEngine.Plane;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Drasario.GCU3.Vehicles.PartsOpener
{
    public class PartOpenerCommand : IDeletable
    {
        private const EasingType PART_MOVEMENT_EASE = EasingType.Cubic;

        private Vector3 _rotationAxis = Vector3.zero;
        /// <summary>
        /// Rotate maps this linearly onto 0.._maxAngle, and touch dragging keeps it at least
        /// Mathf.Epsilon.
        /// </summary>
        private float _ratio = 0.0f;
        private float _maxAngle = 0.0f;
        private Transform _partTransform = null;
        private Vector3 _handleOffset = Vector3.zero;
        private PartState _partState = PartState.Closed;
        /// <summary>
        /// Gap between the ratio at grab time and the first touch ratio; 0 means none has been
        /// recorded yet.
        /// </summary>
        private float _offsetRatio = 0.0f;
        private PartOpener _opener = null;
        /// <summary>
        /// Compared with the falling progress t while closing; the first frame below it fires the
        /// close-threshold callbacks.
        /// </summary>
        private float _partClosedThreshold = 0.0f;
        private float _autoCloseRatio = 0.0f;
        private PartOpenerTrigger _trigger= null;
        private bool _isCommandPlaying = false;
        private bool _closeSoundPlayed = false;
        private Plane _handlePlane;
        private Vector3 _pivotToHandleClosed = Vector3.zero;
        private Vector3 _pivotToHandleOpened = Vector3.zero;

        /// <summary>
        /// World space rotation axis for the part
        /// </summary>
        private Vector3 _worldRotationAxis = Vector3.zero;

        public Transform PartTransform => _partTransform;
        public PartState PartState => _partState;

        public PartOpenerCommand(float ratio, float maxAngle, Vector3 rotationAxis,
            Transform partTransform, Vector3 handleOffset, PartState partState, PartOpener opener, 
            float partClosedThreshold, float autoCloseRatio, PartOpenerTrigger trigger = null)
        {
            _ratio = ratio;
            _maxAngle = maxAngle;
            _rotationAxis = rotationAxis;
            _partTransform = partTransform;
            _handleOffset = handleOffset;
            _partState = partState;
            _opener = opener;
            _partClosedThreshold = partClosedThreshold;
            _autoCloseRatio = autoCloseRatio;
            _trigger = trigger;
        }

        public void Delete()
        {
            _opener = null;
            _trigger = null;
        }

        private void MotionStarted()
        {
            _isCommandPlaying = true;
            _trigger?.OnMotionStarted(_partState);
            _opener.CallMotionStarted();
        }

        private void MotionEnded()
        {
            _isCommandPlaying = false;
            _trigger?.OnMotionEnded(_ratio);
            _opener.CallMotionEnded(_ratio, _partState);
           
        }

        public void ResetOffset()
        {
            _offsetRatio = 0.0f;
        }

        public void FinishMotion()
        {
            // With _autoCloseRatio 0.3, a ratio of 0.2 closes over 0.4 s and a ratio of 0.5 opens;
            // a ratio of exactly 0 takes the open branch.
            if (_ratio > 0f && _ratio <= _autoCloseRatio)
            {
                _opener.CloseOverTime(0.4f, this);
            }
            else
            {
                _opener.OpenOverTime(0.4f, this);
            }
        }

        public void Rotate()
        {
            if (_partTransform == null)
                return;

            ComputeSpatials();
            
            float angle = Mathf.Lerp(0.0f, _maxAngle, _ratio);
            // Resetting to identity makes the rotation absolute: with _maxAngle 80 and _ratio 0.5
            // the part sits at 40 degrees instead of gaining 40 each frame. Mathf.Lerp clamps, so
            // ratios above 1 stay at _maxAngle.
            _partTransform.localRotation = Quaternion.identity;
            _partTransform.RotateAround(_partTransform.position, _worldRotationAxis, angle);
        }

        private float EaseMovement(float value, float minValue, float maxValue, EasingType easeType)
        {
            // Normalizes value within the bounds, eases it, and maps it back, so the result stays
            // between minValue and maxValue; equal bounds give minValue because InverseLerp
            // returns 0.
            float start01 = Easing.EaseInOut(Mathf.InverseLerp(minValue, maxValue, value), easeType);
            float start = Mathf.Lerp(minValue, maxValue, start01);
            return start;
        }

        public void ComputeSpatials()
        {
            _worldRotationAxis = ComputeWorldAxis(_rotationAxis);
            ComputeVectors();
            ComputeHandlePlane();
        }

        private Vector3 ComputeWorldAxis(Vector3 localAxis)
        {
            if (_partTransform != null)
            {
                // The Vector3 becomes a Vector4 with w 0, so translation is dropped while the
                // part's rotation and scale still apply; the result is not normalized.
                return _partTransform.localToWorldMatrix * localAxis;
            }

            return Vector3.zero;
        }

        private void ComputeVectors()
        {
            if (_partTransform != null)
            {
                Vector3 partPosition = _partTransform.position;
                // This is the part transform itself, not a copy: the offset moves the part just
                // long enough to read the handle's world position. Skipping the subtraction would
                // leave the part displaced.
                Transform handleTransform = _partTransform;
                
                // Local offset that allows us to get the position of the handle in world space
                handleTransform.localPosition += _handleOffset;
                Vector3 handlePosition = handleTransform.position;
                
                // Go back to our local offset (we do this because we don't want to change our original handle offset settings)
                handleTransform.localPosition -= _handleOffset;
                
                _pivotToHandleClosed = handlePosition - partPosition;
                _pivotToHandleOpened = _pivotToHandleClosed.Rotate(_worldRotationAxis, _maxAngle);
            }
        }

        private void ComputeHandlePlane()
        {
            if (_partTransform != null)
            {
                Vector3 normal;
                // The opened-to-closed chord crossed with the axis gives a normal perpendicular to
                // both, so the plane through the opened point also contains the closed point and
                // the axis direction.
                Vector3 P = _pivotToHandleClosed - _pivotToHandleOpened;
                P = Vector3.Cross(P.normalized, _worldRotationAxis);
                normal = -P.normalized;
                
                _handlePlane = new Plane(normal, _partTransform.position + _pivotToHandleOpened);
            }
        }

        private Vector3 ProjectOnLine(Vector3 from, Vector3 to, Vector3 point)
        {
            Vector3 lineZeroPoint = point - from;
            Vector3 lineVector = to - from;
            return Vector3.Project(lineZeroPoint, lineVector) + from;
        }

        /// <summary>
        /// Allow us to compute a ratio from the touch input on the part handle
        /// </summary>
        public void ComputeRatioFromTouchInput(Vector2 position)
        {
            Ray touchRay = CameraManager.Instance.MainCamera.ScreenPointToRay(position);

            Vector3 projectedPoint = _handlePlane.GetProjectedPoint(touchRay, out bool intersection);
            if (intersection)
            {
                // The hit and both track ends are all relative to the part's position, so the
                // projection works in one frame; a ray that misses the plane leaves the ratio
                // unchanged.
                Vector3 partToTouch = projectedPoint - _partTransform.position;
                Vector3 closestPointToTouch = ProjectOnLine(_pivotToHandleClosed, _pivotToHandleOpened, partToTouch);

                Vector3 closestPointToTouchPartSpace = closestPointToTouch - _pivotToHandleClosed;
                Vector3 fromOpenToClose = _pivotToHandleOpened - _pivotToHandleClosed;

                // A positive dot keeps only points on the opened side of the closed position. The
                // ratio is the distance from the closed point over the chord length: 0.2 along a
                // 0.8 chord gives 0.25, and points beyond the opened end clamp to 1.
                if (Vector3.Dot(closestPointToTouchPartSpace, fromOpenToClose) > 0)
                {
                    float lengthClosestTouchPoint = Vector3.Distance(closestPointToTouch, _pivotToHandleClosed);
                    float partSpaceLength = Vector3.Distance(_pivotToHandleClosed, _pivotToHandleOpened);
                    float touchHandleRatio = Mathf.Clamp(lengthClosestTouchPoint / partSpaceLength, 0f, 1f);

                    // Only the first time we grab the handle do we record the offset between the press ratio
                    // and the returned ratio.
                    if (_offsetRatio == 0.0f)
                    {
                        float ratio = _ratio;
                        _offsetRatio = ratio - touchHandleRatio;
                    }
                    else
                    {
                        // Later calls add the stored offset so the part doesn't jump to the
                        // finger. A ratio of 0.6 grabbed at touch 0.25 stores 0.35, and a touch of
                        // 0.3 then gives 0.65; nothing clamps the sum at 1.
                        _ratio = Mathf.Max(touchHandleRatio + _offsetRatio, Mathf.Epsilon);
                    }
                }
            }
        }
        
        public IEnumerator OpenOverTimeCoroutine(float duration)
        {
            // The target state is set before MotionStarted so the trigger and the opener receive
            // Opened.
            _partState = PartState.Opened;
            MotionStarted();

            float startingRatio = _ratio;
            // Time starts at the share of duration already covered: with duration 0.4 and ratio
            // 0.5 it starts at 0.2, and t is eased over [startingRatio, 1].
            float time = Mathf.Lerp(0.0f, duration, startingRatio);

            while (time < duration)
            {
                time += Time.deltaTime;

                float t = Mathf.Lerp(0, 1, time / duration);

                _ratio = EaseMovement(t, startingRatio, 1.0f, PART_MOVEMENT_EASE);
                Rotate();
                yield return null;
            }

            MotionEnded();
        }

        public IEnumerator CloseOverTimeCoroutine(float duration)
        {
            _partState = PartState.Closed;
            MotionStarted();
            // Reset for each close so the threshold callbacks fire once per close motion.
            _closeSoundPlayed = false;
            
            float startingRatio = _ratio;
            // Time starts at duration × (1 − ratio), so t = 1 − time/duration begins at the
            // current ratio and falls to 0. Duration 0.4 and ratio 0.25 give a 0.1 s close.
            float time = Mathf.Lerp(duration, 0.0f, startingRatio);
       
            while (time < duration)
            {
                _worldRotationAxis = ComputeWorldAxis(_rotationAxis);
                
                time += Time.deltaTime;

                float t = Mathf.Lerp(1, 0, time / duration);
                if (t < _partClosedThreshold)
                {
                    if (!_closeSoundPlayed)
                    {
                        _closeSoundPlayed = true;
                        _trigger?.OnCloseThresholdCrossed();
                        _opener.PartCloseThresholdCrossed();
                    }
                }

                _ratio = EaseMovement(t, 0.0f, startingRatio, PART_MOVEMENT_EASE);
                Rotate();
                yield return null;
            }

            MotionEnded();
        }
    }
}
