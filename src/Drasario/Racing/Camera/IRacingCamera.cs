/*
 * Provides the shared base for racing cameras. It tracks a target racer and vehicle actor, parents
 * itself under that actor, and resets whenever the target changes, respawns or has its transform
 * set. Unity Update and LateUpdate are routed to the virtual UpdateInternal and LateUpdateInternal
 * only while the game is not paused; PauseManager feeds the pause state through IPausable. On
 * enable it registers for pausing, resets, and hooks the actor's events; if no actor is set yet,
 * it waits for OnTargetRacerSetDoneEvent to hook them. Subclasses supply the camera and hotspot
 * switching, and extend Initialize to rebuild their state on reset.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Camera;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using FMODUnity;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public abstract class IRacingCamera : ICameraModule, IPausable
    {
        public abstract UnityEngine.Camera Camera { get; set; }

        public delegate void CameraResetDelegate(bool restart);

        protected const int INVALID_INDEX = -1;
        
        /// <summary>
        /// Caches gameObject on first read and returns that cached reference afterwards; OnDestroy
        /// clears it.
        /// </summary>
        public GameObject Owner
        {
            get
            {
                if (_owner == null)
                {
                    _owner = gameObject;
                }

                return _owner;
            }
        }

        /// <summary>
        /// _currentSettings is assigned only in SetTargetActor, as RacingCameraSettings.Default,
        /// and is cleared in OnDestroy. This property therefore reads that default set's
        /// near-camera data once a target actor has been given.
        /// </summary>
        public RacingCameraSettings.Data Settings => _currentSettings.NearCamera; 
        
        public Transform CameraTransform => _cameraTransform;

        public RacingCameraState CameraState
        {
            get => _cameraState;
            set => _cameraState = value;
        }

        public IVehicleActor TargetVehicleActor
        {
            get => _targetVehicleActor;
            set => _targetVehicleActor = value;
        }

        public float FovOffset
        {
            get => _fovOffset;
            set => _fovOffset = value;
        }
        
        protected float CurrentCameraFov
        {
            get => _currentCameraFov;
            set => _currentCameraFov = value;
        }
        
        protected float CurrentCameraTilt
        {
            get => _currentCameraTilt;
            set => _currentCameraTilt = value;
        }

        protected float CurrentSpeedRatio
        {
            get => _currentSpeedRatio;
            set => _currentSpeedRatio = value;
        }

        protected Vector3 CurrentTargetVelocity
        {
            get => _currentTargetVelocity;
            set => _currentTargetVelocity = value;
        }

        protected Transform TargetTransform => _targetTransform;

        protected Racer.Racer TargetRacer => _targetRacer;

        protected bool IsPaused => _isPaused;

        #region Private Attributes

        private Transform _targetTransform;
        private Vector3 _currentTargetVelocity = Vector3.zero;

        private GameObject _owner;
        private Transform _cameraTransform;
        private RacingCameraState _cameraState = RacingCameraState.Default;
        private RacingCameraSettings _currentSettings;

        private bool _isPaused;
        
        private Racer.Racer _targetRacer;
        private IVehicleActor _targetVehicleActor;
        
        private float _currentCameraFov;
        private float _currentCameraTilt;

        private float _currentSpeedRatio;
        private float _fovOffset;

        /// <summary>
        /// Static, so one subscription receives activations from every racing camera instance; each
        /// camera raises it at the end of OnEnable.
        /// </summary>
        private static Action<IRacingCamera> _cameraActivatedEvent;

        private CameraResetDelegate _cameraResetEvent;
        
        #endregion
        
        #region Events

        private Action _onTargetRacerSetDoneEvent;
        
        /// <summary>
        /// As with the other events here, removing before adding stops the same handler from being
        /// subscribed twice.
        /// </summary>
        public static event Action<IRacingCamera> CameraActivated
        {
            add
            {
                _cameraActivatedEvent -= value;
                _cameraActivatedEvent += value;
            }
            
            remove => _cameraActivatedEvent -= value;
        }

        public event CameraResetDelegate CameraResetEvent
        {
            add
            {
                _cameraResetEvent -= value;
                _cameraResetEvent += value;
            }

            remove => _cameraResetEvent -= value;
        }
        
        public event Action OnTargetRacerSetDoneEvent
        {
            add
            {
                _onTargetRacerSetDoneEvent -= value;
                _onTargetRacerSetDoneEvent += value;
            }

            remove => _onTargetRacerSetDoneEvent -= value;
        }

        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Does nothing when the same racer is passed again. Otherwise the racer's VehicleActor
        /// becomes the target and the done event fires, which lets a camera enabled without a
        /// target hook the new actor's events.
        /// </summary>
        public void SetTargetRacer(Racer.Racer targetRacer)
        {
            if (_targetRacer != targetRacer)
            {
                _targetRacer = targetRacer;
                SetTargetActor(_targetRacer.VehicleActor);
                _onTargetRacerSetDoneEvent?.Invoke();
            }
        }
        
        public void SetTargetActor(IVehicleActor targetActor)
        {
            // Events move from the old actor to the new one only while the camera is active and
            // already had an actor. An inactive camera gets them hooked by OnEnable later, and
            // with no previous actor the OnTargetRacerSetDone handler hooks them.
            bool rehookActorEvents = isActiveAndEnabled && _targetVehicleActor != null;
            if (rehookActorEvents)
            {
                _targetVehicleActor.Respawned -= OnActorRespawned;
                _targetVehicleActor.TransformSet -= OnActorTransformSet;
            }

            _targetVehicleActor = targetActor;
            _targetTransform = _targetVehicleActor.transform;
            _currentSettings = RacingCameraSettings.Default; 

            if (_targetVehicleActor != null)
            {
                // Passing false keeps the local transform rather than the world position, so the
                // camera's placement becomes relative to the actor.
                transform.SetParent(_targetVehicleActor.transform, false);

                if (rehookActorEvents)
                {
                    _targetVehicleActor.Respawned += OnActorRespawned;
                    _targetVehicleActor.TransformSet += OnActorTransformSet;
                }
            }
            
            // Inactive cameras skip the reset here, because OnEnable runs ResetCamera(true) when
            // they become active.
            if (isActiveAndEnabled)
            {
                ResetCamera(false);
            }
        }
        
        /// <summary>
        /// Initialize runs only when a target actor exists, but CameraResetEvent subscribers are
        /// notified either way with the same restart flag.
        /// </summary>
        public void ResetCamera(bool restart)
        {
            if (_targetVehicleActor != null)
            {
                Initialize(restart);
            }
            
            if (_cameraResetEvent != null)
            {
                _cameraResetEvent(restart);
            }
        }
        
        public void OnGamePaused()
        {
            _isPaused = true;
        }

        public void OnGameResumed()
        {
            _isPaused = false;
        }

        public virtual void ForceUpdate()
        {
            
        }
        
        /// <summary>
        /// Registers this module under frameTag. Then, if that frame exists or createIfNew lets it
        /// be made, it gives the frame the manager's main camera.
        /// </summary>
        public virtual void RegisterToCameraManager(string frameTag = "Main Frame", bool createIfNew = false)
        {
            RegisterCameraModule(frameTag, true);

            if (TryGetCameraFrame(frameTag, createIfNew, out var managerFrame))
            {
                managerFrame.TrySetCamera(CameraManager.Instance.MainCamera, true, false);
            }
        }

        /// <summary>
        /// Unlike SetTargetRacer, this leaves TargetRacer unchanged and swaps only the actor before
        /// raising the done event.
        /// </summary>
        public void ChangeTargetVehicleActor(VehicleActor targetVehicleActor)
        {
            if (_targetVehicleActor != targetVehicleActor)
            {
                SetTargetActor(targetVehicleActor);
                _onTargetRacerSetDoneEvent?.Invoke();
            }
        }

        public abstract void ActivateDefaultHotspot();
        public abstract void SwitchToFirstHotspot(bool instant = false);
        public abstract void SwitchToHotspotIndex(int index = INVALID_INDEX, bool instant = false);
        public abstract void SwitchToNextHotspot();
        public abstract void DisplayRearViewHotspot();
        public abstract void CancelCurrentHotSpot(bool instant = false);
        public abstract void DisplayHotSpot(int hotspotIndex, bool instant = false);
        public abstract bool IsHotSpotActive(int hotSpotIndex);

        #endregion
        
        #region Private / Protected Methods

        /// <summary>
        /// The base reset only re-reads the target transform from the current actor; subclass
        /// overrides add their own reset steps.
        /// </summary>
        protected virtual void Initialize(bool restart)
        {
            _targetTransform = _targetVehicleActor.transform;
        }

        /// <summary>
        /// While paused, neither per-frame hook runs, so subclasses freeze without checking the
        /// pause state themselves.
        /// </summary>
        private void Update()
        {
            if (!_isPaused)
            {
                UpdateInternal();
            }
        }

        protected virtual void UpdateInternal()
        {
            
        }

        protected virtual void UpdateTransform(float deltaTime)
        {
            
        }

        private void LateUpdate()
        {
            if (!_isPaused)
            {
                LateUpdateInternal();
            }
        }

        protected virtual void LateUpdateInternal()
        {
            
        }
        
        #endregion
        
        #region Unity Methods
        
        /// <summary>
        /// Pause state is copied from PauseManager up front, so a camera enabled during a pause
        /// starts frozen.
        /// </summary>
        protected virtual void OnEnable()
        {
            _isPaused = PauseManager.Instance.IsPaused;
            PauseManager.Instance.RegisterPausable(this);

            ResetCamera(true);

            if (_targetVehicleActor != null)
            {
                _targetVehicleActor.Respawned += OnActorRespawned;
                _targetVehicleActor.TransformSet += OnActorTransformSet;
            }
            else
            {
                OnTargetRacerSetDoneEvent += OnTargetRacerSetDone;
            }

            _cameraActivatedEvent?.Invoke(this);
        }

        /// <summary>
        /// Mirrors OnEnable so the camera holds no actor subscriptions while disabled.
        /// </summary>
        protected virtual void OnDisable()
        {
            if (_targetVehicleActor != null)
            {
                _targetVehicleActor.Respawned -= OnActorRespawned;
                _targetVehicleActor.TransformSet -= OnActorTransformSet;
            }
            else
            {
                OnTargetRacerSetDoneEvent -= OnTargetRacerSetDone;
            }
        }

        protected virtual void Awake()
        {
            _cameraTransform = transform;
        }

        protected virtual void Start()
        {
            PauseManager.Instance.RegisterPausable(this);
        }

        /// <summary>
        /// HasInstance is checked first so teardown does not reach for a PauseManager that no
        /// longer exists.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }

            UnregisterCameraModule();

            if (_targetVehicleActor != null)
            {
                _targetVehicleActor.Respawned -= OnActorRespawned;
                _targetVehicleActor.TransformSet -= OnActorTransformSet;
                _targetVehicleActor = null;
            }

            _owner = null;
            _currentSettings = null;
            _targetRacer = null;
            _cameraResetEvent = null;
            _cameraTransform = null;
        }

        protected virtual void OnRewindStarted()
        {
            
        }
        
        protected virtual void OnRewindStopped()
        {
            
        }

        #endregion
        
        #region Event Callbacks
        
        /// <summary>
        /// A one-shot handler: it hooks the newly set actor's events, then unsubscribes itself, so
        /// later target changes go through SetTargetActor's rehooking.
        /// </summary>
        private void OnTargetRacerSetDone()
        {
            _targetVehicleActor.Respawned += OnActorRespawned;
            _targetVehicleActor.TransformSet += OnActorTransformSet;
            OnTargetRacerSetDoneEvent -= OnTargetRacerSetDone;
        }

        /// <summary>
        /// Both a respawn and a transform set count as a restart, so Initialize and reset listeners
        /// receive restart = true.
        /// </summary>
        private void OnActorRespawned()
        {
            ResetCamera(true);
        }
        
        private void OnActorTransformSet()
        {
            ResetCamera(true);
        }

        #endregion
    }
}
