/*
 * Turns touches on one part's handle box collider into events carrying a PartOpenerCommand, and
 * leaves the actual motion to the listeners. Initialize subscribes to the global touch event and
 * to the PartOpener's trigger and motion events, places and disables the collider, and creates the
 * command; Disable undoes this and drops the references. A Began touch that hits the handle arms a
 * grab, and the first Moved turns it into a drag whose positions are forwarded. Ended or Canceled
 * finishes the motion after a long drag, or toggles open/close after a tap or short drag. While a
 * motion runs, the opener sits in a preventer that blocks new grabs.
 */
using System;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Inputs;
using Drasario.Core.Platforms;
using Drasario.Game.Camera;
using Drasario.Core;
using FMODUnity;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Drasario.GCU3.Vehicles.PartsOpener
{
    public class PartOpenerTrigger : MonoBehaviour
    {
        [SerializeField] 
        private BoxCollider _handleCollider;
            
        private Vector3 _handlePullDirection = Vector3.zero;
        
        private PartState _partState = PartState.Closed;

        private Vector3 _rotationAxis = Vector3.zero;
        
        private Vector3 _handleOffset = Vector3.zero;

        [SerializeField] 
        private EventReference _openSound;

        [SerializeField] 
        private EventReference _closeSound;

        /// <summary>
        /// Set of objects that block touch handling; HandleTouched and taps do nothing while it is
        /// not empty.
        /// </summary>
        private Preventer<object> _touchPreventer = new Preventer<object>();
        private Transform _partTransform = null;
        /// <summary>
        /// Screen-space drag length in pixels, summed over Moved phases since the last Began;
        /// OnHandleReleased converts it to centimetres.
        /// </summary>
        private float _distance = 0f;
        /// <summary>
        /// True after a Began touch armed the handle and before the first Moved or the release
        /// consumes it.
        /// </summary>
        private bool _canGrabHandle = false;
        /// <summary>
        /// Non-null while a drag is in progress, which sends the release through OnHandleReleased
        /// instead of the tap path.
        /// </summary>
        private Collider _grabbedPart = null;
        private float _ratio = 0.0f;
        private float _maxAngle = 0.0f;
        private PartOpener _partOpener = null;
        private bool _isPartGrabbable = true;
        /// <summary>
        /// Reused raycast buffer of six entries, so at most six hits are examined per touch.
        /// </summary>
        private RaycastHit[] _hits;
        private PartOpenerCommand _partOpenerCommand = null;

        private const float RAYCAST_DISTANCE = 100.0f;
        
        private Action _handleGrabbedEvent;
        private Action<PartOpenerCommand> _handleReleasedEvent;
        private Action<PartState, PartOpenerCommand> _toggleOpenCloseEvent;
        private Action<PartOpenerCommand> _parametersSentEvent;
        private Action<Vector2, PartOpenerCommand> _grabMovedEvent;
        private Action<PartOpenerCommand> _motionFinishedEvent;
        
        /// <summary>
        /// Each add removes the handler before adding it, so subscribing the same delegate twice
        /// leaves one subscription; the other five events below follow the same pattern.
        /// </summary>
        public event Action HandleGrabbed
        {
            add
            {
                _handleGrabbedEvent -= value;
                _handleGrabbedEvent += value;
            }
            remove => _handleGrabbedEvent -= value;
        }
        
        public event Action<PartOpenerCommand> HandleReleased
        {
            add
            {
                _handleReleasedEvent -= value;
                _handleReleasedEvent += value;
            }
            remove => _handleReleasedEvent -= value;
        }

        public event Action<PartState, PartOpenerCommand> OpenCloseToggled
        {
            add
            {
                _toggleOpenCloseEvent -= value;
                _toggleOpenCloseEvent += value;
            }
            remove => _toggleOpenCloseEvent -= value;
        }
        
        public event Action<PartOpenerCommand> ParametersSent
        {
            add
            {
                _parametersSentEvent -= value;
                _parametersSentEvent += value;
            }
            remove => _parametersSentEvent -= value;
        }

        public event Action<Vector2, PartOpenerCommand> GrabMoved
        {
            add
            {
                _grabMovedEvent -= value;
                _grabMovedEvent += value;
            }
            remove => _grabMovedEvent -= value;
        }
        
        public event Action<PartOpenerCommand> MotionFinished
        {
            add
            {
                _motionFinishedEvent -= value;
                _motionFinishedEvent += value;
            }
            remove => _motionFinishedEvent -= value;
        }

        public Vector3 HandleOffset => _handleOffset;
        public Vector3 HandlePullDirection => _handlePullDirection;
        public PartState PartState => _partState;
        public PartOpenerCommand PartOpenerCommand => _partOpenerCommand;
        
        public void Initialize(Transform partTransform, float maxAngle, Vector3 rotationAxis, 
            Vector3 handleOffset, Vector3 pullDirection, PartOpener partOpener, bool isGrabbable, 
            float partClosedTreshold, float autoCloseRatio)
        {
            TouchDeviceInputManager.Instance.TouchEvent += OnTouch;
            
            _partTransform = partTransform;
            _maxAngle = maxAngle;
            _rotationAxis = rotationAxis;
            _handleOffset = handleOffset;
            _handlePullDirection = pullDirection;
            _partOpener = partOpener;
            _isPartGrabbable = isGrabbable;
            
            if (_partOpener != null)
            {
                _partOpener.EnableTriggers += EnableCollider;
                _partOpener.DisableTriggers += DisableCollider;
                _partOpener.MotionStarted += OnMotionStarted;
                _partOpener.MotionEnded += OnMotionEnded;
            }
            
            // The collider's centre sits at the handle offset in its local space, and the collider
            // starts disabled, so OnTouch stays inert until EnableCollider runs.
            _handleCollider.center = _handleOffset;
            _handleCollider.enabled = false;
            
            // Disable nulls the preventer and the hit buffer, so both are recreated here when a
            // disabled trigger is initialized again.
            if (_touchPreventer == null)
            {
                _touchPreventer = new Preventer<object>();
            }
            
            if (_hits == null)
            {
                _hits = new RaycastHit[6];
            }
            
            // We need to create the command after assigning it when initializing because we need to know if it has a trigger script on it
            _partOpenerCommand = new PartOpenerCommand(_ratio, _maxAngle, _rotationAxis, _partTransform, 
                _handleOffset, _partState, _partOpener, partClosedTreshold, autoCloseRatio, this);
        }
        
        public void Disable()
        {
            if (_partOpener != null)
            {
                _partOpener.EnableTriggers -= EnableCollider;
                _partOpener.DisableTriggers -= DisableCollider;
                _partOpener.MotionStarted -= OnMotionStarted;
                _partOpener.MotionEnded -= OnMotionEnded;
                _partOpener = null;
            }

            // The input manager is only reached when an instance exists, so Disable can still run
            // after it is gone.
            if (TouchDeviceInputManager.HasInstance)
            {
                TouchDeviceInputManager.Instance.TouchEvent -= OnTouch;
            }
            
            if (_touchPreventer != null)
            {
                _touchPreventer.Delete();
                _touchPreventer = null;
            }
            
            _hits = null;
            _grabbedPart = null;
            _partTransform = null;
            
            // Delete clears the command's links to the opener and to this trigger before the
            // reference is dropped.
            if (_partOpenerCommand != null)
            {
                _partOpenerCommand.Delete();
                _partOpenerCommand = null;
            }
        }
        
        private void AddPreventer(object obj)
        {
            _touchPreventer.Add(obj);
        }
        
        private void RemovePreventer(object obj)
        {
            if (_touchPreventer != null)
            {
                _touchPreventer.Remove(obj);
            }
        }

        private void OnTouch(Vector2 position, Vector2 deltaPosition, TouchPhase phase)
        {
            // Serves as the on/off switch for touch.
            if (!_handleCollider.enabled)
                return;

            // Stationary touches match no case and change nothing; Canceled is handled like Ended.
            switch (phase)
            {
                case TouchPhase.Began:
                    CheckForTouchedHandle(position);
                    break;

                case TouchPhase.Moved:
                    CheckForGrabbedHandle(deltaPosition, position);
                    break;

                case TouchPhase.Ended:
                case TouchPhase.Canceled:
                    CheckForHandleReleased();
                    break;
            }
        }
        
        public bool IsFacingHandle(Vector3 direction)
        {
            // True when the ray points against the pull direction, which is turned into world
            // space by this object's transform. With a pull direction of +x and a ray heading
            // along −x, the dot product is negative and the handle counts as faced.
            return direction.DotProduct(transform.TransformDirection(_handlePullDirection)) < 0.0f;
        }

        private void CheckForTouchedHandle(Vector2 position)
        {
            _distance = 0.0f;

            var initialTouchPos = new Vector3(position.x, position.y);

            Ray ray = CameraManager.Instance.MainCamera.ScreenPointToRay(initialTouchPos);
            
            int hitResults = UnityEngine.Physics.RaycastNonAlloc(ray, _hits, RAYCAST_DISTANCE);

            int triggerHitIndex = -1;
            // Only the first hit on the handle collider is acted on. It arms the grab when the ray
            // faces the handle, or when the part is closed whatever the facing; otherwise the loop
            // stops with nothing armed.
            for (int i = 0; i < hitResults; i++)
            {
                if (_hits[i].collider == _handleCollider)
                {
                    if (triggerHitIndex == -1)
                    {
                        triggerHitIndex = i;
                    }

                    if (IsFacingHandle(ray.direction))
                    {
                        HandleTouched();
                        return;
                    }

                    // We specifically need to check here if we're closed on our first hit, so that the user can automatically
                    // grab the handle close
                    if (i == triggerHitIndex && _partState == PartState.Closed)
                    {
                        HandleTouched();
                        return;
                    }

                    break;
                }
            }
        }
        
        public void HandleTouched(bool forceHandle = false)
        {
            // A forced call removes only the opener's entry, which lets the touch through during a
            // motion unless other objects still block it.
            if (forceHandle)
            {
                RemovePreventer(_partOpener);
            }

            if (!_touchPreventer.IsEmpty())
                return;
            
            // Arming sends ParametersSent with the command; the grab itself starts on the next
            // Moved phase.
            _canGrabHandle = true;
            _parametersSentEvent?.Invoke(_partOpenerCommand);
        }

        private void CheckForGrabbedHandle(Vector2 deltaPosition, Vector2 position)
        {
            _distance += deltaPosition.magnitude;

            if (_canGrabHandle)
            {
                OnHandleGrabbed();
            }

            // Positions go out only while this handle is grabbed and the part is grabbable. A
            // non-grabbable part still records the grab, so its release takes the drag-length
            // path.
            if (_grabbedPart == _handleCollider && _isPartGrabbable)
            {
                _grabMovedEvent?.Invoke(position, _partOpenerCommand);
            }
        }

        private void OnHandleGrabbed()
        {
            _canGrabHandle = false;
           
            if (_grabbedPart == null)
            {
                _grabbedPart = _handleCollider;
            }

            if (_isPartGrabbable)
            {
                _handleGrabbedEvent?.Invoke();
            }
        }

        public void CheckForHandleReleased()
        {
            // An active drag ends through OnHandleReleased. Otherwise an armed tap toggles the
            // part, unless the preventer blocks it, in which case the armed flag stays set.
            if (_grabbedPart != null)
            {
                OnHandleReleased();
                return;
            }
            
            if (!_touchPreventer.IsEmpty())
                return;
            
            if (_canGrabHandle)
            {
                _canGrabHandle = false;
                
                _toggleOpenCloseEvent?.Invoke(_partState, _partOpenerCommand);
            }
        }
        
        private void OnHandleReleased()
        {
            _handleReleasedEvent?.Invoke(_partOpenerCommand);
            
            _grabbedPart = null;

            var dpi = Screen.dpi;

            // Pixels divided by dots per inch give inches, which are then converted to
            // centimetres; at 400 dpi a 100-pixel drag is 0.25 inch before conversion. Drags of at
            // least 0.5 cm finish the motion, and shorter ones count as a tap and toggle the part.
            var inchesToCm = _distance / dpi * ScreenUtils.INCHES_TO_CM;

            // If we have moved a sufficient amount, end the motion
            if (inchesToCm >= 0.5f)
            {
                _motionFinishedEvent?.Invoke(_partOpenerCommand);
            }
            else
            {
                _toggleOpenCloseEvent?.Invoke(_partState, _partOpenerCommand);
            }
        }

        public void OnMotionEnded(float ratio)
        {
            _ratio = ratio;
        }

        public void OnMotionStarted(PartState partState)
        {
            // The old state is checked before it is replaced, so the open sound plays whenever a
            // motion starts while this trigger still holds Closed, whatever the new state is. Each
            // call creates a new sound handler.
            if (_partState == PartState.Closed)
            {
                var soundHandler = new FMODEventHandler();
                soundHandler.TryCreateInstance(in _openSound, transform, null, null, 0, 1f);
                soundHandler.TryStart();
            }

            _partState = partState;
        }
        
        public void OnCloseThresholdCrossed()
        {
            // The command sets Closed before it starts a close, and OnMotionStarted copies that
            // state here, so during a close this check passes and the sound plays once the
            // threshold is crossed.
            if (_partState == PartState.Closed)
            {
                var soundHandler = new FMODEventHandler();
                soundHandler.TryCreateInstance(in _closeSound, transform, null, null, 0, 1f);
                soundHandler.TryStart();
            }
        }
        
        /// <summary>
        /// Wired to the opener's EnableTriggers and DisableTriggers; the collider's enabled flag is
        /// what OnTouch checks.
        /// </summary>
        private void EnableCollider()
        {
            if (_handleCollider != null)
            {
                _handleCollider.enabled = true;
            }
        }
        
        private void DisableCollider()
        {
            if (_handleCollider != null)
            {
                _handleCollider.enabled = false;
            }
        }
        
        /// <summary>
        /// This handler and the two-argument OnMotionEnded below are wired to the opener's own
        /// events, while the public overloads are called by the command. Together they keep the
        /// opener in the preventer for the length of each motion.
        /// </summary>
        private void OnMotionStarted()
        {
           AddPreventer(_partOpener);
        }

        private void OnMotionEnded(float ratio, PartState state)
        {
            RemovePreventer(_partOpener);
        }
    }
}
