/*
 * Keeps a camera looking down at a point on an aim collider from a distance between MinDistance
 * and MaxDistance, with pitch and field of view interpolated from that distance. Touch grip,
 * pinch, stick, remote and gamepad zoom handlers only write a per-frame roaming intent velocity or
 * a wanted distance. Update reads both each frame: it applies a pending distance, builds or decays
 * inertia, steps the aimed point, constrains it to bounds or orbital limits and back onto the aim
 * collider, then places the camera behind it. AimAt runs the Travel coroutine for scripted moves,
 * and motion preventers keyed by the Move and Zoom flags gate all input. Awake reads the collider
 * bounds before Start sets the starting distance and aim, and OnEnable subscribes to the touch and
 * pinch events.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Game.Camera;
using Drasario.GCU3.Tools;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using Logger = Drasario.Common.Logger;
using TouchPhase = UnityEngine.TouchPhase;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Free roaming camera, moved by touch grip, pinch, gamepad stick or remote, and kept within its boundaries.
    /// </summary>
    public class CameraFreeRoam : MonoBehaviour, IComfortZoneHandler, Drasario.Common.IPausable
    {
        /// <summary>
        /// The enum holds Move, Zoom and Any, so this is 3 - 1 = 2 and the preventer loops test
        /// bits 0 and 1 only. It stays correct only while Any is the single catch-all value and
        /// every other member is one bit.
        /// </summary>
        private static readonly int MotionsCount = System.Enum.GetValues(typeof(PreventedMotion)).Length - 1;

        /// <summary>
        /// Any sets every bit, so the test (mask &amp; motion) == motion in the preventer methods
        /// matches each single flag when Any is passed.
        /// </summary>
        [System.Flags]
        public enum PreventedMotion
        {
            Move = 1 << 0,
            Zoom = 1 << 1,
            Any = int.MaxValue
        }

        /// <summary>
        /// Read by SetBounds: DontAim keeps the current aim, ForceAim always calls ResetAim, and
        /// AimIfOutOfNewBounds calls it only when the aimed point lies outside the new unmargined
        /// bounds.
        /// </summary>
        public enum AimingPolicy
        {
            DontAim,
            ForceAim,
            AimIfOutOfNewBounds,
        }

        /// <summary>
        /// Only one controller owns the camera at a time. None means a new touch or pinch may start
        /// a grip, and Travel is set for the whole scripted move.
        /// </summary>
        public enum ControlType
        {
            None,
            TouchGrip,
            PinchGrip,
            Stick,
            Travel,
        }

        /// <summary>
        /// Pause and travel code pass these values as the preventer objects, so each source can add
        /// and remove its own entry.
        /// </summary>
        public enum MotionPreventerSource
        {
            Travel = 1,
            Pause = 2,
        }

        /// <summary>
        /// RefineRoamingIntent switches on this: WorldSpace keeps the velocity, NormalProject
        /// flattens it onto the aim collider surface at the aimed point, and ProjectionMatrix first
        /// transforms that normal by the camera projection matrix. The last two keep the original
        /// speed.
        /// </summary>
        public enum RefiningAlgorithm
        {
            WorldSpace,
            NormalProject,
            ProjectionMatrix
        }

        /// <summary>
        /// The values match the sign of the distance change: negative brings the camera closer,
        /// positive moves it away.
        /// </summary>
        protected enum ZoomWay
        {
            ZoomIn = -1,
            ZoomOut = 1
        }

        /// <summary>
        /// Read in OnRemoteTouch; while this action is pressed, the remote touch is forced to Ended
        /// and both velocities are zeroed.
        /// </summary>
        [SerializeField]
        private InputActionReference _submitInputAction = default;
        [SerializeField]
        private bool _enableLogging = false;

        /// <summary>
        /// The distance range drives every ratio in this class. With min 5 and max 10, a ratio of
        /// 0.5 gives 7.5 and a distance of 8 gives 0.6.
        /// </summary>
        [SerializeField]
        private float _maxDistance = 10;
        [SerializeField]
        private float _minDistance = 5;
        /// <summary>
        /// Interpolated between MinDistance and MaxDistance by Start, SetBounds with initDistance
        /// and the remote speed factor. The property setter clamps it to 0..1, but the serialized
        /// value is not clamped.
        /// </summary>
        [SerializeField]
        private float _startingDistanceRatio = 0.5f;

        /// <summary>
        /// Field of view and pitch are lerped by the distance ratio in Update, Travel and
        /// ComputeTargetPosition. Equal min and max values keep them constant, as with the defaults
        /// 50 and 45.
        /// </summary>
        [SerializeField]
        private float _fovAtMinDistance = 50;
        [SerializeField]
        private float _fovAtMaxDistance = 50;
        [SerializeField]
        private float _pitchAtMinDistance = 45;
        [SerializeField]
        private float _pitchAtMaxDistance = 45;

        /// <summary>
        /// Selects how the intent velocity is bent before it moves the aimed point; see
        /// RefiningAlgorithm.
        /// </summary>
        [SerializeField]
        private RefiningAlgorithm _roamingIntentRefining = RefiningAlgorithm.WorldSpace;
        /// <summary>
        /// When on, UpdateRoamingIntentVelocity passes the grip velocity and the camera-to-grip
        /// distance through _attenuation.
        /// </summary>
        [SerializeField]
        private bool _useAttenuation = false;
        [SerializeField]
        private CameraFreeRoamIntentAttenuation _attenuation = new CameraFreeRoamIntentAttenuation();
        /// <summary>
        /// Pinch change as a fraction of screen width, times this, gives the distance change. With
        /// width 1000, fingers spreading 100 px and ratio 20, the distance changes by
        /// -(100/1000)*20 = -2, so the camera comes closer.
        /// </summary>
        [SerializeField]
        private float _distancePerPinchRatio = 20;
        /// <summary>
        /// SmoothDamp time used while a grip or the stick is active, as inertia velocity catches up
        /// with the intent velocity.
        /// </summary>
        [FormerlySerializedAs("_inertiaDuration")]
        [SerializeField]
        private float _inertiaBuildDuration = 0.1f;
        /// <summary>
        /// SmoothDamp time used after release, as inertia velocity decays toward zero.
        /// </summary>
        [FormerlySerializedAs("_inertiaDuration")]
        [SerializeField]
        private float _inertiaDurationOnRelease = 0.3f;
        /// <summary>
        /// Compared with the squared speed: with 0.1, inertia stops once speed drops to about 0.316
        /// units per second.
        /// </summary>
        [SerializeField]
        private float _inertiaSqrMagnitudeMinThreshold = 0.1f;
        /// <summary>
        /// Evaluated on the length of the remote offset measured as a fraction of the screen size,
        /// and used to scale the resulting stick vector.
        /// </summary>
        [SerializeField]
        private AnimationCurve _siriRemoteSensitivityCurve = new AnimationCurve();

        /// <summary>
        /// Margins applied in ComputeTargetBounds: x is added to the bounds minimum and y to the
        /// maximum, lerped between the min and max distance values. A margin of (2, -2) shrinks the
        /// bounds by 2 on each side of that axis.
        /// </summary>
        [SerializeField]
        private Vector2 _boundariesMarginXAtMinDistance = Vector2.zero;
        [SerializeField]
        private Vector2 _boundariesMarginZAtMinDistance = Vector2.zero;
        [SerializeField]
        private Vector2 _boundariesMarginXAtMaxDistance = Vector2.zero;
        [SerializeField]
        private Vector2 _boundariesMarginZAtMaxDistance = Vector2.zero;
        /// <summary>
        /// The aim set by ResetAim within the current aimed bounds, measured from the min corner;
        /// the default centers it on X and Z before it is dropped onto the aim collider.
        /// </summary>
        [SerializeField]
        private Vector3 _startingAimPositionRatio = new Vector3(0.5f, 0, 0.5f);

        /// <summary>
        /// Surface the aimed point lies on. Its bounds give the default XZ bounds, the height used
        /// for downward casts and the fallback floor plane.
        /// </summary>
        [SerializeField]
        private MeshCollider _aimCollider = null;
        /// <summary>
        /// Surface touch and pinch screen points are cast against to measure how far the finger
        /// dragged in world space.
        /// </summary>
        [SerializeField]
        private MeshCollider _gripCollider = null;
        /// <summary>
        /// Orbital limits; when both are set, differ and pass IsLimitsValid, Start merges them and
        /// they replace the XZ bounds in ConstraintXZInBoundaries.
        /// </summary>
        [SerializeField]
        private OrbitalCamLimitsExtern _cameraLimitsNear = default;
        [SerializeField]
        private OrbitalCamLimitsExtern _cameraLimitsFar = default;

        /// <summary>
        /// Speed in world units per second at full stick deflection; a stick of 0.5 gives 15 with
        /// the default 30.
        /// </summary>
        [SerializeField]
        private float _stickAppliedVelocity = 30;
        [FormerlySerializedAs("_stickDampDuration")]
        [SerializeField]
        private float _stickNormalDampDuration = 0.1f;
        [SerializeField]
        private float _stickIntentDampDuration = 0.1f;
        /// <summary>
        /// Gamepad zoom speed grows by this much per second and is capped by the min or max curve,
        /// evaluated at the wanted distance ratio, times _gamepadZoomMaxSpeedByDistance.
        /// </summary>
        [SerializeField]
        private float _gamepadZoomAcceleration = 100;
        [SerializeField]
        private float _gamepadZoomMaxSpeedByDistance = 50;
        /// <summary>
        /// Degrees per second of yaw applied from the horizontal axis in OnGamepadRequestZoom.
        /// </summary>
        [SerializeField]
        private float _rotationSpeed = 90;
        [SerializeField]
        private AnimationCurve _gamepadZoomMaxSpeedByDistanceToMinCurve = new AnimationCurve();
        [SerializeField]

        private AnimationCurve _gamepadZoomMaxSpeedByDistanceToMaxCurve = new AnimationCurve();
        /// <summary>
        /// Radius of the circular dead zone applied to stick input before it can move the camera.
        /// </summary>
        [SerializeField]
        private float _stickDeadZone = 0.2f;

        /// <summary>
        /// The remote fields shape the virtual stick built in OnRemoteTouch: the touch scale, the
        /// screen-width fraction that counts as full deflection, the time the center takes to
        /// follow the finger, and the speed factor at MinDistance.
        /// </summary>
        [SerializeField]
        private float _remoteTouchAppliedVelocityFactor = 1.0f;
        [SerializeField]
        private float _remoteWidthRatioForMaxMotion = 0.2f;
        [SerializeField]
        private float _remoteTouchMotionSmoothDuration = 0.3f;

        [SerializeField]
        private float _remoteMinDistanceSpeedFactor = 0.5f;

        [HideInInspector]
        public event System.Action ViewUpdated
        {
            add
            {
                // Removing before adding means a handler subscribed twice is called once per
                // raise; the other three events use the same rule. ViewUpdated is raised whenever
                // Update repositions the camera and at every Travel step.
                this._cameraViewUpdatedEvent -= value;
                this._cameraViewUpdatedEvent += value;
            }
            remove
            {
                this._cameraViewUpdatedEvent -= value;
            }
        }
        [HideInInspector]
        public event System.Action TravelEnded
        {
            add
            {
                // Raised only when Travel reaches its end. A travel stopped by StopTravel or by a
                // new AimAt does not raise it.
                this._travelEndedEvent -= value;
                this._travelEndedEvent += value;
            }
            remove
            {
                this._travelEndedEvent -= value;
            }
        }

        [HideInInspector]
        public event System.Action<bool> CanMoveChangeEvent
        {
            add
            {
                // Raised with the new CanMove value, and only when a preventer change flips it;
                // Zoom-only preventers never raise it.
                this._canMoveChangeEvent -= value;
                this._canMoveChangeEvent += value;
            }
            remove
            {
                this._canMoveChangeEvent -= value;
            }
        }

        [HideInInspector]
        public event System.Action ZoomAppliedEvent
        {
            add
            {
                // Raised by the WantedDistance setter and by ApplyGamepadZoom for a non-zero
                // delta. Pinch and AimAt write the backing field directly and do not raise it.
                this._zoomAppliedEvent -= value;
                this._zoomAppliedEvent += value;
            }
            remove
            {
                this._zoomAppliedEvent -= value;
            }
        }

        public bool EnableLogging
        {
            get
            {
                return this._enableLogging;
            }
            set
            {
                this._enableLogging = value;
            }
        }
        public float MaxDistance
        {
            get
            {
                return this._maxDistance;
            }
            set
            {
                this._maxDistance = value;
            }
        }
        public float MinDistance
        {
            get
            {
                return this._minDistance;
            }
            set
            {
                this._minDistance = value;
            }
        }
        public float StartingDistanceRatio
        {
            get
            {
                return this._startingDistanceRatio;
            }
            set
            {
                // Keeps the ratio within 0..1 so GetDistanceFromRatio stays between MinDistance
                // and MaxDistance.
                this._startingDistanceRatio = Mathf.Clamp(value, 0, 1);
            }
        }
        public float FovAtMinDistance
        {
            get
            {
                return this._fovAtMinDistance;
            }
            set
            {
                this._fovAtMinDistance = value;
            }
        }
        public float FovAtMaxDistance
        {
            get
            {
                return this._fovAtMaxDistance;
            }
            set
            {
                this._fovAtMaxDistance = value;
            }
        }
        public float PitchAtMinDistance
        {
            get
            {
                return this._pitchAtMinDistance;
            }
            set
            {
                this._pitchAtMinDistance = value;
            }
        }
        public float PitchAtMaxDistance
        {
            get
            {
                return this._pitchAtMaxDistance;
            }
            set
            {
                this._pitchAtMaxDistance = value;
            }
        }
        public RefiningAlgorithm RoamingIntentRefining
        {
            get
            {
                return this._roamingIntentRefining;
            }
            set
            {
                this._roamingIntentRefining = value;
            }
        }
        public bool UseAttenuation
        {
            get
            {
                return this._useAttenuation;
            }
            set
            {
                this._useAttenuation = value;
            }
        }
        public CameraFreeRoamIntentAttenuation Attenuation
        {
            get
            {
                return this._attenuation;
            }
        }
        public float DistancePerPinchRatio
        {
            get
            {
                return this._distancePerPinchRatio;
            }
            set
            {
                this._distancePerPinchRatio = value;
            }
        }
        public float InertiaBuildDuration
        {
            get
            {
                return this._inertiaBuildDuration;
            }
            set
            {
                this._inertiaBuildDuration = value;
            }
        }
        public float InertiaDurationOnRelease
        {
            get
            {
                return this._inertiaDurationOnRelease;
            }
            set
            {
                this._inertiaDurationOnRelease = value;
            }
        }
        public float InertiaThreshold
        {
            get
            {
                return this._inertiaSqrMagnitudeMinThreshold;
            }
            set
            {
                this._inertiaSqrMagnitudeMinThreshold = value;
            }
        }
        public AnimationCurve SiriRemoteSensitivityCurve
        {
            get
            {
                return this._siriRemoteSensitivityCurve;
            }
            set
            {
                this._siriRemoteSensitivityCurve = value;
            }
        }
        public Vector2 BoundariesMarginsXAtMinDistance
        {
            get
            {
                return this._boundariesMarginXAtMinDistance;
            }
            set
            {
                this._boundariesMarginXAtMinDistance = value;
            }
        }
        public Vector2 BoundariesMarginsZAtMinDistance
        {
            get
            {
                return this._boundariesMarginZAtMinDistance;
            }
            set
            {
                this._boundariesMarginZAtMinDistance = value;
            }
        }
        public Vector2 BoundariesMarginsXAtMaxDistance
        {
            get
            {
                return this._boundariesMarginXAtMaxDistance;
            }
            set
            {
                this._boundariesMarginXAtMaxDistance = value;
            }
        }
        public Vector2 BoundariesMarginsZAtMaxDistance
        {
            get
            {
                return this._boundariesMarginZAtMaxDistance;
            }
            set
            {
                this._boundariesMarginZAtMaxDistance = value;
            }
        }
        public Vector3 StartingAimPositionRatio
        {
            get
            {
                return this._startingAimPositionRatio;
            }
            set
            {
                this._startingAimPositionRatio = value;
            }
        }
        public MeshCollider AimCollider
        {
            get
            {
                return this._aimCollider;
            }
            set
            {
                this._aimCollider = value;
            }
        }
        public MeshCollider GripCollider
        {
            get
            {
                return this._gripCollider;
            }
            set
            {
                this._gripCollider = value;
            }
        }
        public OrbitalCamLimitsExtern CameraLimitsNear
        {
            get
            {
                return this._cameraLimitsNear;
            }
            set
            {
                this._cameraLimitsNear = value;
            }
        }
        public OrbitalCamLimitsExtern CameraLimitsFar
        {
            get
            {
                return this._cameraLimitsFar;
            }
            set
            {
                this._cameraLimitsFar = value;
            }
        }
        public bool CanMove
        {
            get
            {
                // The dictionary key is the flag value, so Move is key 1 and Zoom key 2. Movement
                // is allowed only while no source has a Move preventer.
                return ((IPreventer<object>)this._motionsPreventers[(int)PreventedMotion.Move]).IsEmpty();
            }
        }
        public bool CanZoom
        {
            get
            {
                return ((IPreventer<object>)this._motionsPreventers[(int)PreventedMotion.Zoom]).IsEmpty();
            }
        }

        public bool IsAtMaxDistance
        {
            get
            {
                // The 0.1 tolerance counts a distance of 9.9 as at max when MaxDistance is 10.
                return this._currentDistance >= this._maxDistance - 0.1f;
            }
        }
        public float CurrentDistance
        {
            get
            {
                return this._currentDistance;
            }
        }
        public float CurrentDistanceRatio
        {
            get
            {
                // InverseLerp clamps, so a distance outside the range reports 0 or 1.
                return this.GetRatioFromDistance(this.CurrentDistance);
            }
        }

        public UnityEngine.Camera Camera
        {
            get
            {
                // Fetched lazily from CameraManager when Awake ran before the manager existed. It
                // stays null while there is no manager.
                if (this._selfCamera == null && CameraManager.HasInstance)
                {
                    this._selfCamera = CameraManager.Instance.GetMainFrame().Camera;
                }
                return this._selfCamera;
            }
        }

        public float StickAppliedVelocity
        {
            get
            {
                return this._stickAppliedVelocity;
            }
            set
            {
                this._stickAppliedVelocity = value;
            }
        }
        public float StickNormalDampDuration
        {
            get
            {
                return this._stickNormalDampDuration;
            }
            set
            {
                this._stickNormalDampDuration = value;
            }
        }
        public float StickIntentDampDuration
        {
            get
            {
                return this._stickIntentDampDuration;
            }
            set
            {
                this._stickIntentDampDuration = value;
            }
        }
        public float StickDeadZone
        {
            get
            {
                return this._stickDeadZone;
            }
            set
            {
                this._stickDeadZone = value;
            }
        }
        public float RemoteTouchAppliedVelocityFactor
        {
            get
            {
                return this._remoteTouchAppliedVelocityFactor;
            }
            set
            {
                this._remoteTouchAppliedVelocityFactor = value;
            }
        }
        public float RemoteWidthRatioForMaxMotion
        {
            get
            {
                return this._remoteWidthRatioForMaxMotion;
            }
            set
            {
                this._remoteWidthRatioForMaxMotion = value;
            }
        }
        public float RemoteTouchMotionSmoothDuration
        {
            get
            {
                return this._remoteTouchMotionSmoothDuration;
            }
            set
            {
                this._remoteTouchMotionSmoothDuration = value;
            }
        }
        public float RemoteMinDistanceSpeedFactor
        {
            get
            {
                return this._remoteMinDistanceSpeedFactor;
            }
            set
            {
                this._remoteMinDistanceSpeedFactor = value;
            }
        }

        [HideInInspector]
        public bool AllowRemoteMoveControl
        {
            get
            {
                // Checked by OnRemoteTouch before any remote movement is processed.
                return this._allowRemoteMoveControl;
            }
            set
            {
                this._allowRemoteMoveControl = value;
            }
        }
        [HideInInspector]
        public bool AllowRemoteZoom
        {
            get
            {
                // Checked by the public OnGamepadRequestZoom before axis input zooms or rotates.
                return this._allowRemoteZoom;
            }
            set
            {
                this._allowRemoteZoom = value;
            }
        }

        public ControlType CurrentControl
        {
            get
            {
                return this._currentControl;
            }
        }
        public bool Inertia
        {
            get
            {
                return this._inertia;
            }
        }

        /// <summary>
        /// Accumulated gamepad zoom speed, always non-negative. It is reset to zero when the zoom
        /// axis is released or StopZoom is called.
        /// </summary>
        private float _gamepadZoomVelocity = 0;

        [HideInInspector]
        public float WantedDistance
        {
            get
            {
                return _wantedDistance;
            }
            set
            {
                // Update applies the new distance on its next frame and re-derives pitch, field of
                // view and bounds from it.
                this._wantedDistance = value;
                if(this._zoomAppliedEvent != null)
                {
                    this._zoomAppliedEvent();
                }
            }
        }

        //inner variables
        private bool _paused = false;
        /// <summary>
        /// Set by AimAt. When an aim was requested before Start, Start keeps it instead of applying
        /// the starting distance and ResetAim.
        /// </summary>
        protected bool _alreadyAimed = false;

        private UnityEngine.Camera _selfCamera = null;

        /// <summary>
        /// One preventer set per single motion flag, keyed by the flag value so CanMove and CanZoom
        /// can look it up directly.
        /// </summary>
        private Dictionary<int, Preventer<object>> _motionsPreventers = new Dictionary<int, Preventer<object>>
        {
            { (int)PreventedMotion.Move, new Preventer<object>() },
            { (int)PreventedMotion.Zoom, new Preventer<object>() }
        };
        private ControlType _currentControl = ControlType.None;

        //touch grip specific
        private Vector2 _lastTouchPosition = Vector2.zero;
        /// <summary>
        /// World point under the finger for the current frame, also used as the attenuation
        /// distance target.
        /// </summary>
        private Vector3 _lastGripPosition = Vector3.zero;

        //intent specific
        private Vector3 _roamingIntentVelocity = Vector3.zero;
        /// <summary>
        /// While true and no grip or stick is active, Update feeds the decaying
        /// _currentInertiaVelocity back into the intent.
        /// </summary>
        private bool _inertia = false;
        private Vector3 _currentInertiaVelocity = Vector3.zero;
        private Vector3 _inertiaSmoothVelocity = Vector3.zero;

        //boundary specific
        private bool _useAimColliderBounds = true;
        /// <summary>
        /// The 1000-unit cube is used until InitializeFromCollider or SetBounds replaces it.
        /// </summary>
        private Bounds _xzBounds = new Bounds(Vector3.zero, 1000 * Vector3.one);
        /// <summary>
        /// _xzBounds narrowed by the margins for the current distance. It is recomputed whenever
        /// the distance changes or a travel ends.
        /// </summary>
        private Bounds _currentXZAimedBounds = new Bounds(Vector3.zero, 1000 * Vector3.one);

        //aiming distance lerp
        protected float _currentDistance;
        /// <summary>
        /// Update moves _currentDistance to this value on the next frame; a difference between the
        /// two is what marks a pending zoom.
        /// </summary>
        private float _wantedDistance;
        /// <summary>
        /// NegativeInfinity outside travel, 0..1 during one.
        /// </summary>
        private float _interpolationRatio = float.NegativeInfinity;

        protected CoroutineEx _travelCoroutine = null;

        //aiming collider specific
        private float _aimColliderHeight;
        /// <summary>
        /// Horizontal plane through the bottom of the aim collider bounds, cast against when a
        /// collider raycast misses.
        /// </summary>
        private Plane _aimColliderFloorPlane;

        //freemove stick specific
        private Vector3 _stickAimedNormalRaw = Vector3.zero;
        /// <summary>
        /// The surface normal under the aimed point, smoothed so stick motion does not jump at mesh
        /// edges.
        /// </summary>
        private Vector3 _stickAimedNormalDamped = Vector3.zero;
        private Vector3 _stickAimedNormalDampVelocity = Vector3.zero;

        private Vector3 _stickRoamingIntentVelocityDamped = Vector3.zero;
        private Vector3 _stickRoamingIntentVelocityDampVelocity = Vector3.zero;
        /// <summary>
        /// The remote's virtual stick is the offset from a center that trails the finger (the
        /// arrow) toward the finger position.
        /// </summary>
        private Vector2 _remoteTouchMotionCenter = Vector2.zero;
        private Vector2 _remoteTouchMotionArrow = Vector2.zero;
        private Vector2 _remoteTouchMotionCenterVelocity = Vector2.zero;
        private bool _remoteTouchAsBegan = false;

        private bool _allowRemoteMoveControl = true;
        private bool _allowRemoteZoom = true;

        private OrbitalCamLimitsMerged _orbitalCamLimitsMerged = null;

        /// <summary>
        /// Reused buffer so that only the pitch of the current Euler angles is replaced.
        /// </summary>
        private Vector3 _eulerAngles = Vector3.zero;

        //confinment
        private Collider _confinmentCollider = null;

        //events
        private System.Action _cameraViewUpdatedEvent = null;
        private System.Action _travelEndedEvent = null;
        private System.Action<bool> _canMoveChangeEvent = null;
        private System.Action _zoomAppliedEvent = null;


        private void Awake()
        {
            if (CameraManager.HasInstance)
            {
                // The camera is cached here, and the Camera property fetches it later if the
                // manager did not exist yet.
                this._selfCamera = CameraManager.Instance.GetMainFrame().Camera;
            }

            // Must run before Start, because Start and ResetAim rely on the XZ bounds and collider
            // height set here.
            this.InitializeFromCollider();
        }

        protected virtual void OnDestroy()
        {
            // Balances RegisterPausable from Start.
            TrueSingleton<PauseManager>.Instance.UnregisterPausable(this);

            foreach (Preventer<object> preventer in this._motionsPreventers.Values)
            {
                ((IPreventer<object>)preventer).Delete();
            }
            this._motionsPreventers.Clear();

            this._selfCamera = null;

            this._cameraViewUpdatedEvent = null;
            this._travelEndedEvent = null;
            this._canMoveChangeEvent = null;
            this._zoomAppliedEvent = null;

            this._aimCollider = null;
            this._gripCollider = null;
            this._siriRemoteSensitivityCurve = null;

            this._travelCoroutine = null;

            // The merged limits exist only when Start built them.
            if (this._orbitalCamLimitsMerged != null)
            {
                this._orbitalCamLimitsMerged.Delete();
                this._orbitalCamLimitsMerged = null;
            }

            this._confinmentCollider = null;
        }

        protected virtual void Start()
        {
            // Merging needs two distinct and valid limit sets with the same control point count;
            // otherwise the single set is used as is, or an error is logged.
            if (this._cameraLimitsNear != null && this._cameraLimitsFar != null)
            {
                if (this._cameraLimitsNear == this._cameraLimitsFar)
                {
                    Logger.LogWarning("CameraFreeRoam", "OrbitalCamLimit Near and far are the same. You can use only one of them instead");
                }
                else if (OrbitalCamLimitsMerged.IsLimitsValid(this._cameraLimitsNear, this._cameraLimitsFar))
                {
                    // Built with a weight of 0; ConstraintXZInBoundaries later passes the current
                    // distance ratio to ComputeValuesIfNeeded.
                    this._orbitalCamLimitsMerged = new OrbitalCamLimitsMerged(this._cameraLimitsNear, this._cameraLimitsFar, 0f);
                }
                else
                {
                    Logger.LogError("CameraFreeRoam", "OrbitalCamLimit Near and far must have same control point count");
                }
            }

            if (!this._alreadyAimed)
            {
                // With min 5, max 10 and ratio 0.5, both distances become 7.5, so Update sees no
                // pending zoom on the first frame.
                this._wantedDistance = this.GetDistanceFromRatio(this.StartingDistanceRatio);
                this._currentDistance = this._wantedDistance;
                this.ResetAim();
            }

            // Registered only after the start state is set, so a pause callback finds valid
            // distances.
            TrueSingleton<PauseManager>.Instance.RegisterPausable(this);
        }

        private void OnEnable()
        {
            TouchDeviceInputManager.Instance.TouchEvent += this.OnTouch;
            TouchDeviceInputManager.Instance.PinchedEvent += this.OnPinch;

            // The aimed point is position plus unit forward times _currentDistance, so this yields
            // its absolute value. Syncing the wanted distance clears any pending zoom.
            this._currentDistance = this.ComputeDistanceToPlane();
            this._wantedDistance = this._currentDistance;

            // If the game is already paused when enabled, this enters the paused state so the
            // Pause preventer is added.
            if (IGameManager.HasInstance && IGameManager.Instance.IsPaused())
            {
                this.OnGamePaused();
            }
        }

        private void OnDisable()
        {
            // Resuming first removes the Pause preventer, keeping pause bookkeeping balanced
            // across disable and enable.
            if (this._paused)
            {
                this.OnGameResumed();
            }

            // The manager may already be gone during teardown, so unsubscribing is skipped then.
            if (TouchDeviceInputManager.HasInstance)
            {
                TouchDeviceInputManager.Instance.TouchEvent -= this.OnTouch;
                TouchDeviceInputManager.Instance.PinchedEvent -= this.OnPinch;
            }

            // Clears any grip, inertia and travel. StopTravel ends the travel without raising
            // TravelEnded but still removes its Travel preventer.
            this._currentControl = ControlType.None;
            this.CancelInertia();
            this.StopTravel();
        }

        /// <summary>
        /// Subclass hook called at the start of each unpaused Update, before movement is computed,
        /// so it can feed stick or zoom input for this frame.
        /// </summary>
        protected virtual void GameControllerUpdate()
        { 
        }

        private void Update()
        {
            // While paused nothing moves, and the Travel coroutine also waits in place.
            if (this._paused)
            {
                return;
            }

            this.GameControllerUpdate();

            bool positionFrozen = false;

            //generalities
            Vector3 currentAimedPoint = this.GetCurrentlyAimedPoint();

            //refresh distance if it's required
            if (this._wantedDistance != this._currentDistance)
            {
                // With pitch 30 at min, 60 at max and a wanted distance ratio of 0.5, the pitch
                // becomes 45.
                float wantedDistanceRatio = this.GetRatioFromDistance(this._wantedDistance);
                float pitch = Mathf.Lerp(this.PitchAtMinDistance, this.PitchAtMaxDistance, wantedDistanceRatio);
                float fov = Mathf.Lerp(this.FovAtMinDistance, this.FovAtMaxDistance, wantedDistanceRatio);

                // Only the pitch changes; yaw from gamepad rotation and roll are kept.
                this._eulerAngles.x = pitch;
                this._eulerAngles.y = this.transform.eulerAngles.y;
                this._eulerAngles.z = this.transform.eulerAngles.z;

                this.transform.eulerAngles = this._eulerAngles;
                this._currentDistance = this._wantedDistance;

                // Margins depend on distance, so the aimed bounds must follow the new distance
                // before the aimed point is constrained.
                this._currentXZAimedBounds = this.ComputeCurrentTargetBounds();
                this.Camera.fieldOfView = fov;

                // Forces the reposition block to run even with zero velocity, since the camera
                // must move to the new distance and angle.
                positionFrozen = true;
            }

            //compute raw inertia according to player actions
            if (this.IsPlaneGripped() || this._currentControl == ControlType.Stick)
            {
                // While a finger or the stick drives the camera, inertia velocity eases toward the
                // intent over InertiaBuildDuration, ready to carry on after release.
                this._currentInertiaVelocity = Vector3.SmoothDamp(this._currentInertiaVelocity, this._roamingIntentVelocity, ref this._inertiaSmoothVelocity, this.InertiaBuildDuration);
            }
            else if (this._inertia)
            {
                // After release the decaying inertia becomes this frame's intent, so the camera
                // keeps gliding until the speed falls under the threshold.
                this._roamingIntentVelocity = this._currentInertiaVelocity;
                this._currentInertiaVelocity = Vector3.SmoothDamp(this._currentInertiaVelocity, Vector3.zero, ref this._inertiaSmoothVelocity, this.InertiaDurationOnRelease);
                if (this._currentInertiaVelocity.sqrMagnitude <= this._inertiaSqrMagnitudeMinThreshold)
                {
                    this.CancelInertia();
                }
            }
            else
            {
                // No input and no inertia: the camera holds its position.
                this._roamingIntentVelocity = Vector3.zero;
            }

            //refine inertia's direction in order to stay on collider's plane, and put the aimpoint on the collider's plane.
            //then apply the position to the transform according to the new aimed point
            if (positionFrozen || this._roamingIntentVelocity != Vector3.zero)
            {
                //velocity
                Vector3 initialiCurrentInertiaVelocity = this._roamingIntentVelocity;
                // Refinement keeps the speed and only bends the direction.
                Vector3 sanitizedInertialCurrentInertiaVelocity = this.RefineRoamingIntent(initialiCurrentInertiaVelocity, this.RoamingIntentRefining);

                //position
                Vector3 predictedStep = currentAimedPoint + sanitizedInertialCurrentInertiaVelocity * Time.deltaTime;
                // Casts along the view direction onto the aim collider, clamps to bounds or
                // orbital limits at the current distance ratio, then drops the result back onto
                // the collider.
                Vector3 predictedAimedPositionConstrained = this.GetConstrainedAimTarget(predictedStep, this.transform.forward, this._currentXZAimedBounds, this.CurrentDistanceRatio);

                if (this._enableLogging)
                {
                    float raySpeed = Vector3.Distance(currentAimedPoint, predictedAimedPositionConstrained) / Time.deltaTime;
                    float normalAngleRaw = Mathf.Acos(this._stickAimedNormalRaw.DotProduct(Vector3.up));
                    float normalAngleDamped = Mathf.Acos(this._stickAimedNormalDamped.DotProduct(Vector3.up));
                }

                // The camera stays exactly _currentDistance behind the constrained point along its
                // current forward.
                this.transform.position = predictedAimedPositionConstrained + this.transform.forward * (-this._currentDistance);
                if(this._cameraViewUpdatedEvent != null)
                {
                    this._cameraViewUpdatedEvent();
                }
            }

            //reset velocity
            this._roamingIntentVelocity = Vector3.zero;

            //confinement
            this.ConfineCameraPosition();
        }

        private void ConfineCameraPosition()
        {
            if(this._confinmentCollider)
            {
                // Only X and Z are clamped, so height set by distance and pitch is kept.
                Vector3 closestPoint = this.GetClosestPointInsideCollider(this._confinmentCollider, this.transform.position);
                this.transform.position = new Vector3(closestPoint.x, this.transform.position.y, closestPoint.z);
            }
        }

        private Vector3 RefineRoamingIntent(Vector3 rawIntentVelocity, RefiningAlgorithm refining)
        {
            // This start value is returned only for a refining value that matches no case.
            Vector3 result = Vector3.forward;
            float velocity = rawIntentVelocity.magnitude;

            switch (refining)
            {
                case RefiningAlgorithm.WorldSpace:
                    result = rawIntentVelocity;
                    break;

                case RefiningAlgorithm.NormalProject:
                    result = rawIntentVelocity.ProjectOnPlane(this.GetAimColliderNormal(this.GetCurrentlyAimedPoint()));
                    // Renormalizing restores the original speed after projection. A velocity
                    // parallel to the normal projects to zero, and Unity normalizes a near-zero
                    // vector to zero, so the result is then zero.
                    result = result.normalized * velocity;
                    break;

                case RefiningAlgorithm.ProjectionMatrix:
                    // The Vector3 normal becomes a Vector4 with w = 0, so the matrix transforms it
                    // as a direction, and the result is truncated back to three components.
                    result = rawIntentVelocity.ProjectOnPlane(this.Camera.projectionMatrix * this.GetAimColliderNormal(this.GetCurrentlyAimedPoint()));
                    result = result.normalized * velocity;
                    break;
            }
            return result;
        }

        public void OnGamePaused()
        {
            // The guard makes repeated pause calls add the Pause preventer once.
            if (!this._paused)
            {
                this.AddMotionPreventer(MotionPreventerSource.Pause);
                this._paused = true;
            }
        }

        public void OnGameResumed()
        {
            // Removes only the preventer added by OnGamePaused.
            if (this._paused)
            {
                this.RemoveMotionPreventer(MotionPreventerSource.Pause);
                this._paused = false;
            }
        }

        public void AddMotionPreventer(object preventer, PreventedMotion motionsToPrevent = PreventedMotion.Any)
        { 
            // Only Move decides CanMove, so a Zoom-only preventer neither interrupts control nor
            // raises the event.
            bool preventableMotionBefore = this.CanMove;

            for (int i = 0; i < MotionsCount; i++)
            {
                // Each single-bit flag in turn: 1 << 0 is Move and 1 << 1 is Zoom.
                PreventedMotion motion = (PreventedMotion)(1 << i);
                if ((motionsToPrevent & motion) == motion)
                {
                    this._motionsPreventers[(int)motion].Add(preventer);
                }
            }

            bool preventableMotionAfter = this.CanMove;

            // Blocking movement drops any active grip, stick or travel control and its inertia at
            // once. For example, a Move preventer added during a touch grip sets control to None
            // and raises CanMoveChangeEvent(false).
            if(!preventableMotionAfter && this._currentControl != ControlType.None)
            {
                //actively interrupt any move others (stick, touchgrip, pinchgrip)
                this._currentControl = ControlType.None;
                this.CancelInertia();
            }

            if (this._canMoveChangeEvent != null && preventableMotionBefore != preventableMotionAfter)
            {
                this._canMoveChangeEvent(preventableMotionAfter);
            }
        }

        public void RemoveMotionPreventer(object preventer, PreventedMotion motionsToAllow = PreventedMotion.Any)
        {
            // Removal does not restore the interrupted control; a new touch or stick input must
            // start it again.
            bool preventableMotionBefore = this.CanMove;

            for (int i = 0; i < MotionsCount; i++)
            {
                PreventedMotion motion = (PreventedMotion)(1 << i);
                if ((motionsToAllow & motion) == motion)
                {
                    this._motionsPreventers[(int)motion].Remove(preventer);
                }
            }

            bool preventableMotionAfter = this.CanMove;
            if(this._canMoveChangeEvent != null && preventableMotionBefore != preventableMotionAfter)
            {
                if (preventableMotionBefore != preventableMotionAfter)
                {
                    this._canMoveChangeEvent(preventableMotionAfter);
                }
            }
        }

        public bool CanMoveAppartFrom(object ignoredPreventer)
        {
            // True when movement is allowed or when the given object is the only Move preventer.
            // If only Travel blocks, CanMoveAppartFrom(Travel) is true; with Pause and Travel both
            // present it is false.
            return this.CanMove || (((IPreventer<object>)this._motionsPreventers[(int)PreventedMotion.Move]).Count() == 1 && ((IPreventer<object>)this._motionsPreventers[(int)PreventedMotion.Move]).Contains(ignoredPreventer));
        }

        public bool CanZoomAppartFrom(object ignoredPreventer)
        {
            return this.CanZoom || (((IPreventer<object>)this._motionsPreventers[(int)PreventedMotion.Zoom]).Count() == 1 && ((IPreventer<object>)this._motionsPreventers[(int)PreventedMotion.Zoom]).Contains(ignoredPreventer));
        }

        /// <summary>
        /// Accepts only corners with min strictly below max on X and Z. The Y values are discarded,
        /// because SetXZBounds resets the bounds height to the aim collider height.
        /// </summary>
        public void SetBounds(Vector3 minCorner, Vector3 maxCorner, AimingPolicy aiming = AimingPolicy.DontAim, float travelDuration = 0.0f, bool initDistance = false)
        {
            if (minCorner.x < maxCorner.x && minCorner.z < maxCorner.z)
            {
                this._useAimColliderBounds = true;
                this.SetXZBounds(minCorner, maxCorner);

                if (initDistance)
                {
                    // With initDistance the camera snaps to the starting distance without a zoom
                    // transition, and the wanted distance is synced.
                    this._currentDistance = this.GetDistanceFromRatio(this.StartingDistanceRatio);
                    this._wantedDistance = this._currentDistance;
                }

                // Containment is tested against the unmargined bounds, so a point inside the
                // margin band does not count as out of bounds.
                if (aiming == AimingPolicy.ForceAim || (aiming == AimingPolicy.AimIfOutOfNewBounds && !this.IsPointInBounds(this.GetCurrentlyAimedPoint())))
                {
                    // The reset aim is placed using the aimed bounds that SetXZBounds just
                    // recomputed.
                    this.ResetAim(travelDuration);
                }
            }
            else
            {
                Logger.LogWarning(this.GetType().Name, "Setting a camera boundaries with inconsistant values !");
            }
        }

        public void SetConfinmentBoxCollider(Collider collider)
        {
            this._confinmentCollider = collider;
        }

        public Vector3 GetCurrentlyAimedPoint()
        {
            // The camera always looks at its aimed point from _currentDistance, so this point is
            // the pivot of zoom and the start of each travel.
            return this.transform.position + this.transform.forward * this._currentDistance;
        }

        public void AimAt(Vector3 wantedPlanePosition, float travelDuration = 0.0f)
        {
            // The pending wanted distance is kept, so a zoom not applied yet is not undone.
            this.AimAt(wantedPlanePosition, this._wantedDistance, travelDuration);
        }

        public void AimAt(Vector3 wantedPosition, float wantedDistance, float travelDuration = 0.0f)
        {
            // An ongoing travel is stopped first, without raising TravelEnded, so two travels
            // never run together.
            this.StopTravel();
            this._wantedDistance = wantedDistance;
            // A duration of 0 is raised to 0.0001 inside Travel, so the move completes on its
            // first step.
            this._travelCoroutine = CoroutineManager.Start(this.Travel(wantedPosition, travelDuration));
            // Tells Start that an aim was already requested, so the starting aim does not override
            // it.
            this._alreadyAimed = true;
        }

        public Vector3 GetRaycastPointAgainstAimCollider(Vector3 position, Vector3 direction, bool useBoundaryConstraints)
        {
            if (useBoundaryConstraints)
            {
                // With constraints the point is clamped to the current aimed bounds and dropped
                // onto the collider, exactly as Update does.
                return this.GetConstrainedAimTarget(position, direction, this._currentXZAimedBounds, this.CurrentDistanceRatio);
            }
            else
            {
                Vector3 projectedPoint;
                // The ray starts 100 units behind position; on a miss the given position comes
                // back unchanged.
                this.RaycastAgainstCollider(new Ray(position, direction), this.AimCollider, out projectedPoint, 100.0f);
                return projectedPoint;
            }
        }

        public Vector3 GetRaycastPointAgainstGripCollider(Vector3 position, Vector3 direction)
        {
            Vector3 projectedPoint;
            this.RaycastAgainstCollider(new Ray(position, direction), this.GripCollider, out projectedPoint, 100.0f);
            return projectedPoint;
        }

        public RaycastHit GetRaycastAgainstAimCollider(Vector3 position, Vector3 direction)
        {
            RaycastHit hitInfo;
            // When AimCollider is null the result is a default RaycastHit, since no hit flag is
            // returned.
            this.RaycastAgainstCollider(new Ray(position, direction), this.AimCollider, out hitInfo);
            return hitInfo;
        }

        public float GetDistanceFromRatio(float ratio)
        {
            // Lerp clamps the ratio, so values outside 0..1 return MinDistance or MaxDistance.
            return Mathf.Lerp(this.MinDistance, this.MaxDistance, ratio);
        }

        public float GetRatioFromDistance(float distance)
        {
            return Mathf.InverseLerp(this.MinDistance, this.MaxDistance, distance);
        }

        public float GetMinDistanceForTargetSize(float targetSizeXMin, float targetSizeXMax, float targetSizeYMin, float targetSizeYMax)
        {
            // The height check uses a ratio of 1 and includes pitch; the width check scales the
            // field of view by the screen aspect.
            float minDistanceForHeight = this.GetDistanceForTargetSize(targetSizeYMin, targetSizeYMax, 1.0f, true);
            float ratio = ((float)Screen.width) / ((float)Screen.height);
            float minDistanceForWidth = this.GetDistanceForTargetSize(targetSizeXMin, targetSizeXMax, ratio, false);

            // The larger distance is needed for the target to fit both vertically and
            // horizontally.
            return Mathf.Max(minDistanceForHeight, minDistanceForWidth);
        }

        public bool PutInComfortZone(Vector3 comfortableTarget, CameraComfortZone wantedComfortZone, float travelDuration = 1.0f, float distanceAfterComfort = -1)
        {
            // Comfort moves are skipped while movement is blocked, and the method then returns
            // false.
            if (this.CanMove)
            {
                Vector3 idealScreenPoint;
                if (wantedComfortZone.PutInComfortZone(this.Camera, comfortableTarget, out idealScreenPoint))
                {
                    // delta is the offset from the point at the ideal screen position to the
                    // current aim. Aiming at target plus delta shifts the view so the target lands
                    // on that screen position.
                    Vector3 comfortHitPoint = this.GetScreenPointToAimPoint(idealScreenPoint);
                    Vector3 delta = this.GetCurrentlyAimedPoint() - comfortHitPoint;

                    // A distanceAfterComfort of zero or less means the current distance is kept.
                    this.AimAt(comfortableTarget + delta, distanceAfterComfort > 0 ? distanceAfterComfort : this._currentDistance, travelDuration);
                    return true;
                }
                // When the target is already comfortable, only the distance change is applied
                // around the current aim, and false is still returned.
                if (distanceAfterComfort > 0 && distanceAfterComfort != this._currentDistance)
                {
                    this.AimAt(this.GetCurrentlyAimedPoint(), distanceAfterComfort, travelDuration);
                }
            }
            return false;
        }

        public Vector3 ComputeIdealAimTarget(Vector3 comfortableTarget, CameraComfortZone wantedComfortZone)
        {
            Vector3 idealScreenPoint;
            if (wantedComfortZone.PutInComfortZone(this.Camera, comfortableTarget, out idealScreenPoint))
            {
                // Casts onto the grip collider, not the aim collider as PutInComfortZone does, and
                // starts no travel.
                RaycastHit hitInfo = this.GetScreenPointToGripHit(idealScreenPoint);

                Vector3 comfortHitPoint = hitInfo.point;
                Vector3 delta = this.GetCurrentlyAimedPoint() - comfortHitPoint;
                Quaternion idealRotation = this.transform.rotation;
                float currentDistance = this._currentDistance;
                // The ideal rotation is computed but not returned; only the constrained aim point
                // is. A copy of the distance is passed because ComputeTargetPosition clamps it.
                return this.ComputeTargetPosition(comfortableTarget + delta, ref currentDistance, out idealRotation);
            }
            return this.GetCurrentlyAimedPoint();
        }

        //collider methods

        private Vector3 GetClosestPointInsideCollider(Collider coll, Vector3 point)
        {
            MeshCollider meshColl = coll as MeshCollider;
            if (meshColl != null)
            {
                // Unity's Collider.ClosestPoint supports only box, sphere, capsule and convex mesh
                // colliders, so mesh colliders take the extension path.
                return meshColl.FindClosestPoint(point);
            }
            else
            {
                return coll.ClosestPoint(point);
            }
        }

        //grip code

        private void GripStarted(Vector2 touchPosition, ControlType gripType)
        {
            // An existing grip is ended first, which turns inertia on; the CancelInertia call
            // below clears it again.
            if(this._currentControl != ControlType.None)
            {
                Logger.LogWarning(this.GetType().Name, "GripStarted while there is an ongoing grip ! That should be handled elsewhere !");
                this.GripEnded();
            }

            // Stores the touch position as the baseline for the first velocity and marks the new
            // control type.
            this.GripChanged(touchPosition, gripType);
            // Must follow the possible GripEnded call, since GripEnded turns inertia on.
            this.CancelInertia();
        }

        private void GripChanged(Vector2 touchPosition, ControlType gripType)
        {
            // The next UpdateRoamingIntentVelocity measures motion from this position.
            this._lastTouchPosition = touchPosition;
            this._currentControl = gripType;
        }

        private void GripEnded()
        {
            this._currentControl = ControlType.None;
            // Update switches to the decay branch on the next frame, because no grip or stick is
            // active anymore.
            this._inertia = true;

            // Seeds the SmoothDamp rate with the current inertia velocity before the decay starts.
            this._inertiaSmoothVelocity = this._currentInertiaVelocity;
        }

        //boundaries lifecycle

        private void InitializeFromCollider()
        {
            if (this.AimCollider != null)
            {
                // The full collider height is used as the start offset and half the length of the
                // downward casts in PutOnAimCollider and GetAimColliderNormal.
                this._aimColliderHeight = this.AimCollider.bounds.size.y;

                if (this._useAimColliderBounds)
                {
                    this.SetXZBounds(this.AimCollider.bounds.min, this.AimCollider.bounds.max);
                }
                // Plane at the bottom of the collider bounds: a center at y 2 with an extent of 1
                // puts it at y 1.
                this._aimColliderFloorPlane.SetNormalAndPosition(Vector3.up, this.AimCollider.bounds.center - Vector3.up * this.AimCollider.bounds.extents.y);
            }
        }

        private RaycastHit GetScreenPointToGripHit(Vector3 screenPoint)
        {
            // Clamping keeps comfort-zone points outside the screen on its edge, so the ray still
            // crosses the view.
            screenPoint.x = Mathf.Clamp(screenPoint.x, 0, Screen.width);
            screenPoint.y = Mathf.Clamp(screenPoint.y, 0, Screen.height);
            
            RaycastHit hitInfo;
            Ray ray = this.Camera.ScreenPointToRay(screenPoint);
            bool hitOk = this.RaycastAgainstCollider(ray, this.GripCollider, out hitInfo);
            if (!hitOk)
            {
                //fallback rule
                //1) Casting against aim plane
                Logger.LogError(this.GetType().Name, "No grip collider was found when casting " + ray.ToString());
                bool planeCastOk;
                // Fallback when the grip collider is missed: the floor plane, then its pseudo
                // origin if the ray runs parallel to it. The returned normal is always the floor
                // normal.
                Vector3 aimPlaneCastPoint = this._aimColliderFloorPlane.GetProjectedPoint(ray, out planeCastOk);
                hitInfo.normal = this._aimColliderFloorPlane.normal;

                if (planeCastOk)
                {
                    hitInfo.point = aimPlaneCastPoint;
                }
                else
                {
                    Logger.LogError(this.GetType().Name, "Neither the collider nor the aim floor plane succeeded in casting " + ray.ToString());
                    hitInfo.point = this._aimColliderFloorPlane.GetPseudoOrigin();
                }
            }

            return hitInfo;
        }

        private Vector3 GetScreenPointToTrianglePoint(Vector3 screenPoint, RaycastHit triangleDatas)
        {
            Ray ray = this.Camera.ScreenPointToRay(screenPoint);
            bool hitOk;
            // Intersects the ray with the plane of the earlier hit's triangle, so two points
            // measured across a triangle edge share a single plane.
            Vector3 aimPlaneCastPoint = new Plane(triangleDatas.normal, triangleDatas.point).GetProjectedPoint(ray, out hitOk);
            if (hitOk)
            {
                return aimPlaneCastPoint;
            }
            // A ray parallel to that plane falls back to the earlier hit point.
            return triangleDatas.point;
        }

        private Vector3 GetScreenPointToAimPoint(Vector3 screenPoint)
        {
            Vector3 hitPoint;

            Ray ray = this.Camera.ScreenPointToRay(screenPoint);
            // The ray starts 100 units behind the camera so a surface just behind the near plane
            // is still hit.
            bool hitOk = this.RaycastAgainstCollider(ray, this.AimCollider, out hitPoint, 100.0f);
            if (!hitOk)
            {
                //fallback rule
                //1) Casting against aim plane
                Logger.LogError(this.GetType().Name, "No aim collider was found when casting " + ray.ToString() + "Please make sure that the camera aimed point is rightfully constrained in the aim collider.");
                bool planeCastOk;
                Vector3 aimPlaneCastPoint = this._aimColliderFloorPlane.GetProjectedPoint(ray, out planeCastOk);

                if (planeCastOk)
                {
                    hitPoint = aimPlaneCastPoint;
                }
                else
                {
                    Logger.LogError(this.GetType().Name, "Neither the collider nor the aim floor plane succeeded in casting " + ray.ToString());
                    hitPoint = this._aimColliderFloorPlane.GetPseudoOrigin();
                }
            }

            return hitPoint;
        }

        protected Vector3 GetConstrainedAimTarget(Vector3 position, Vector3 direction, Bounds boundaries, float distanceRatio)
        {
            //project
            Vector3 projectedPosition = position;
            if (this.AimCollider != null)
            {
                // On a miss, projectedPosition stays equal to position, so the bounds clamp works
                // on the raw point.
                this.RaycastAgainstCollider(new Ray(position, direction), this.AimCollider, out projectedPosition, 100.0f);
            }

            //contraint in boundaries
            Vector3 boundConstrainedPosition = this.ConstraintXZInBoundaries(projectedPosition, boundaries, distanceRatio);

            //refind height
            return this.PutOnAimCollider(boundConstrainedPosition);
        }

        private bool RaycastAgainstCollider(Ray ray, Collider collider, out Vector3 hitPosition, float safeDistance = 0.0f)
        {
            RaycastHit hit;
            // Ray is a struct, so the shifted origin in the overload below does not change this
            // ray.
            if (this.RaycastAgainstCollider(ray, collider, out hit, safeDistance))
            {
                hitPosition = hit.point;
                return true;
            }

            // Callers rely on a miss returning the unshifted origin of the ray.
            hitPosition = ray.origin;
            return false;
        }

        protected virtual bool RaycastAgainstCollider(Ray ray, Collider collider, out RaycastHit hit, float safeDistance = 0.0f)
        {
            if(collider != null)
            {
                // Moves the start back along the ray by safeDistance; with 100 and a distance of
                // 7.5 the ray starts 100 units back and runs 1007.5 units.
                ray.origin = ray.GetPoint(-safeDistance);
                float rayDistance = this._currentDistance + 1000;
                return collider.Raycast(ray, out hit, rayDistance);
            }
            hit = new RaycastHit();
            return false;
        }

        private void SetXZBounds(Vector3 minCorner, Vector3 maxCorner)
        {
            // The given Y range is replaced by the collider height: a flat pair of corners with
            // height 3 becomes a 3-unit-tall box around the same center.
            this._xzBounds.SetMinMax(minCorner, maxCorner);
            this._xzBounds.Expand(Vector3.up * (this._aimColliderHeight - this._xzBounds.size.y));
            // Aimed bounds follow at once, so the next constraint uses the new area.
            this._currentXZAimedBounds = this.ComputeCurrentTargetBounds();
        }

        private bool IsPointInBounds(Vector3 planePoint)
        {
            return this._xzBounds.Contains(planePoint);
        }

        protected virtual Vector3 ConstraintXZInBoundaries(Vector3 unConstrainedTargetPos, Bounds boundaries, float distanceRatio)
        {
            Vector3 result = unConstrainedTargetPos;
            Vector3 currentAimedPoint = this.GetCurrentlyAimedPoint();
            Vector3 farLimitPosition = default;
            // Merged limits win, then the far limits alone, then the near limits alone; plain
            // bounds apply only with no limits at all.
            if (this._cameraLimitsNear != null && this._cameraLimitsFar != null && this._orbitalCamLimitsMerged != null)
            {
                this._orbitalCamLimitsMerged.ComputeValuesIfNeeded(distanceRatio);
                result = OrbitalCamLimitsExtern.GetConstrainedPositionForFreeMove(this._orbitalCamLimitsMerged.GetBezierList(), this._orbitalCamLimitsMerged.GetWorldToLocalMatrix(), currentAimedPoint, unConstrainedTargetPos, unConstrainedTargetPos, this._orbitalCamLimitsMerged.GetCenter());
            }
            else if (this._cameraLimitsFar != null)
            {
                farLimitPosition = this._cameraLimitsFar.transform.position;
                result = this._cameraLimitsFar.GetConstrainedPositionForFreeMove(currentAimedPoint, unConstrainedTargetPos, unConstrainedTargetPos, farLimitPosition);
            }
            else if (this._cameraLimitsNear != null)
            {
                farLimitPosition = this._cameraLimitsNear.transform.position;
                result = this._cameraLimitsNear.GetConstrainedPositionForFreeMove(currentAimedPoint, unConstrainedTargetPos, unConstrainedTargetPos, farLimitPosition);
            }
            else
            {
                //if no orbital cameralimits, then constraint in the given XZ boundaries
                result = boundaries.ClosestPoint(unConstrainedTargetPos);
            }
            return result;
        }

        private void ResetAim(float travelDuration =0.0f)
        {
            // The start ratio is applied from the min corner of the current aimed bounds, not the
            // unmargined ones.
            Vector3 wantedXZRawPosition = this._currentXZAimedBounds.min + this._currentXZAimedBounds.size.Multiply(this.StartingAimPositionRatio);
            // Keeps the current distance, and the AimAt call also marks the camera as aimed.
            this.AimAt(this.PutOnAimCollider(wantedXZRawPosition), this._currentDistance, travelDuration);
        }

        protected virtual Vector3 PutOnAimCollider(Vector3 rawPosition)
        {
            if (this.AimCollider != null)
            {
                // Clamping to the collider bounds first ensures the downward cast starts above the
                // collider footprint.
                Vector3 result = this.AimCollider.ClosestPointOnBounds(rawPosition);
                RaycastHit hit = new RaycastHit();

                //let's start somewhere up in the heights, and cast the ray from up to down
                Ray ray = new Ray(result + Vector3.up * this._aimColliderHeight, -Vector3.up);

                // Cast from one collider height above over twice that height, so the whole
                // collider height is covered.
                if (this.AimCollider.Raycast(ray, out hit, 2 * this._aimColliderHeight))
                {
                    return hit.point;
                }
                else
                {
                    // When the cast misses, such as over a hole in the mesh, the height of the
                    // closest vertex is used.
                    result.y = this.AimCollider.sharedMesh.FindClosestVertice(this.AimCollider.transform, rawPosition).y;
                    return result;
                }
            }

            //by default
            return rawPosition;
        }

        private Vector3 GetAimColliderNormal(Vector3 rawPosition)
        {
            RaycastHit hit = new RaycastHit();

            //let's start somewhere up in the heights, and cast the ray from up to down
            Ray ray = new Ray(rawPosition + Vector3.up * this._aimColliderHeight, -Vector3.up);

            if (this.AimCollider != null)
            {
                if (this.AimCollider.Raycast(ray, out hit, 2 * this._aimColliderHeight))
                {
                    // Same downward cast as PutOnAimCollider, so the stick follows the slope under
                    // the aimed point.
                    return hit.normal;
                }
                else
                {
                    return this.AimCollider.sharedMesh.FindClosestVerticeNormal(this.AimCollider.transform, rawPosition);
                }
            }

            //by default
            return Vector3.up;
        }

        private Vector3 ComputeTargetPosition(Vector3 wantedPlanePosition, ref float wantedDistance, out Quaternion idealRotation)
        {
            // The clamp writes back through ref; Travel passes _wantedDistance, so an out-of-range
            // request becomes the clamped distance. With min 5 and max 10, a request of 12 becomes
            // 10, ratio 1.
            wantedDistance = Mathf.Clamp(wantedDistance, this.MinDistance, this.MaxDistance);
            float wantedDistanceRatio = Mathf.InverseLerp(this.MinDistance, this.MaxDistance, wantedDistance);

            float wantedPitch = Mathf.Lerp(this.PitchAtMinDistance, this.PitchAtMaxDistance, wantedDistanceRatio);
            // Horizontal forward from the cross of right and up, tilted about right by the pitch
            // for the wanted distance. This is both the cast direction and the final view
            // direction.
            Vector3 planeToCamera = Vector3.Cross(this.transform.right, Vector3.up).Rotate(this.transform.right, wantedPitch);

            // Uses the margins for the wanted distance, since margins differ between near and far.
            Bounds wantedBounds = this.ComputeTargetBounds(wantedDistance);
            Vector3 walkedPosition = this.GetConstrainedAimTarget(wantedPlanePosition, planeToCamera, wantedBounds, wantedDistanceRatio);

            idealRotation = Quaternion.LookRotation(planeToCamera, Vector3.up);

            return walkedPosition;
        }

        public float GetPitchForDistance(float distance)
        {
            float wantedDistanceRatio = this.GetRatioFromDistance(distance);
            float wantedPitch = Mathf.Lerp(this.PitchAtMinDistance, this.PitchAtMaxDistance, wantedDistanceRatio);
            return wantedPitch;
        }

        private Bounds ComputeCurrentTargetBounds()
        {
            return this.ComputeTargetBounds(this._currentDistance);
        }

        protected Bounds ComputeTargetBounds(float distance)
        {
            // With a main device the target moves freely inside the unmargined bounds, with no
            // distance margins.
            if(InputManager.Instance.HasMainDevice)
            {
                //Xbox controller or AppleTV remote is main input: no bounds since the target can move freely
                return this._xzBounds;
            }

            float currentRatio = Mathf.InverseLerp(this.MinDistance, this.MaxDistance, distance);

            // Margins at (0, 0) for min and (4, -4) for max at ratio 0.5 give (2, -2).
            Vector2 boundariesMarginXAtCurrentDistance = Vector2.Lerp(this.BoundariesMarginsXAtMinDistance, this.BoundariesMarginsXAtMaxDistance, currentRatio);
            Vector2 boundariesMarginZAtCurrentDistance = Vector2.Lerp(this.BoundariesMarginsZAtMinDistance, this.BoundariesMarginsZAtMaxDistance, currentRatio);

            // With unmargined X from 0 to 20 and an X margin of (2, -2), the aimed bounds run from
            // 2 to 18. Y is kept.
            Vector3 min = new Vector3(this._xzBounds.min.x + boundariesMarginXAtCurrentDistance.x, this._xzBounds.min.y, this._xzBounds.min.z + boundariesMarginZAtCurrentDistance.x);
            Vector3 max = new Vector3(this._xzBounds.max.x + boundariesMarginXAtCurrentDistance.y, this._xzBounds.max.y, this._xzBounds.max.z + boundariesMarginZAtCurrentDistance.y);

            Bounds result = default;
            result.SetMinMax(min, max);
            return result;
        }

        public bool IsPlaneGripped()
        {
            // Stick and Travel are not grips, so touch handling treats them differently.
            return this._currentControl == ControlType.TouchGrip || this._currentControl == ControlType.PinchGrip;
        }

        private void CancelInertia()
        {
            this._inertia = false;
            // Vector2.zero converts to a zero Vector3.
            this._currentInertiaVelocity = Vector2.zero;
            this._inertiaSmoothVelocity = Vector2.zero;
        }

        private float ComputeDistanceToPlane()
        {
            return Vector3.Distance(this.GetCurrentlyAimedPoint(), this.transform.position);
        }

        private float GetDistanceForTargetSize(float targetSizeMin, float targetSizeMax, float ratio, bool usePitch)
        {
            // Binary search over the distance ratio in 7 halvings, a resolution of 1/128 of the
            // range: about 0.04 units for min 5 and max 10. The last midpoint is returned.
            float min = 0.0f;
            float max = 1.0f;
            float middle = 0.0f;
            for (int i = 0; i < 7; i++)
            {
                float ratiomiddle = Mathf.Lerp(min, max, 0.5f);
                middle = Mathf.Lerp(this.MinDistance, this.MaxDistance, ratiomiddle);

                float fov = Mathf.Lerp(this.FovAtMinDistance, this.FovAtMaxDistance, ratiomiddle);
                // The field of view is scaled by the ratio: the screen aspect for width, 1 for
                // height.
                fov *= ratio * Mathf.Deg2Rad;
                float appliedTargetSize = 0.0f;
                if (!usePitch)
                {
                    // Visible size at a distance: with a fov of 60 degrees at a distance of 5 this
                    // gives 2 * tan 30 * 5, about 5.77.
                    appliedTargetSize = Mathf.Tan(fov * 0.5f) * middle * 2.0f;
                }
                else
                {
                    float pitch = Mathf.Lerp(this.PitchAtMinDistance, this.PitchAtMaxDistance, ratiomiddle) * Mathf.Deg2Rad;
                    // The pitched case estimates the ground length seen between the top and bottom
                    // view rays.
                    float vertical = Mathf.Cos(fov * 0.5f + pitch) * middle;
                    float verticalY = Mathf.Tan(pitch) * vertical;
                    appliedTargetSize = Mathf.Tan(pitch + fov) * vertical - verticalY;
                }

                // The target size is interpolated by the current distance ratio, not by the
                // midpoint being tested.
                float actualTargetSize = Mathf.Lerp(targetSizeMin, targetSizeMax, this.CurrentDistanceRatio);
                if (appliedTargetSize == actualTargetSize)
                {
                    break;
                }
                else if (appliedTargetSize < actualTargetSize)
                {
                    // Too small a view means the camera must go farther, so the lower half of the
                    // range is dropped.
                    min = ratiomiddle;
                }
                else if (appliedTargetSize > actualTargetSize)
                {
                    max = ratiomiddle;
                }
            }
            return middle;
        }

        //travel aiming routine
        protected IEnumerator Travel(Vector3 wantedPosition, float travelDuration)
        {
            // AimAt stops a running travel first, so this guard catches a travel started by
            // another route.
            if (this._currentControl == ControlType.Travel)
            {
                Logger.LogWarning(((object)this).GetType().Name, "[CameraFreeRoam] Reentering Travel routine, while we are in a transition already ! Expect issues.");
                yield break;
            }

            // Remove then add leaves a single Travel entry even if one was left over.
            this.RemoveMotionPreventer(MotionPreventerSource.Travel, PreventedMotion.Any);
            this.AddMotionPreventer(MotionPreventerSource.Travel, PreventedMotion.Any);

            // Travel owns control, so grip inertia must not act during it.
            this.CancelInertia();
            this._currentControl = ControlType.Travel;

            this._interpolationRatio = 0.0f;
            Vector3 startingAimedPosition = this.GetCurrentlyAimedPoint();
            Quaternion startingRotation = this.transform.rotation;
            float startingFOV = this.Camera.fieldOfView;
            float startingDistance = this._currentDistance;

            //compute ending values
            float wantedDistanceRatio = this.GetRatioFromDistance(this._wantedDistance);
            float wantedFOV = Mathf.Lerp(this.FovAtMinDistance, this.FovAtMaxDistance, wantedDistanceRatio);
            
            // A duration of 0.0001 makes any frame time push the ratio to 1 on the first step.
            travelDuration = Mathf.Max(0.0001f, travelDuration);

            Quaternion endingRotation = this.transform.rotation;
            // The end rotation and end point are fixed here; the clamped distance is written back
            // into _wantedDistance.
            Vector3 endingAimedPosition = this.ComputeTargetPosition(wantedPosition, ref this._wantedDistance, out endingRotation);
            while (true)
            {
                if (this._paused)
                {
                    // While paused the ratio does not advance, so the travel resumes where it
                    // stopped.
                    yield return 0;
                }
                else
                {
                    // A duration of 1 with frames of 0.02 takes 50 steps; Clamp01 makes the last
                    // step exactly 1, which ends the loop.
                    this._interpolationRatio = Mathf.Clamp01(this._interpolationRatio + Time.deltaTime / travelDuration);
                    float easedInterpRatio = Easing.EaseInOut(this._interpolationRatio, EasingType.Quintic);

                    float currentDistance = Mathf.Lerp(startingDistance, this._wantedDistance, easedInterpRatio);
                    Vector3 currentPosition = Vector3.Lerp(startingAimedPosition, endingAimedPosition, easedInterpRatio);
                    this.Camera.fieldOfView = Mathf.Lerp(startingFOV, wantedFOV, easedInterpRatio);
                    // Rotation is set before position so the offset uses this step's forward.
                    this.transform.rotation = Quaternion.Slerp(startingRotation, endingRotation, easedInterpRatio);
                    this.transform.position = currentPosition - currentDistance * this.transform.forward;
                    this.ConfineCameraPosition();

                    // Keeping _currentDistance equal to the value in use means Update sees no
                    // pending zoom during the travel.
                    this._currentDistance = currentDistance;

                    if (this._cameraViewUpdatedEvent != null)
                    {
                        this._cameraViewUpdatedEvent();
                    }

                    if(this._interpolationRatio == 1.0f)
                    {
                        break;
                    }
                    else
                    {
                        yield return Time.deltaTime;
                    }
                }
            }

            // Only a travel that reaches its end raises TravelEnded.
            this.TravelCoroutineEnded(true);
        }

        protected void StopTravel()
        {
            // Only a running travel is stopped; it ends without raising TravelEnded.
            if (this._travelCoroutine != null && !this._travelCoroutine.IsDone)
            {
                CoroutineManager.Stop(this._travelCoroutine);
                this.TravelCoroutineEnded(false);
            }
        }

        protected virtual void TravelCoroutineEnded(bool fireEvent)
        {
            this._interpolationRatio = float.NegativeInfinity;
            this._currentControl = ControlType.None;

            // Bounds are recomputed for the distance actually reached.
            this._currentXZAimedBounds = this.ComputeTargetBounds(this._currentDistance);

            if (fireEvent && this._travelEndedEvent != null)
            {
                // Raised while the Travel preventer is still present; its removal below may then
                // raise CanMoveChangeEvent(true).
                this._travelEndedEvent();
            }

            this.RemoveMotionPreventer(MotionPreventerSource.Travel, PreventedMotion.Any);
        }

        //common input receive code

        private void OnRemoteTouch(Vector2 touchPosition, Vector2 touchMotion, TouchPhase touchPhase)
        {
            //AppleTV remote only here; Siri remote is considered a typical game controller when it is used from the sim : input is done via buttons.
            if (InputManager.Instance.HasMainDevice && InputSystemCustomUIInputModule.IsCurrentDeviceAnAppleTVRemote() && this._allowRemoteMoveControl)
            {
                if(this.CanMove)
                {
                    // Y is flipped here and flipped back on the normalized vector, so the offset
                    // keeps screen orientation.
                    touchPosition.y *= -1;

                    if (this._submitInputAction.action.IsPressed())
                    {
                        // Pressing submit ends the remote stroke and zeros both the intent and the
                        // inertia velocity.
                        touchPhase = TouchPhase.Ended;  //Block remote and enable inertia. Only way to enable inertia !
                        this._roamingIntentVelocity = Vector3.zero;
                        this._currentInertiaVelocity = Vector3.zero;
                    }
                    else if (!this._remoteTouchAsBegan && touchPhase.IsHeld())
                    {
                        // A held touch with no Began seen yet is promoted, so the center is
                        // initialized before the motion is measured.
                        touchPhase = TouchPhase.Began;
                    }

                    touchPosition *= this.RemoteTouchAppliedVelocityFactor;
                    if (touchPhase == TouchPhase.Began)
                    {
                        // Center and arrow start together, so a new stroke starts with no
                        // deflection.
                        this._remoteTouchMotionCenter = touchPosition;
                        this._remoteTouchMotionArrow = touchPosition;
                        this._remoteTouchMotionCenterVelocity = Vector2.zero;
                        this._remoteTouchAsBegan = true;
                    }
                    else if (touchPhase.IsOver())
                    {
                        this._remoteTouchMotionCenter = Vector2.zero;
                        this._remoteTouchMotionArrow = Vector2.zero;
                        this._remoteTouchMotionCenterVelocity = Vector2.zero;
                        this._remoteTouchAsBegan = false;

                        // Stores the last intent as inertia velocity at the end of the stroke.
                        this._currentInertiaVelocity = this._roamingIntentVelocity;
                    }
                    else
                    {
                        this._remoteTouchMotionArrow = touchPosition;
                    }

                    //recenter
                    float maxDistanceFromCenter = Screen.width * this._remoteWidthRatioForMaxMotion;
                    // Offset from center to finger, limited to the max radius. With width 1920 and
                    // ratio 0.2 the radius is 384, and an offset of 192 gives a deflection of 0.5.
                    Vector2 clampedCenterArrow = this._remoteTouchMotionArrow - this._remoteTouchMotionCenter;
                    clampedCenterArrow = Vector2.ClampMagnitude(clampedCenterArrow, maxDistanceFromCenter);

                    // The center is dragged along to stay within the radius, then eased toward the
                    // finger, so a finger held still lets the deflection fade over the smooth
                    // duration.
                    this._remoteTouchMotionCenter = this._remoteTouchMotionArrow - clampedCenterArrow;
                    this._remoteTouchMotionCenter = Vector2.SmoothDamp(this._remoteTouchMotionCenter, this._remoteTouchMotionArrow, ref this._remoteTouchMotionCenterVelocity, this._remoteTouchMotionSmoothDuration, float.PositiveInfinity, Time.deltaTime);

                    Vector2 normalizedVector = clampedCenterArrow / maxDistanceFromCenter;
                    normalizedVector.y *= -1;

                    //the less the velocity is, the less the sensitivity
                    float currentSensitivity = clampedCenterArrow.Divide(new Vector2(Screen.width, Screen.height)).magnitude;
                    float siriAccelerationFactor = this.SiriRemoteSensitivityCurve.Evaluate(currentSensitivity);
                    normalizedVector *= siriAccelerationFactor;
                   
                    //the closer we are from the min distance, the slowier is the camera.
                    float startingDistance = this.GetDistanceFromRatio(this._startingDistanceRatio);
                    // 0 at MinDistance and 1 at the starting distance. With min 5, start 7.5 and
                    // current 6.25 this is 0.5, so a min factor of 0.5 gives 0.75. Lerp clamps, so
                    // beyond the starting distance the factor stays 1.
                    float distanceScale = (this._currentDistance - this._minDistance) / (startingDistance - this._minDistance);
                    float minDistanceSpeedFactor = Mathf.Lerp(this._remoteMinDistanceSpeedFactor, 1.0f, distanceScale);
                    normalizedVector *= minDistanceSpeedFactor;

                    // From here the remote is handled exactly like a stick.
                    this.OnGamepadFreeMoveChange(normalizedVector);
                }
            }
        }

        // code for touch grip ease plane
        private void OnTouch(Vector2 touchPosition, Vector2 touchMotion, TouchPhase touchPhase)
        {
            // Touches are ignored while movement is blocked. A pinch, stick or travel in progress
            // is not changed by single touches.
            if (this.CanMove)
            {
                if (this._currentControl == ControlType.TouchGrip)
                {
                    // Velocity is taken from the motion since the previous touch event.
                    this.UpdateRoamingIntentVelocity(touchPosition);

                    // The grip ends on the same event that ends the touch, so inertia starts from
                    // the last velocity.
                    if (touchPhase.IsOver())
                    {
                        //currentTouch is lost or invalidated by actions from other game mechanics (grabbing or long press)
                        this.GripEnded();
                    }
                }
                else if (this._currentControl == ControlType.None)
                {
                    // Any touch that is not ending may start a grip, so a grip also starts from a
                    // stationary finger.
                    if (!touchPhase.IsOver())    //begin, move, stay
                    {
                        this.GripStarted(touchPosition, ControlType.TouchGrip);
                    }
                }
            }
        }

        //code for pinch grip ease plane
        private void OnPinch(Pinch pinch)
        {
            Pinch.PinchPhase pinchPhase = pinch.phase;

            if (this._currentControl == ControlType.PinchGrip)
            {
                // While movement is blocked the pinch may still zoom, but it does not pan.
                if (this.CanMove)
                {
                    this.UpdateRoamingIntentVelocity(pinch.position);
                }

                if (pinchPhase == Pinch.PinchPhase.Ended)
                {
                    bool fallbackToTouchGrip = false;
                    // When one finger remains after a pinch, control passes to touch grip from
                    // that finger's position without any inertia.
                    if (TouchDeviceInputManager.IsTouching(true))
                    {
                        if (!TouchDeviceInputManager.GetTouchPhase(0).IsOver() && this.CanMove)
                        {
                            this._lastTouchPosition = TouchDeviceInputManager.GetTouchPosition(0);
                            this.GripChanged(this._lastTouchPosition, ControlType.TouchGrip);
                            fallbackToTouchGrip = true;
                        }
                    }
                    if (!fallbackToTouchGrip)
                    {
                        this.GripEnded();
                    }
                }
                else if (this.CanZoom)
                {
                    // Fingers spreading give a positive delta and bring the camera closer.
                    float deltaDistance = -(pinch.deltaMagnitude / Screen.width) * this._distancePerPinchRatio;
                    //cannot step outside boundaries, because the aim point is on the plane formed by the position of the camera and its rotation around X axis
                    this._wantedDistance = Mathf.Clamp(this._wantedDistance + deltaDistance, this.MinDistance, this.MaxDistance);
                }
            }
            else if ((pinchPhase == Pinch.PinchPhase.Began || pinchPhase == Pinch.PinchPhase.Hold) && (this.CanMove || this.CanZoom))
            {
                this.GripStarted(pinch.position, ControlType.PinchGrip);
            }
        }

        private void UpdateRoamingIntentVelocity(Vector3 targetTouchPosition)
        {
            // Both the current and the previous finger positions are cast again this frame, so
            // camera motion since the last event is taken into account.
            RaycastHit screenPointToGripHit = this.GetScreenPointToGripHit(targetTouchPosition);
            RaycastHit lastScreenPointToGripHit = this.GetScreenPointToGripHit(this._lastTouchPosition);
            if (screenPointToGripHit.triangleIndex != lastScreenPointToGripHit.triangleIndex)
            {
                // When the two hits lie on different triangles, the current point is projected
                // onto the previous triangle's plane so both points lie on a single plane.
                this._lastGripPosition = this.GetScreenPointToTrianglePoint(targetTouchPosition, lastScreenPointToGripHit);
            }
            else
            {
                this._lastGripPosition = screenPointToGripHit.point;
            }

            //failing way to get velocity / cast on background collider would return larger velocities since the points
            //are widely apart. It should be bounded to the ones of the grab collider. Edge case.

            //solid
            this._roamingIntentVelocity = (lastScreenPointToGripHit.point - this._lastGripPosition) / Time.deltaTime;
            //we need those infos for next update call
            this._lastTouchPosition = targetTouchPosition;

            if (this.UseAttenuation)
            {
                // The distance from the camera to the grabbed point scales the velocity when
                // attenuation is used.
                this._roamingIntentVelocity = this.Attenuation.Attenuate(this._roamingIntentVelocity, Vector3.Distance(this.transform.position, this._lastGripPosition));
            }
        }

        // code for game pad
        private void OnGamepadFreeMoveChange(Vector2 stickPos)
        {
            if (this.CanMove)
            {
                //handle potential noise
                stickPos = stickPos.ApplyCircularDeadZone(this.StickDeadZone);
            
                // Ending any grip and cancelling inertia means stick input never leaves gliding
                // motion; a centered stick stops the camera at once.
                this.GripEnded();
                this.CancelInertia();

                if (stickPos != Vector2.zero)
                {
                    // Normal of the surface under the aimed point, used to make the motion follow
                    // its slope.
                    this._stickAimedNormalRaw = this.GetAimColliderNormal(this.GetCurrentlyAimedPoint());

                    if (this._currentControl == ControlType.None)
                    {
                        // With no active controller, the damped normal starts from the raw one so
                        // smoothing begins from the current surface.
                        this._stickAimedNormalDamped = this._stickAimedNormalRaw;
                        this._stickAimedNormalDampVelocity = Vector3.zero;
                    }

                    this._stickAimedNormalDamped = Vector3.SmoothDamp(this._stickAimedNormalDamped, this._stickAimedNormalRaw, ref this._stickAimedNormalDampVelocity, this.StickNormalDampDuration);

                    // The stick direction is turned into a horizontal world direction from the
                    // camera, then tilted onto the surface plane.
                    Vector3 wantedVelocity = this.Camera.ScreenToWorldVector(stickPos).ProjectOnPlane(Vector3.up).normalized.ProjectOnPlane(this._stickAimedNormalDamped);
                    // Speed scales with the stick magnitude: 0.5 times 30 gives 15 units per
                    // second.
                    Vector3 wantedFinalVelocity = wantedVelocity.normalized * stickPos.magnitude * this.StickAppliedVelocity;

                    if (this._currentControl == ControlType.None)
                    {
                        this._currentControl = ControlType.Stick;
                        this._stickRoamingIntentVelocityDamped = wantedFinalVelocity;
                        this._stickRoamingIntentVelocityDampVelocity = Vector3.zero;
                    }

                    this._stickRoamingIntentVelocityDamped = Vector3.SmoothDamp(this._stickRoamingIntentVelocityDamped, wantedFinalVelocity, ref this._stickRoamingIntentVelocityDampVelocity, this.StickIntentDampDuration);

                    // Update uses this intent for the current frame and eases inertia toward it
                    // while control is Stick.
                    this._roamingIntentVelocity = this._stickRoamingIntentVelocityDamped;
                }
            }
        }

        //gamepad events route to free move event
        public void OnGamepadRequestMove(Vector2 stickPos)
        {
            //receiving a stickPos, such as on Siri or other home made common events, is not conditioned
            this.OnGamepadFreeMoveChange(stickPos);
        }

        public void OnGamepadRequestZoom(AxisEventData eventData)
        {
            if (this.AllowRemoteZoom)
            {
                if (eventData.moveVector != Vector2.zero)
                {
                    // The Y axis is negated, so pushing up gives negative input and brings the
                    // camera closer.
                    this.OnGamepadRequestZoom(-eventData.moveVector.y);

                    // The X axis yaws the camera: an input of 1 at 90 degrees per second over 0.02
                    // seconds turns it 1.8 degrees. This ignores CanMove and CanZoom.
                    this.transform.eulerAngles = this.transform.eulerAngles + new Vector3(0, eventData.moveVector.x * this._rotationSpeed * Time.deltaTime, 0);
                }
                else
                {
                    // Releasing the axis drops the built-up speed, so the next zoom starts slow.
                    this._gamepadZoomVelocity = 0.0f;
                }
            }
        }
        private void OnGamepadRequestZoom(float inputRawValue)
        {
            if (this.CanZoom)
            {
                float deltaDistance = 0.0f;
                // Negative input moves toward MinDistance and uses the curve for that side;
                // positive uses the max curve.
                if (inputRawValue < 0)
                {
                    deltaDistance = this.ComputeGamepadZoomDelta(this._gamepadZoomMaxSpeedByDistanceToMinCurve, inputRawValue);
                }
                else
                {
                    deltaDistance = this.ComputeGamepadZoomDelta(this._gamepadZoomMaxSpeedByDistanceToMaxCurve, inputRawValue);
                }
                this.ApplyGamepadZoom(deltaDistance);
            }
        }

        protected void StopZoom()
        {
            this._gamepadZoomVelocity = 0;
        }

        protected float ComputeGamepadZoomDelta(AnimationCurve curve, float inputValue)
        {
            // The speed grows each frame: with an acceleration of 100 and a frame time of 0.02 it
            // gains 2.
            this._gamepadZoomVelocity += this._gamepadZoomAcceleration * Time.deltaTime;
            float ratio = this.GetRatioFromDistance(this._wantedDistance);
            // The cap depends on the wanted distance ratio through the curve; a curve value of 0
            // stops the zoom entirely.
            this._gamepadZoomVelocity = Mathf.Clamp(this._gamepadZoomVelocity, 0, curve.Evaluate(ratio) * this._gamepadZoomMaxSpeedByDistance);
            // A speed of 10, input of -1 and frame time of 0.02 give a delta of -0.2.
            return this._gamepadZoomVelocity * inputValue * Time.deltaTime;
        }

        protected virtual void ApplyGamepadZoom(float zoomDelta)
        {
            // Clamped to the distance range; Update applies it on its next frame.
            this._wantedDistance = Mathf.Clamp(this._wantedDistance + zoomDelta, this._minDistance, this._maxDistance);
            // Raised for any non-zero delta, even when the clamp leaves the distance unchanged.
            if(zoomDelta != 0 && this._zoomAppliedEvent != null)
            {
                this._zoomAppliedEvent();
            }
        }
    }
}
