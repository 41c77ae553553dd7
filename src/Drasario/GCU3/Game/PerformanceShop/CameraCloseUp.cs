/*
 * Orbits this object, which holds a Cinemachine virtual camera, around a target point: either an
 * offset world position or an offset transform that LateUpdate follows. Touch, pinch, pointer-drag
 * and gamepad handlers only write intent into shared state: accumulated touch motion, a velocity
 * with inertia, and a wanted distance. Each Update turns that state into a frame step. It
 * recomputes the allowed distance range from the optional external and internal limit objects and
 * a trigger raycast, applies the clamped distance, then orbits by the frame's yaw and pitch.
 * Motion preventers and the pause state gate every input. Movement also stays locked until the
 * render camera has reached this camera's position.
 */
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Game.Camera;
using UnityEngine;
using Utility = Drasario.Core.Inputs.Utility;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class CameraCloseUp : MonoBehaviour, IPausable
    {
        /// <summary>
        /// Each motion is a single bit so callers can combine them. Any sets every bit, so it
        /// covers Move, Zoom and any later bit.
        /// </summary>
        [System.Flags]
        public enum PreventedMotion
        {
            Move = 1 << 0,
            Zoom = 1 << 1,
            Any = int.MaxValue
        }

        /// <summary>
        /// Number of single-bit motions. The static constructor sets it to the enum's value count
        /// minus one, which excludes Any. With Move, Zoom and Any that gives 2, so the preventer
        /// loops test bits 0 and 1.
        /// </summary>
        private static readonly int MotionsCount;
        [Tooltip("Set this to the amount of distance at which we consider the camera to not moving between two frames to enable the rotation inputs.")]
        [SerializeField] private float _epsilonDistance = 0.01f;
        [SerializeField] private float _maxDistanceToCollider = 4f;
        [SerializeField] private float _rayOriginBackDistance = 5f;
        [SerializeField] private float _collisionOffsetDistance = 0.5f;
        [SerializeField] private bool _enableCollisionTest = true;
        [SerializeField] private float _distancePerPinchRatio = 20f;
        [SerializeField] private float _touchSensitivityMinDistance = 100f;
        [SerializeField] private float _touchSensitivityMaxDistance = 300f;
        [SerializeField] private float _inertiaDuration = 0.2f;
        [SerializeField] private float _inertiaBuildDuration = 0.05f;
        [SerializeField] private float _minPitch = 20f;
        [SerializeField] private float _maxPitch = 35f;
        [SerializeField] private float _YOffset = 0.5f;
        [SerializeField] private float _XOffset = 0f;
        [SerializeField] private float _worldMinAltitude;
        [SerializeField] private float _minDistance = 0.1f;
        [SerializeField] private float _stickAppliedVelocity = 100f;
        [SerializeField] private float _gamepadZoomVelocity = 5f;
        [SerializeField] private float _stickDeadZone = 0.2f;
        [SerializeField] private float _remoteAppliedVelocity = 0.475f;
        [SerializeField] private float _startingPitchRatio = 0.5f;

        [Header("UI Drag settings")]
        [SerializeField] private float _dragMoveSensitivity = 0.03f;
        [SerializeField] private float _dragZoomSensitivity = 0.05f;

        private CinemachineVirtualCamera _camera;
        private UnityEngine.Camera _renderCamera;
        private bool _paused;
        /// <summary>
        /// One preventer set per single motion bit, keyed by the bit's int value. A motion is
        /// allowed only while its set is empty.
        /// </summary>
        private Dictionary<int, Preventer<object>> _motionsPreventers = new Dictionary<int, Preventer<object>>
        {
            { (int)PreventedMotion.Move, new Preventer<object>() },
            { (int)PreventedMotion.Zoom, new Preventer<object>() }
        };
        private Transform _targetTransform;
        private Vector3 _targetPosition = Vector3.zero;
        private bool _touching;
        /// <summary>
        /// Screen-space motion summed from touch and pinch callbacks between two Updates. Update
        /// consumes and resets it only while _touching.
        /// </summary>
        private Vector2 _touchMotion = Vector2.zero;
        private Vector2 _screenInvRatio = Vector2.zero;
        private bool _inertia;
        /// <summary>
        /// Seconds the finger has been held without moving. Update uses it to bleed off velocity
        /// while the touch stays down.
        /// </summary>
        private float _timeStatic;
        /// <summary>
        /// Orbit velocity per second (x = yaw, y = pitch). It carries inertia after release or
        /// after a gamepad stick push.
        /// </summary>
        private Vector2 _currentVelocity = Vector2.zero;
        /// <summary>
        /// SmoothDamp state for _currentVelocity. StopMove and pinch release reset it so a new
        /// damping run starts from rest.
        /// </summary>
        private Vector2 _currentInertiaVelocity = Vector2.zero;
        private Vector3MeanBuffer _stickInputBuffer = new Vector3MeanBuffer(3);
        private float _currentDistance;
        /// <summary>
        /// Target distance written by zoom inputs. ComputeMinMaxDistance clamps it each Update and
        /// ChangeDistance applies it to become _currentDistance.
        /// </summary>
        private float _wantedDistance;
        private float _currentMinDistance;
        private float _currentMaxDistance;
        private float _currentSensitivity;
        private float _currentDistanceRatio = 1f;
        private CoroutineEx _zoomCoroutine;
        private bool _useCamLimitsExtern = true;
        /// <summary>
        /// Pitch tracked here rather than read back from the transform. The clamps in ApplyMomentum
        /// and GetConstrainedPitchAngle are relative to this value.
        /// </summary>
        private float _currentPitch;
        private OrbitalCamLimitsExtern _camLimitsExtern;
        private OrbitalCamLimitsIntern _camLimitsIntern;
        private Ray _ray;
        private RaycastHit _rayHitInfo;
        /// <summary>
        /// Set once the render camera comes within _epsilonDistance of this transform. Until then
        /// CanMove is false, which blocks moving and zooming.
        /// </summary>
        private bool _hasReachedEpsilonDistance;

        private SlideEvent _slideEvent;
        public delegate void SlideEvent(Vector2 motion);

        /// <summary>
        /// Subscribers receive every nonzero per-callback touch motion while a touch is in
        /// progress.
        /// </summary>
        public event SlideEvent Slide
        {
            add
            {
                _slideEvent += value;
            }
            remove
            {
                _slideEvent -= value;
            }
        }

        #region Properties

        /// <summary>
        /// Negative values are stored as 0. This is also the upper clamp for the collision-derived
        /// minimum distance.
        /// </summary>
        public float MaxDistanceToCollider
        {
            get
            {
                return _maxDistanceToCollider;
            }
            set
            {
                _maxDistanceToCollider = Mathf.Max(value, 0f);
            }
        }

        public bool EnableCollisionTest
        {
            get
            {
                return _enableCollisionTest;
            }
            set
            {
                _enableCollisionTest = value;
            }
        }

        public float RayOriginBackDistance
        {
            get
            {
                return _rayOriginBackDistance;
            }
            set
            {
                _rayOriginBackDistance = value;
            }
        }

        public float CollisionOffsetDistance
        {
            get
            {
                return _collisionOffsetDistance;
            }
            set
            {
                _collisionOffsetDistance = value;
            }
        }

        public float DistancePerPinchRatio
        {
            get
            {
                return _distancePerPinchRatio;
            }
            set
            {
                _distancePerPinchRatio = value;
            }
        }

        public float TouchSensitivityMinDistance
        {
            get
            {
                return _touchSensitivityMinDistance;
            }
            set
            {
                _touchSensitivityMinDistance = value;
            }
        }

        public float TouchSensitivityMaxDistance
        {
            get
            {
                return _touchSensitivityMaxDistance;
            }
            set
            {
                _touchSensitivityMaxDistance = value;
            }
        }

        public float InertiaDurationOnRelease
        {
            get
            {
                return _inertiaDuration;
            }
            set
            {
                _inertiaDuration = value;
            }
        }

        public float InertiaSpeedBuildDuration
        {
            get
            {
                return _inertiaBuildDuration;
            }
            set
            {
                _inertiaBuildDuration = value;
            }
        }

        /// <summary>
        /// Raising the minimum above the maximum drags the maximum up with it. For example, max 35
        /// and a new min of 40 leave both at 40.
        /// </summary>
        public float MinPitch
        {
            get
            {
                return _minPitch;
            }
            set
            {
                _minPitch = value;
                _maxPitch = Mathf.Max(_maxPitch, _minPitch);
            }
        }

        /// <summary>
        /// Lowering the maximum below the minimum drags the minimum down, keeping MinPitch &lt;=
        /// MaxPitch.
        /// </summary>
        public float MaxPitch
        {
            get
            {
                return _maxPitch;
            }
            set
            {
                _maxPitch = value;
                _minPitch = Mathf.Min(_minPitch, _maxPitch);
            }
        }

        public float YOffset
        {
            get
            {
                return _YOffset;
            }
            set
            {
                _YOffset = value;
            }
        }

        public float XOffset
        {
            get
            {
                return _XOffset;
            }
            set
            {
                _XOffset = value;
            }
        }

        public float WorldMinAltitude
        {
            get
            {
                return _worldMinAltitude;
            }
            set
            {
                _worldMinAltitude = value;
            }
        }

        public float MinDistance
        {
            get
            {
                return _minDistance;
            }
            set
            {
                _minDistance = value;
            }
        }

        public float CurrentMinDistance
        {
            get
            {
                return _currentMinDistance;
            }
        }

        public float CurrentDistance
        {
            get
            {
                return _currentDistance;
            }
        }

        [HideInInspector]
        public CinemachineVirtualCamera Camera
        {
            get
            {
                if (_camera == null)
                {
                    _camera = GetComponent<CinemachineVirtualCamera>();
                }

                return _camera;
            }
        }

        public bool CanMove
        {
            // Also false until the render camera has reached this camera, so no input can orbit or
            // zoom before that.
            get
            {
                return _motionsPreventers[(int)PreventedMotion.Move].IsEmpty() && _hasReachedEpsilonDistance;
            }
        }

        public bool CanZoom
        {
            get
            {
                return _motionsPreventers[(int)PreventedMotion.Zoom].IsEmpty();
            }
        }

        public Transform TargetTransform
        {
			get
			{
				return _targetTransform;
			}
			private set
			{
                _targetTransform = value;
			}
        }
        public Vector3 TargetPosition
        {
            get
            {
                return _targetPosition;
            }
        }

        /// <summary>
        /// True from a distance ratio of 0.99 upward. With min 0.1 and max 4 that is any distance
        /// of about 3.96 or more.
        /// </summary>
        public bool IsAtMaxDistance
        {
            get
            {
                return _currentDistanceRatio >= 0.99f;
            }
        }

        public float CurrentDistanceRatio
        {
            get
            {
                return _currentDistanceRatio;
            }
        }

        public float StickAppliedVelocity
        {
            get
            {
                return _stickAppliedVelocity;
            }
            set
            {
                _stickAppliedVelocity = value;
            }
        }

        public float GamepadZoomVelocity
        {
            get
            {
                return _gamepadZoomVelocity;
            }
            set
            {
                _gamepadZoomVelocity = value;
            }
        }

        public float StickDeadZone
        {
            get
            {
                return _stickDeadZone;
            }
            set
            {
                _stickDeadZone = value;
            }
        }

        public float RemoteAppliedVelocity
        {
            get
            {
                return _remoteAppliedVelocity;
            }
            set
            {
                _remoteAppliedVelocity = value;
            }
        }

        /// <summary>
        /// Stored clamped to 0..1. LookAt uses it to pick the start pitch between MinPitch and
        /// MaxPitch.
        /// </summary>
        public float StartingPitchRatio
        {
            get
            {
                return _startingPitchRatio;
            }
            set
            {
                _startingPitchRatio = Mathf.Clamp01(value);
            }
        }

        /// <summary>
        /// Only consulted by SetCamLimitsExtern. Turning it off later does not drop limits that are
        /// already set.
        /// </summary>
        public bool UseCamLimitsExtern
        {
            get
            {
                return _useCamLimitsExtern;
            }
            set
            {
                _useCamLimitsExtern = value;
            }
        }

        /// <summary>
        /// Writing this moves the pitch clamp's reference point without moving the camera.
        /// </summary>
        public float CurrentPitch
        {
            get
            {
                return _currentPitch;
            }
            set
            {
                _currentPitch = value;
            }
        }

        #endregion

        static CameraCloseUp()
        {
            MotionsCount = System.Enum.GetValues(typeof(PreventedMotion)).Length - 1;
        }

        /// <summary>
        /// Sensitivity starts at its far-distance value until the first ChangeDistance.
        /// </summary>
        private void Start()
        {
            _screenInvRatio.x = 1f / Screen.width;
            _screenInvRatio.y = 1f / Screen.width;
            _currentSensitivity = TouchSensitivityMaxDistance;

            ComputeMinMaxDistance();
        }

        private void OnDestroy()
        {
            _camera = null;
            _motionsPreventers.Clear();
            _targetTransform = null;
            _camLimitsExtern = null;
            _camLimitsIntern = null;
            _stickInputBuffer.Clear();
            _stickInputBuffer = null;
            _slideEvent = null;
            _renderCamera = null;
        }

        /// <summary>
        /// If the game is already paused when this component is enabled, it pauses itself before
        /// registering, so it never runs a frame out of sync.
        /// </summary>
        private void OnEnable()
        {
            ComputeMinMaxDistance();
            _currentSensitivity = TouchSensitivityMaxDistance;

            if (IGameManager.HasInstance && IGameManager.Instance.IsPaused())
                OnGamePaused();

            PauseManager.Instance.RegisterPausable(this);
        }

        /// <summary>
        /// Clearing the epsilon flag makes the next enable wait again for the render camera to
        /// arrive. Resuming here lets the next OnEnable re-check the real pause state, and
        /// StopMove(false) drops any velocity.
        /// </summary>
        private void OnDisable()
        {
            PauseManager.Instance.UnregisterPausable(this);

            _hasReachedEpsilonDistance = false;
            if (_paused)
                OnGameResumed();

            StopMove(false);
        }

        private void Update()
        {
            if (_paused)
            {
                return;
            }

			// ReferenceEquals skips Unity's overloaded null, so the lookup happens only once. The
			// next check uses the overloaded != and so skips a destroyed camera.
			if (ReferenceEquals(_renderCamera, null))
			{
                _renderCamera = CameraManager.Instance.GetMainFrame().Camera;
            }

            if (!_hasReachedEpsilonDistance && _renderCamera != null)
            {
                if (Vector3.Distance(_renderCamera.transform.position, transform.position) < _epsilonDistance)
                {
                    _hasReachedEpsilonDistance = true;
                }
            }

            Vector2 velocity = Vector2.zero;

            GameControllerUpdate();

            // While touching, each frame with motion converts screen pixels into an orbit step.
            // For example, 50 px of x motion on a 1000 px wide screen at sensitivity 300 gives a
            // yaw step of 15. The per-second velocity is eased toward that step over
            // InertiaSpeedBuildDuration.
            if (_touching)
            {
                if (_touchMotion != Vector2.zero)
                {
                    _timeStatic = 0f;

                    velocity = _touchMotion.Multiply(_screenInvRatio) * _currentSensitivity;

                    Vector3 currentRealVelocity = velocity / Time.deltaTime;
                    _currentVelocity.x = Mathf.SmoothDamp(_currentVelocity.x, currentRealVelocity.x, ref _currentInertiaVelocity.x, InertiaSpeedBuildDuration);
                    _currentVelocity.y = Mathf.SmoothDamp(_currentVelocity.y, currentRealVelocity.y, ref _currentInertiaVelocity.y, InertiaSpeedBuildDuration);

                    _touchMotion = Vector2.zero;
                }
                else
                {
                    // A held but still finger decays velocity with a Lerp factor of _timeStatic /
                    // InertiaDurationOnRelease. Lerp clamps the factor at 1, so with the 0.2 s
                    // default the velocity is zero once the finger has been still for 0.2 s. A
                    // zero duration zeroes it at once.
                    _timeStatic += Time.deltaTime;
                    if (_currentVelocity != Vector2.zero)
                    {
                        float inertiaRatio = 1f;
						if (InertiaDurationOnRelease != 0f)
						{
							inertiaRatio = _timeStatic / InertiaDurationOnRelease;
						}

						_currentVelocity = Vector2.Lerp(_currentVelocity, Vector2.zero, inertiaRatio);
                    }
                }
            }
            else if (_inertia)
            {
                _currentVelocity.x = Mathf.SmoothDamp(_currentVelocity.x, 0f, ref _currentInertiaVelocity.x, InertiaDurationOnRelease);
                _currentVelocity.y = Mathf.SmoothDamp(_currentVelocity.y, 0f, ref _currentInertiaVelocity.y, InertiaDurationOnRelease);

                if (_currentVelocity == Vector2.zero)
                {
                    _inertia = false;
                }
				else
				{
					velocity = _currentVelocity * Time.deltaTime;
				}
            }

            // Order matters here: the range is refreshed and the wanted distance clamped before
            // the distance is applied, and ApplyMomentum then reads that new distance when
            // computing its pitch limit.
            ComputeMinMaxDistance();
            ChangeDistance(_wantedDistance);
            ApplyMomentum(velocity);
        }

        /// <summary>
        /// Pitch is clamped before orbiting, and momentum.y is replaced by the real pitch change.
        /// For example, pitch 30 with momentum.y 12 and limits 20..35 becomes pitch 20, and the
        /// camera orbits by -10 around its right axis. Yaw is applied around world up and may then
        /// be limited by the external yaw limits.
        /// </summary>
        private void ApplyMomentum(Vector2 momentum)
        {
            float minPitch = ComputeConstrainedMinPitch();
            float newCurrentPitch = Mathf.Clamp(_currentPitch - momentum.y, minPitch, MaxPitch);
            momentum.y = newCurrentPitch - _currentPitch;
            _currentPitch = newCurrentPitch;

            Vector3 newPosition;
            newPosition = transform.position.OrbitAround(_targetPosition, transform.right, momentum.y);
            newPosition = newPosition.OrbitAround(_targetPosition, Vector3.up, momentum.x);

			if (_camLimitsExtern != null && _camLimitsExtern.UseYawLimits)
			{
                newPosition = _camLimitsExtern.ClampYaw(_targetPosition, transform.position, newPosition);
            }

            transform.position = newPosition;
            transform.LookAt(_targetPosition);
        }

        private void LateUpdate()
        {
            if (_paused)
            {
                return;
            }

            // Shifting the camera by the target's movement keeps the camera-to-target offset, so
            // following a moving transform does not change the orbit angle or the distance.
            if (TargetTransform != null)
            {
                Vector3 previousPosition = _targetPosition;
                _targetPosition = OffsetPosition(TargetTransform.position);
                transform.position += _targetPosition - previousPosition;
            }
        }

        private void GameControllerUpdate()
        {

        }

        #region IPausable

        /// <summary>
        /// Dropping the touch and all velocity means nothing resumes with stale momentum after
        /// unpause.
        /// </summary>
        public void OnGamePaused()
        {
            _touching = false;

            _paused = true;
            StopMove(false);
        }

        public void OnGameResumed()
        {
            _paused = false;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Adds the preventer to each single motion bit present in the mask. If movement becomes
        /// blocked mid-touch, the touch and velocity are cancelled at once.
        /// </summary>
        public void AddMotionPreventer(object preventer, PreventedMotion motionsToPrevent = PreventedMotion.Any)
		{
			for (int i = 0; i < MotionsCount; i++)
			{
				PreventedMotion preventedMotion = (PreventedMotion)(1 << i);

				if ((motionsToPrevent & preventedMotion) == preventedMotion)
				{
					_motionsPreventers[(int)preventedMotion].Add(preventer);
				}
            }

            if (!CanMove && _touching)
            {
                StopMove(false);
            }
        }

        /// <summary>
        /// Removes the preventer only from the motions named in the mask, so the mask can differ
        /// from the one used when adding.
        /// </summary>
        public void RemoveMotionPreventer(object preventer, PreventedMotion motionsToAllow = PreventedMotion.Any)
        {
			for (int i = 0; i < MotionsCount; i++)
			{
				PreventedMotion preventedMotion = (PreventedMotion)(1 << i);

				if ((motionsToAllow & preventedMotion) == preventedMotion)
				{
					_motionsPreventers[(int)preventedMotion].Remove(preventer);
				}
			}
		}

        /// <summary>
        /// Ignored while UseCamLimitsExtern is false. A non-null limit object is initialised here
        /// before Update queries it.
        /// </summary>
        public void SetCamLimitsExtern(OrbitalCamLimitsExtern camLimits)
        {
			if (_useCamLimitsExtern)
			{
                _camLimitsExtern = camLimits;
                if (_camLimitsExtern != null)
                {
                    _camLimitsExtern.Init();
                }
            }
        }

        public void SetCamLimitsIntern(OrbitalCamLimitsIntern camLimits)
        {
            _camLimitsIntern = camLimits;
            if (_camLimitsIntern != null)
            {
                _camLimitsIntern.Init();
            }
        }

        public void RemoveCamLimitsExtern()
		{
            _camLimitsExtern = null;
        }

        public void OnGamepadRequestZoom(UnityEngine.EventSystems.AxisEventData eventData)
        {
            if (!CanZoom || !CanMove)
                return;

            if (eventData.moveVector != Vector2.zero)
            {
                OnGamepadRequestZoom(eventData.moveVector.y);
            }
            else
            {
                // When the stick is released, a zero zoom input is applied, so the distance stays
                // where it is and GamepadZoomVelocity is kept for later zooms.
                OnGamepadRequestZoom(0f);
            }
        }

        /// <summary>
        /// The dead-zoned stick value is smoothed through the mean buffer created with size 3, then
        /// handed on as a velocity.
        /// </summary>
        private void OnGamepadRequestMove(Vector2 axisData)
        {
            axisData = Utility.ApplyCircularDeadZone(axisData, StickDeadZone);

            Vector3 processedInputValue = _stickInputBuffer.Add(axisData);

            OnGamePadMove(processedInputValue.ToVector2XY());
        }

        public void OnGamepadRequestMove(UnityEngine.EventSystems.AxisEventData eventData)
        {
            if (!CanMove)
            {
                return;
            }

            OnGamepadRequestMove(eventData.moveVector);
        }

        /// <summary>
        /// A positive input subtracts from the distance, moving the camera closer. For example,
        /// input 1, velocity 5 and a frame of 0.02 s bring it 0.1 closer, clamped to the current
        /// range.
        /// </summary>
        public void OnGamepadRequestZoom(float inputValue)
        {
            if (!CanZoom || !CanMove)
            {
                return;
            }

            float totalMoveAmount = inputValue * GamepadZoomVelocity * Time.deltaTime;

            _wantedDistance = Mathf.Clamp(_wantedDistance - totalMoveAmount, _currentMinDistance, _currentMaxDistance);
        }

        /// <summary>
        /// The transform stays the follow target, so LateUpdate keeps tracking it afterwards.
        /// </summary>
        public void LookAtTarget(Transform target, Vector3 wantedAt, float distanceRatio = 0.5f)
		{
            TargetTransform = target;
            LookAt(OffsetPosition(TargetTransform.position), wantedAt, distanceRatio);
        }

        /// <summary>
        /// Clearing the follow target stops LateUpdate from tracking, and any running zoom
        /// animation is cancelled so it cannot override the new distance.
        /// </summary>
        public void LookAtWorldPosition(Vector3 position, Vector3 wantedAt, float distanceRatio = 0.5f)
        {
            TargetTransform = null;
            StopZoom();
            LookAt(OffsetPosition(position), wantedAt, distanceRatio);
        }

        /// <summary>
        /// The speed is proportional to the drag length, so longer drags orbit faster.
        /// </summary>
        public void PointerMove(Vector2 pointerDelta) => Move(pointerDelta, pointerDelta.magnitude * _dragMoveSensitivity);

        public void PointerZoom(Vector2 pointerDelta) => Zoom(pointerDelta.y * _dragZoomSensitivity);


        /// <summary>
        /// Unlike touch input, this applies the step immediately through ApplyMomentum with no
        /// inertia. Both axes are inverted before scaling by speed and frame time.
        /// </summary>
        public void Move(Vector2 axisData, float speed)
        {
			if (axisData != Vector2.zero)
			{
                axisData = Utility.ApplyCircularDeadZone(axisData, StickDeadZone);

                // Correction for gamepad direction axis
                Vector2 adjustedAxis = axisData;
                adjustedAxis.x *= -1f;
                adjustedAxis.y *= -1f;

                Vector2 moveDelta = Vector2.zero;
                if (CanMove)
                {
                    if (adjustedAxis != Vector2.zero)
                    {
                        moveDelta = adjustedAxis * speed;
                    }
                    else
                    {
                        moveDelta = Vector2.zero;
                    }
                }
                Vector2 positionDelta = moveDelta * Time.deltaTime;
                if (positionDelta != Vector2.zero)
                {
                    ApplyMomentum(positionDelta);
                }
			}
		}

        /// <summary>
        /// Same clamp as the gamepad zoom but without a velocity factor. A positive input moves the
        /// camera closer.
        /// </summary>
        public void Zoom(float inputValue)
        {
            if (!CanZoom || !CanMove)
            {
                return;
            }

            float totalMoveAmount = inputValue * Time.deltaTime;

            _wantedDistance = Mathf.Clamp(_wantedDistance - totalMoveAmount, _currentMinDistance, _currentMaxDistance);
        }


        /// <summary>
        /// Uses the same clamp as ApplyMomentum but changes no state. It returns the pitch change
        /// that would actually apply. For example, currentPitch 30 and pitchAngle 4 with limits
        /// 20..35 return -4.
        /// </summary>
        public float GetConstrainedPitchAngle(float pitchAngle, float currentPitch)
        {
            float minPitch = ComputeConstrainedMinPitch();
            float newCurrentPitch = Mathf.Clamp(currentPitch - pitchAngle, minPitch, MaxPitch);
            return newCurrentPitch - currentPitch;
        }

        /// <summary>
        /// Without external limits the proposed position passes through unchanged.
        /// </summary>
        public Vector3 ClampYaw(Vector3 target, Vector3 oldPosition, Vector3 newPosition)
        {
			if (_camLimitsExtern != null)
			{
                return _camLimitsExtern.ClampYaw(target, oldPosition, newPosition);
            }
			else
			{
                return newPosition;
            }
        }

        public float GetRatioFromDistance(float distance)
        {
            return Mathf.InverseLerp(_currentMinDistance, _currentMaxDistance, distance);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The horizontal part of wantedAt sets the view direction. The camera is first placed one
        /// unit from the target opposite that direction; a zero or vertical wantedAt flattens to
        /// zero and puts it on the target. It is then raised by the start pitch, for example
        /// lerp(20, 35, 0.5) = 27.5. Finally the distance is taken from distanceRatio within the
        /// freshly computed range.
        /// </summary>
        private void LookAt(Vector3 position, Vector3 wantedAt, float distanceRatio)
        {
            _targetPosition = position;
            wantedAt.y = 0f;

            transform.position = _targetPosition - wantedAt.normalized;
            transform.LookAt(_targetPosition, Vector3.up);

            _currentPitch = Mathf.Lerp(MinPitch, MaxPitch, StartingPitchRatio);

            transform.position = transform.position.OrbitAround(_targetPosition, transform.right, _currentPitch);
            transform.LookAt(_targetPosition, Vector3.up);

            ComputeMinMaxDistance();
            _wantedDistance = Mathf.Lerp(_currentMinDistance, _currentMaxDistance, Mathf.Clamp01(distanceRatio));
            ChangeDistance(_wantedDistance);
        }

        /// <summary>
        /// Keeps the current direction and only rescales the offset. The ratio also drives touch
        /// sensitivity: range 0.1..4 at distance 2.05 gives ratio 0.5 and sensitivity 200 with the
        /// defaults.
        /// </summary>
        private void ChangeDistance(float distance)
        {
            _currentDistance = distance;
            transform.position = _targetPosition + (transform.position - _targetPosition).normalized * _currentDistance;

            _currentDistanceRatio = Mathf.InverseLerp(_currentMinDistance, _currentMaxDistance, _currentDistance);
            _currentSensitivity = Mathf.Lerp(TouchSensitivityMinDistance, TouchSensitivityMaxDistance, _currentDistanceRatio);
        }

        /// <summary>
        /// Builds the allowed range in order: serialized defaults, then the external limit on the
        /// maximum, then the internal limit on the minimum (never below MinDistance), then the
        /// trigger-collision minimum. The maximum is raised to the minimum if they cross. Finally
        /// the wanted distance is clamped, which is also what bounds the unclamped additions made
        /// by OnPinch.
        /// </summary>
        private void ComputeMinMaxDistance()
        {
            _currentMaxDistance = _maxDistanceToCollider;
            _currentMinDistance = _minDistance;

            // Finding ray direction
            Vector3 rayDir = (_targetPosition - transform.position).normalized;

            // Make the max distance constrained by OrbitalCamLimits
            if (_camLimitsExtern != null)
            {
                // The limit object is queried with a point 100 units out along the camera's side
                // of the target.
                _camLimitsExtern.GetLimitedMaxDistance(_targetPosition, _targetPosition - rayDir * 100, out _currentMaxDistance);
            }

			if (_camLimitsIntern != null)
            {
                Vector3 posDir = transform.position - _targetPosition;
				if (!posDir.Equals(Vector3.zero))
				{
					posDir.Normalize();
                }

                _camLimitsIntern.GetLimitedMinDistance(_targetPosition, _targetPosition - rayDir * 100, _currentPitch, out _currentMinDistance);
				if (_currentMinDistance < _minDistance)
				{
					_currentMinDistance = _minDistance;
				}
			}

            if (_enableCollisionTest)
			{
                float minColisionDistance = GetMinColisionDistance(rayDir);

                if (_currentMinDistance < minColisionDistance)
                {
                    _currentMinDistance = minColisionDistance;
                }
            }

            if (_currentMaxDistance < _currentMinDistance)
            {
                _currentMaxDistance = _currentMinDistance;
            }

            _wantedDistance = Mathf.Clamp(_wantedDistance, _currentMinDistance, _currentMaxDistance);
        }

        /// <summary>
        /// Finds the pitch at which the camera's height equals WorldMinAltitude at the current
        /// distance, and never returns less than MinPitch. For example, a target at y -1, min
        /// altitude 0 and distance 2 give asin(0.5) = 30 degrees.
        /// </summary>
        private float ComputeConstrainedMinPitch()
        {
            float heightDiff = WorldMinAltitude - _targetPosition.y;
            float constrainedPitch = Mathf.Asin(heightDiff / Vector3.Distance(transform.position, _targetPosition)) * Mathf.Rad2Deg;

            return Mathf.Max(constrainedPitch, MinPitch);
        }

        /// <summary>
        /// Casts from a point pushed _rayOriginBackDistance behind the camera toward the target, on
        /// layer 13 only. Only the first hit counts, and only if it is a trigger. The result is
        /// that hit's distance from the target plus the offset, capped at MaxDistanceToCollider.
        /// For example, camera 2 from the target and back distance 5 give a 7-unit ray; a trigger
        /// hit at 3 yields 7 - 3 + 0.5 = 4.5, capped to 4. With no hit the result is 0.5.
        /// </summary>
        private float GetMinColisionDistance(Vector3 rayDir)
        {
            Vector3 origin = transform.position - rayDir * _rayOriginBackDistance;

            float distance = (_targetPosition - origin).magnitude;
            float minDistance = distance;

            _ray.origin = origin;
            _ray.direction = rayDir;
            int colisionMask = 1 << 13;
            if (UnityEngine.Physics.Raycast(_ray, out _rayHitInfo, distance, colisionMask))
            {
                if (_rayHitInfo.collider.isTrigger)
                {
                    minDistance = _rayHitInfo.distance;
                }
            }

            // distance from the target, not the origin
            minDistance = Mathf.Clamp(minDistance, 0f, distance);

            return Mathf.Clamp(distance - minDistance + _collisionOffsetDistance, 0f, _maxDistanceToCollider);
        }

        /// <summary>
        /// Offsets are along world up and world right, not relative to the target's own rotation.
        /// </summary>
        private Vector3 OffsetPosition(Vector3 position)
        {
            return position + Vector3.up * YOffset + Vector3.right * XOffset;
        }

        /// <summary>
        /// With keepInertia the velocity survives, and Update's inertia branch decays it. Without
        /// it the camera stops dead.
        /// </summary>
        private void StopMove(bool keepInertia)
        {
            _touching = false;
            _inertia = keepInertia;
            _touchMotion = Vector2.zero;
            _currentInertiaVelocity = Vector2.zero;

            if (!keepInertia)
            {
                _currentVelocity = Vector2.zero;
            }
        }

		/// <summary>
		/// Stop the current zoom
		/// </summary>
		private void StopZoom()
		{
			if (_zoomCoroutine != null && !_zoomCoroutine.IsDone)
			{
				CoroutineManager.Stop(_zoomCoroutine);
				_zoomCoroutine = null;
			}
		}

		/// <summary>
		/// Animates _wantedDistance from the current distance to wantedDistance with a quartic
		/// ease-in-out. Paused frames do not advance it, and it ends early if zoom becomes
		/// prevented. The duration floor avoids a division by zero; with 0.5 s at 0.02 s per frame
		/// the animation takes 25 frames.
		/// </summary>
		private IEnumerator Zoom(float wantedDistance, float duration)
		{
			StopMove(false);

			float startingDistance = _currentDistance;

			float interpolationRatio = 0f;
			duration = Mathf.Max(0.0001f, duration);

			while(CanZoom)
			{
				if(_paused)
				{
					yield return 0;
					continue;
				}

				interpolationRatio = Mathf.Clamp01(interpolationRatio + Time.deltaTime / duration);

				float distanceRatio = Easing.EaseInOut(interpolationRatio, EasingType.Quartic);

				_wantedDistance = Mathf.Lerp(startingDistance, wantedDistance, distanceRatio);

				if (interpolationRatio == 1f)
					break;

				yield return 0;
			}
		}

		/// <summary>
		/// Remote motion is scaled and its y axis flipped before being treated as an ordinary
		/// touch.
		/// </summary>
		private void OnRemoteTouch(Vector2 touchPosition, Vector2 touchMotion, TouchPhase touchPhase)
		{
            touchMotion *= RemoteAppliedVelocity;
            touchMotion.y *= -1;

			OnTouch(touchPosition, touchMotion, touchPhase);
		}

		/// <summary>
		/// A Began phase starts a touch only when CanMove is true; otherwise it falls through to
		/// the later branches. Motion is summed here but consumed in Update only while _touching.
		/// </summary>
		private void OnTouch(Vector2 touchPosition, Vector2 touchMotion, TouchPhase touchPhase)
        {
            if (CanMove && touchPhase == TouchPhase.Began)
            {
                StopZoom();
                _touching = true;
                _inertia = false;
            }
            else if (touchPhase.IsOver())
            {
                StopMove(true);
            }
            else
            {
                _touchMotion += touchMotion;

                if (_slideEvent != null && touchMotion != Vector2.zero)
                    _slideEvent(touchMotion);
            }
        }

        /// <summary>
        /// Pinch spread is measured in screen widths. A 50 px spread on a 1000 px screen times 20
        /// brings the camera 1 unit closer; ComputeMinMaxDistance clamps the sum next Update. The
        /// pinch centre's movement also orbits like a drag.
        /// </summary>
        private void OnPinch(Pinch pinch)
        {
			StopZoom();

			if (CanMove && pinch.phase == Pinch.PinchPhase.Began)
            {
                _touching = true;
                _inertia = false;
            }
            else if (pinch.phase == Pinch.PinchPhase.Hold)
            {
                float pinchDelta = pinch.deltaMagnitude / Screen.width;

                if (CanZoom)
                {
                    float distanceDelta = -pinchDelta * DistancePerPinchRatio;
                    _wantedDistance += distanceDelta;
                }

                if (CanMove)
                {
                    _touchMotion += pinch.deltaPosition;
                }
            }
            else if (pinch.phase == Pinch.PinchPhase.Ended)
            {
                // The touch is released into inertia only once TouchDeviceInputManager reports no
                // remaining touch.
                if (!TouchDeviceInputManager.IsTouching(true))
                {
                    _touching = false;
                    _inertia = true;
                    _touchMotion = Vector2.zero;
                    _currentInertiaVelocity = Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Toggles between the range ends over 0.5 s. For example, with range 1..5 and wanted
        /// distance 4, the check 0.5 * 4 = 2 &lt; 3 chooses 1; otherwise it chooses 5. A request
        /// made while an animation is running is ignored.
        /// </summary>
        private void OnGamepadRequestChangeZoom()
		{
			if (!CanZoom)
				return;

            if (_zoomCoroutine == null || _zoomCoroutine.IsDone)
            {
                float wantedDistance = 0.5f * (_currentMaxDistance - _currentMinDistance) < (_wantedDistance - _currentMinDistance) ?
                    _currentMinDistance : _currentMaxDistance;

                _zoomCoroutine = CoroutineManager.Start(Zoom(wantedDistance, 0.5f));
            }
		}

		/// <summary>
		/// The stick sets the velocity directly, inverted on both axes; stick (0.5, 0) gives (-50,
		/// 0) with the default velocity. Inertia is switched on either way, so Update eases the
		/// velocity toward zero whenever no touch is active.
		/// </summary>
		private void OnGamePadMove(Vector2 stickPos)
        {
            stickPos.x = -1f * stickPos.x;
            stickPos.y = -1f * stickPos.y;

			if (CanMove)
			{
				if (stickPos != Vector2.zero)
				{
                    _currentVelocity = stickPos * StickAppliedVelocity;
					_inertia = true;
				}
				else
				{
					_inertia = true;
				}
			}
		}

        #endregion
    }
}
