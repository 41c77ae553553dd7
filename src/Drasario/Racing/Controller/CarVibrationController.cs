/*
 * Drives controller rumble for one racer's car from its vehicle dynamics. Initialize subscribes to
 * race-mode, countdown, collision, controller-config and input-device events, and Delete removes
 * those subscriptions. Event handlers only record state: the latest impact and friction
 * collisions, plus countdown flags. Each Update then runs UpdateInternal, which turns that state
 * and live dynamics (gear, landing, wheel surfaces, drift, handbrake) into vibration sources held
 * by per-effect handlers, before advancing the device's vibration control. Race finish pauses
 * everything and blocks resuming until a restart or a return to the Active state.
 */
using DynamicsSingleton = Drasario.Vehicle.DynamicsSingleton;
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.Vibrations;
using Drasario.Game.Actor.Controller;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Inputs;
using Drasario.Racing.Racer;
using Drasario.Racing.Vibrations;
using Drasario.Vehicle;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using Time = UnityEngine.Time;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Keeps one VibrationHandler per effect. AddVibrationSource takes the previous handler and
    /// returns the one to keep, so each field always refers to the latest source for its effect.
    /// </summary>
    public class CarVibrationController : IVibrationController
    {
        #region variables --------------------------------------------//

        /// <summary>
        /// Snapshot of gearbox and clutch state for one frame. Storing the current and previous
        /// snapshots lets shifts be detected by comparing them.
        /// </summary>
        public struct GearBoxVibrationInfos
        {
            public bool         IsValid;
            public GearBoxState State;
            public GearBoxRatio SelectedRatio;
            public GearBoxRatio TargerRatio;
            public ClutchState   ClutchState;

            /// <summary>
            /// Returns to the default neutral, disengaged and invalid state. While either snapshot
            /// is invalid, UpdateInternalGearBox skips the gear lookup.
            /// </summary>
            public void Clear()
            {
                IsValid       = false;
                State         = GearBoxState.Neutral;
                SelectedRatio = GearBoxRatio.Neutral;
                TargerRatio   = GearBoxRatio.Neutral;
                ClutchState   = ClutchState.Disengaged;
            }

            /// <summary>
            /// True only on the frame where the target ratio has risen and the clutch has just
            /// become disengaged. Example: previous target 2 with an engaged clutch, current target
            /// 3 with a disengaged clutch, gives true. On the next frame the previous clutch is
            /// already disengaged, so the result is false and the shift pulse lasts one frame.
            /// </summary>
            public readonly bool HasShiftedUp(GearBoxVibrationInfos previousGearBoxVibrationInfos)
            {
                return previousGearBoxVibrationInfos.TargerRatio < TargerRatio && ClutchState == ClutchState.Disengaged &&
                       previousGearBoxVibrationInfos.ClutchState != ClutchState.Disengaged;
            }

            /// <summary>
            /// Compares only the selected ratios, with no clutch condition, so it is true on every
            /// frame where the selected ratio drops.
            /// </summary>
            public readonly bool HasShiftedDown(GearBoxVibrationInfos previousGearBoxVibrationInfos)
            {
                return previousGearBoxVibrationInfos.SelectedRatio > SelectedRatio;
            }
        }

        /// <summary>
        /// Sets the size of _loopingVibrationSources and the bound of the loop in
        /// KillLoopingVibrations.
        /// </summary>
        const int    ENGINE_COUNT         = 2;
        /// <summary>
        /// Returned by GetFileName when the data is neither file-based nor curve-based.
        /// </summary>
        const string UNKNOWN_FILE_NAME    = "unknown";

        Racer.Racer                          _racer;
        IVehicleActor                        _actor;
        VehicleActorDynamicsModule           _vehicleDynamicsModule;
        protected RaceMode                   _raceMode;
        RaceCountDownModule                  _raceCountDownModule;
        private GameControllerConfig         _controllerConfig;
        private CarVibrationGameModeModuleParameters _vibrationsParameters;
        private Dictionary<System.Guid, bool>    _materialRoadSideInfoMap;
        /// <summary>
        /// When true, OnMainDeviceChanged leaves the device alone, so each local player keeps their
        /// own device.
        /// </summary>
        private bool                             _isLocalMultiplayerRaceMode;
        private IVibrationSource[]               _loopingVibrationSources;
        /// <summary>
        /// Cleared by PauseVibrations and set by ResumeVibrations. UpdateInternal adds nothing
        /// while it is false, and its value is forwarded to car-aware vibration controls.
        /// </summary>
        private bool                             _isVibrationEnabled = true;
        /// <summary>
        /// Set when the race finishes. It makes ResumeVibrations a no-op until the race restarts or
        /// the mode becomes Active again.
        /// </summary>
        private bool                             _isRaceOver;
        private bool                             _isVibrationAllowedBySettings = true;

        VibrationHandler  _slideHandler;
        VibrationHandler  _rollingHandlerRight;
        VibrationHandler  _rollingHandlerLeft;
        VibrationHandler  _impactHandler;
        VibrationHandler  _skidHandler;
        VibrationHandler  _gearHandler;
        VibrationHandler  _countDownHandler;
        VibrationHandler  _handBrakeHandler;
        VibrationHandler  _driftingHandler;
        VibrationHandler  _raceStartCountHandler;
        VibrationHandler  _raceStartGoHandler;
        CarDynamics       _carDynamics;
        /// <summary>
        /// Latest impact and friction events written by OnDynamicsCollisionHandler. They are
        /// consumed and cleared once per UpdateInternal, so only the last event of each kind in a
        /// frame has any effect.
        /// </summary>
        CollisionEventArgs _collisionImpactData;
        CollisionEventArgs _collisionFrictionData;
        /// <summary>
        /// Current and previous gearbox snapshots. They are shifted on every UpdateInternalGearBox
        /// so that shifts can be detected across frames.
        /// </summary>
        GearBoxVibrationInfos _gearBoxVibrationInfos;
        GearBoxVibrationInfos _previousGearBoxVibrationInfos;
        /// <summary>
        /// Edge flags: the handbrake was already handled as pulled, and the car was airborne on the
        /// last frame.
        /// </summary>
        bool _handbrakeActive;
        bool _wasVehicleInTheAir;
        /// <summary>
        /// Set by the countdown events and consumed on the next UpdateRaceStartCountAndGo, so the
        /// countdown vibrations play on the update path.
        /// </summary>
        bool _hasRaceStartCount;
        bool _hasRaceStartGo;
        public Racer.Racer CurrentRacer                                 =>  _racer;
        public bool        IsVibrationAllowedBySettings { get => _isVibrationAllowedBySettings; set => _isVibrationAllowedBySettings = value; }
        private bool CanAddVibration() => _isVibrationAllowedBySettings;

        #endregion

        #region IVibrationController implementation --------------------------------------------//

        /// <summary>
        /// A DualShockGamepad whose layout name contains "DualSense" gets the DualSense control,
        /// built from _vibrationsParameters; every other device uses the base control. Car-aware
        /// controls receive the current enabled flag, so a control created while paused starts
        /// disabled.
        /// </summary>
        protected override IVibrationControl CreateVibrationControl(InputDevice inputDevice)
        {
            IVibrationControl vibrationControl;
            if (inputDevice is DualShockGamepad gamepad && inputDevice.layout.Contains("DualSense"))
            {
                vibrationControl = new DualSenseVibrationControl(gamepad, _vibrationsParameters);
            }
            else
            {
                vibrationControl = base.CreateVibrationControl(inputDevice);
            }

            if (vibrationControl is ICarVibrationControl carVibrationControl)
            {
                carVibrationControl.SetVibrationEnabled(_isVibrationEnabled);
            }

            return vibrationControl;
        }

        /// <summary>
        /// Only the Active state resumes vibration; other state changes are ignored.
        /// </summary>
        private void OnRaceStateChanged(IGameMode.State raceState)
        {
            if (raceState == IGameMode.State.Active)
            {
                _isRaceOver = false;
                ResumeVibrations();
            }
        }

        /// <summary>
        /// The abandon flag and finish time are not used. Any finish marks the race over and
        /// pauses.
        /// </summary>
        private void OnRaceFinished(bool abandon, float time)
        {
            _isRaceOver = true;
            PauseVibrations();
        }

        private void OnRaceRestarted()
        {
            _isRaceOver = false;
            ResumeVibrations();
        }

        /// <summary>
        /// Only car-aware controls receive the pause state here.
        /// </summary>
        protected override void PauseStateChanged(bool paused)
        {
            if (VibrationControl is ICarVibrationControl carVibrationControl)
            {
                carVibrationControl.PauseStateChanged(paused);
            }
        }
        
        /// <summary>
        /// The flag is cleared first so that UpdateInternal stops adding sources. The control is
        /// then told, base playback is paused, and looping sources are killed.
        /// </summary>
        public void PauseVibrations()
        {
            _isVibrationEnabled = false;
            ForwardVibrationEnabled();
            PauseAllVibration(true);
            KillLoopingVibrations();
        }
        
        /// <summary>
        /// Does nothing once the race is over. Looping sources killed by the pause are not
        /// recreated here.
        /// </summary>
        public void ResumeVibrations()
        {
            if (_isRaceOver) return;

            _isVibrationEnabled = true;
            ForwardVibrationEnabled();
            PauseAllVibration(false);
        }
        
        private void ForwardVibrationEnabled()
        {
            if (VibrationControl is ICarVibrationControl carVibrationControl)
            {
                carVibrationControl.SetVibrationEnabled(_isVibrationEnabled);
            }
        }
        
        /// <summary>
        /// Entries are nulled after Kill, so a second pause skips them. The array is allocated in
        /// InitializeGameplayData and nulled in Delete, so this must run between those two calls.
        /// </summary>
        private void KillLoopingVibrations()
        {
            for (int i = 0; i < ENGINE_COUNT; i++)
            {
                if (_loopingVibrationSources[i] != null)
                {
                    _loopingVibrationSources[i].Kill();
                    _loopingVibrationSources[i] = null;
                }
            }
        }

        /// <summary>
        /// _vibrationsParameters is assigned before InitializeGameplayData because that method may
        /// add the vibration control, and the DualSense control is built from these parameters.
        /// InitializeGameplayData also reads _racer.ControllerData, so racer must be a Racer.Racer
        /// instance. Every subscription made here is removed in Delete.
        /// </summary>
        public virtual void Initialize(IRacer racer, InputDevice inputDevice, RaceMode raceMode, CarVibrationGameModeModuleParameters vibrationsParameters)
        {
            SetInputDevice(inputDevice);
            // An existing control is removed while the component is active. InitializeGameplayData
            // then adds it back only if the config has the vibration flag.
            if (isActiveAndEnabled)
                RemoveVibrationControl();
            
            _racer = racer as Racer.Racer;
            _actor = racer.VehicleActor;
            _raceMode = raceMode;
            _raceMode.GameModeStateChanged += OnRaceStateChanged;
            _raceMode.RaceFinished += OnRaceFinished;
            _raceMode.RestartRace += OnRaceRestarted;

            // The countdown module is optional; without it, no race-start vibrations are produced.
            if(_raceMode.TryGetFirstModuleOfType(out _raceCountDownModule))
            {
                _raceCountDownModule.CountDownFiredEvent += OnCountDownFiredEvent;
                _raceCountDownModule.CountDownFinishedEvent += OnCountDownFinishedEvent;
            }

            _isLocalMultiplayerRaceMode = raceMode.RaceModeData.IsLocalMultiplayer();
            _vibrationsParameters = vibrationsParameters;
            InitializeGameplayData();
            
            _materialRoadSideInfoMap = new Dictionary<Guid, bool>();

            IInputManager.Instance.MainDeviceChangedEvent += OnMainDeviceChanged;
        }
        /// <summary>
        /// Allocates the looping-source array, hooks collision events from the car dynamics, and
        /// picks the initial control from the vibration config flag. After that, OnConfigFlagAdded
        /// and OnConfigFlagRemoved keep the control in sync with the flag.
        /// </summary>
        void InitializeGameplayData()
        {
            _loopingVibrationSources = new IVibrationSource[ENGINE_COUNT];

            if (_actor.TryGetFirstModule(out _vehicleDynamicsModule))
            {
                _carDynamics = _vehicleDynamicsModule.Dynamics as CarDynamics;
                _carDynamics.CollisionEventHandler += OnDynamicsCollisionHandler;
            }
            
            _controllerConfig = _racer.ControllerData.PlayerControls.GameControllerConfig;
            _controllerConfig.ConfigFlagAdded += OnConfigFlagAdded;
            _controllerConfig.ConfigFlagRemoved += OnConfigFlagRemoved;
            if (_controllerConfig.HasConfigFlag<VibrationConfigFlag>())
            {
                AddVibrationControl(InputDevice);
            }
            else
            {
                RemoveVibrationControl();
            }
        }

        /// <summary>
        /// Undoes Initialize: it unsubscribes every event, clears cached state, and deletes the
        /// effect handlers before handing off to OnDestroy. Each unsubscription is guarded by a
        /// null check, so the parts Initialize never reached are skipped.
        /// </summary>
        public virtual void Delete()
        {
            _actor = null;

            if(_raceCountDownModule != null)
            {
                _raceCountDownModule.CountDownFiredEvent -= OnCountDownFiredEvent;
                _raceCountDownModule.CountDownFinishedEvent -= OnCountDownFinishedEvent;
            }
            
            if (_raceMode != null)
            {
                _raceMode.GameModeStateChanged -= OnRaceStateChanged;
                _raceMode.RaceFinished -= OnRaceFinished;
                _raceMode.RestartRace -= OnRaceRestarted;
                _raceMode = null;
            }
            
            _vehicleDynamicsModule = null;
            if (_carDynamics != null)
            {
                _carDynamics.CollisionEventHandler -= OnDynamicsCollisionHandler;
            }
            _carDynamics = null;

            _vibrationsParameters = null;
            _loopingVibrationSources = null;
            _materialRoadSideInfoMap?.Clear();
            _materialRoadSideInfoMap = null;
            
            if (_controllerConfig != null)
            {
                _controllerConfig.ConfigFlagAdded -= OnConfigFlagAdded;
                _controllerConfig.ConfigFlagRemoved -= OnConfigFlagRemoved;
            }
            
            // Unsubscribes from the input manager only when an instance exists.
            if(IInputManager.HasInstance)
                IInputManager.Instance.MainDeviceChangedEvent -= OnMainDeviceChanged;

            // Resets the collision data and both gearbox snapshots. The first gearbox comparison
            // after a reuse is then skipped instead of comparing against stale state.
            _collisionImpactData.Clear();
            _collisionFrictionData.Clear();
            _gearBoxVibrationInfos.Clear();
            _previousGearBoxVibrationInfos.Clear();
            
            if(_slideHandler != null)
            {
                _slideHandler.Delete();
                _slideHandler = null;
            }

            if (_rollingHandlerRight != null)
            {
                _rollingHandlerRight.Delete();
                _rollingHandlerRight = null;
            }

            if (_rollingHandlerLeft != null)
            {
                _rollingHandlerLeft.Delete();
                _rollingHandlerLeft = null;
            }

            if(_impactHandler != null)
            {
                _impactHandler.Delete();
                _impactHandler = null;
            }

            if(_skidHandler != null)
            {
                _skidHandler.Delete();
                _skidHandler = null;
            }

            if(_gearHandler != null)
            {
                _gearHandler.Delete();
                _gearHandler = null;
            }

            if(_countDownHandler != null)
            {
                _countDownHandler.Delete();
                _countDownHandler = null;
            }
            
            if(_handBrakeHandler != null)
            {
                _handBrakeHandler.Delete();
                _handBrakeHandler = null;
            }

            if(_driftingHandler != null)
            {
                _driftingHandler.Delete();
                _driftingHandler = null;
            }
            
            _carDynamics = null;

            OnDestroy();
        }
     
        /// <summary>
        /// UpdateInternal runs first so that the gearbox snapshots used for the shift-up flag
        /// belong to this frame. The RPM is normalized against the red line and clamped: 6000 at a
        /// red line of 8000 gives 0.75, and anything above the red line gives 1.
        /// </summary>
        protected override void Update()
        {
            if (!HasInputAndVibrationControl()) return;

            UpdateInternal();
            if (VibrationControl is ICarVibrationControl carVibrationControl)
            {
                float normalizedRpm = math.clamp( _carDynamics.NativeEngine.Rpm / _carDynamics.NativeEngine.RedLineRpm, 0f, 1f);
                carVibrationControl.Update(Time.deltaTime, normalizedRpm, _carDynamics.NativeEngine.IsLimited, _gearBoxVibrationInfos.HasShiftedUp(_previousGearBoxVibrationInfos), _carDynamics.NativeGearBox.GearBoxControl.State == GearBoxState.Reverse);
            }
            else
            {
                VibrationControl.Update(Time.deltaTime);
            }
        }

        /// <summary>
        /// Kills the slide outright. Passing an empty GUID to UpdateRollingHandler sends both
        /// rolling handlers down its stop path, where they are stopped and nulled. The other
        /// handlers are left to finish on their own.
        /// </summary>
        protected override void KillAllVibrations()
        {
            _collisionImpactData.Clear();
            _collisionFrictionData.Clear();
            if(_slideHandler != null)
            {
                _slideHandler.Kill();
                _slideHandler = null;
            }
            UpdateRollingHandler(ref _rollingHandlerRight, PositionType.FrontRight, 0f, Guid.Empty, false);
            UpdateRollingHandler(ref _rollingHandlerLeft, PositionType.FrontLeft, 0f, Guid.Empty, false);
        }
        
        /// <summary>
        /// The collision fields are cleared at the end even when settings disallow vibration, so
        /// events from a disallowed frame cannot fire later. A slide that received no friction
        /// event this frame is faded out over 0.1.
        /// </summary>
        protected override void UpdateInternal()
        {
            if (!_isVibrationEnabled) return;
            
            if (CanAddVibration())
            {
                bool hasFrictionCollision = false;
                UpdateInternalCollision(_collisionImpactData, ref hasFrictionCollision);
                UpdateInternalCollision(_collisionFrictionData, ref hasFrictionCollision);
                if (!hasFrictionCollision && _slideHandler != null && _slideHandler.IsPlay())
                {
                    _slideHandler.Stop(0.1f);
                    _slideHandler = null;
                }

                UpdateInternalGearBox();
                UpdateInternalSkid();
                UpdateRolling();
                UpdateInternalHandbrake();
                UpdateRaceStartCountAndGo();
            }

            _collisionImpactData.Clear();
            _collisionFrictionData.Clear();
        }

        /// <summary>
        /// Returns the file name stored in file or curve vibration data, and UNKNOWN_FILE_NAME for
        /// any other data type.
        /// </summary>
        public string GetFileName(VibrationData data)
        {
            if (data is FileVibrationData fileVibData) return fileVibData.FileName;
            if (data is CurveVibrationData curveVibData) return curveVibData.FileName;
            return UNKNOWN_FILE_NAME;
        }


        /// <summary>
        /// Handles one stored collision event. The other body counts as a vehicle if the event says
        /// so or if a dynamics object is registered for its entity. A local x above 0 maps to the
        /// right side; 0 or less maps to the left. Collisions with something that is neither a
        /// vehicle, ground nor wall find no parameters and produce no vibration.
        /// </summary>
        void UpdateInternalCollision(CollisionEventArgs collisionData, ref bool isFriction)
        {
            if (collisionData.IsValid)
            {
                bool isVehicle = collisionData.IsCollidingDynamics
                                || TrueSingleton<DynamicsSingleton>.Instance.GetDynamicsByEntity(collisionData.OtherEntity) != null;
                PositionType side = collisionData.LocalPosition.x > 0 ? PositionType.FrontRight : PositionType.FrontLeft;

                switch (collisionData.CollisionType)
                {
                    case CollisionType.Impact:
                    {
                        CarVibrationParameters vibrationParameters = null;
                        if (isVehicle)
                            vibrationParameters = _vibrationsParameters.FindCollisionImpactCarVibrationParameters(collisionData);
                        else if (collisionData.IsCollidingGround || collisionData.IsCollidingWall)
                            vibrationParameters = _vibrationsParameters.FindCollisionImpactRoadVibrationParameters(collisionData);

                        if (vibrationParameters == null)
                            break;

                        // Impact strength and pitch scale with the speed along the contact normal.
                        // The previous impact handler is cleared before a new one-shot source
                        // replaces it.
                        float amplitude = vibrationParameters.ComputeAmplitude(collisionData.NormalVelocityInKmph);
                        float pitch = vibrationParameters.ComputePitch(collisionData.NormalVelocityInKmph);
                        if (_impactHandler != null)
                        {
                            _impactHandler.Clear();
                        }
                        _impactHandler = AddVibrationSource(_impactHandler, side, vibrationParameters.VibrationData, amplitude, pitch);
                        break;
                    }
                    case CollisionType.Friction:
                    {
                        CarVibrationParameters vibrationParameters = null;
                        if (isVehicle)
                            vibrationParameters = _vibrationsParameters.FindCollisionSlideCarVibrationParameters(collisionData);
                        else if (collisionData.IsCollidingGround || collisionData.IsCollidingWall)
                            vibrationParameters = _vibrationsParameters.FindCollisionSlideRoadVibrationParameters(collisionData);

                        if (vibrationParameters != null)
                        {
                            // Friction uses the absolute tangential speed, so sliding in either
                            // direction scales the same way.
                            float amplitude = vibrationParameters.ComputeAmplitude(Mathf.Abs(collisionData.TangentialVelocityInKmph));
                            float pitch = vibrationParameters.ComputePitch(Mathf.Abs(collisionData.TangentialVelocityInKmph));
                            // The looping slide source is recreated only when there is none or it
                            // has died. Otherwise the existing source just gets its amplitude and
                            // pitch updated, which avoids restarting the loop every frame.
                            if (_slideHandler == null || !_slideHandler.IsAlive())
                            {
                                // Found no vibrations. Add it
                                if (_slideHandler != null)
                                {
                                    _slideHandler.Clear();
                                }
                                _slideHandler = AddVibrationSource(_slideHandler, side, vibrationParameters.VibrationData, amplitude, pitch, true);
                            }
                            _slideHandler.SetAmplitude(amplitude);
                            _slideHandler.SetPitch(pitch);
                            // Tells UpdateInternal that a slide was active this frame, so it does
                            // not fade the slide out.
                            isFriction = true;
                        }
                        else
                        {
                            if (_slideHandler != null && _slideHandler.IsPlay())
                            {
                                _slideHandler.Stop(0.1f);
                                _slideHandler = null;
                            }
                        }

                        break;
                    }

                    case CollisionType.Exit:
                    {
                        // We do not illustrate the jump collision
                        if (_slideHandler != null && _slideHandler.IsPlay())
                        {
                            _slideHandler.Stop(0.1f);
                            _slideHandler = null;
                        }
                        
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Picks one surface GUID per axle side from the grounded wheels. Until a road-side wheel
        /// is found on a side, every grounded wheel on that side overwrites the GUID, so the last
        /// one wins. Once a road-side wheel is found, only other road-side wheels can replace it.
        /// Example: a right front wheel on asphalt and a right rear wheel on the road side give the
        /// rear wheel's GUID and the road-side flag. A side with no grounded wheel keeps
        /// Guid.Empty, which stops its rolling vibration.
        /// </summary>
        void UpdateRolling()
        {
            // Left or Right is not indicative of the door.
            Guid leftExtraInfoGUID = Guid.Empty;
            Guid rightExtraInfoGUID = Guid.Empty;
            
            bool hasLeftRoadSide = false;
            bool hasRightRoadSide = false;
            int fourWheelCount = _carDynamics.GetWheelsCount();
            for(int i = 0; i < fourWheelCount; ++i)
            {
                if (_carDynamics.GetNativeWheel(i).IsOnGround)
                {
                    if (FourWheelElementUtils.ComputeAxleSide((FourWheel)i) == AxleSide.Right)
                    {
                        if (!hasRightRoadSide || _carDynamics.GetNativeWheel(i).IsOnRoadSide)
                        {
                            rightExtraInfoGUID = _carDynamics.GetNativeWheel(i).MaterialExtraInfosGUID;
                        }
                        
                        hasRightRoadSide |= _carDynamics.GetNativeWheel(i).IsOnRoadSide;
                    }
                    else
                    {
                        if (!hasLeftRoadSide || _carDynamics.GetNativeWheel(i).IsOnRoadSide)
                        {
                            leftExtraInfoGUID = _carDynamics.GetNativeWheel(i).MaterialExtraInfosGUID;
                        }
                        
                        hasLeftRoadSide |= _carDynamics.GetNativeWheel(i).IsOnRoadSide;
                    }
                }
            }
            
            // Car Velocity is in MPS. Requirement in KPH
            // We do not consider the impact of the jump and slide in the vertical velocity.
            float carVelocity = Mathf.Abs(_carDynamics.LongitudinalVelocity * Constants.MpsToKmph) + Mathf.Abs(_carDynamics.LateralVelocity * Constants.MpsToKmph);
            // The speed is the sum of the absolute longitudinal and lateral components, not the
            // vector length. Velocities of 10 and -2 give 12 before conversion, while the vector
            // length is about 10.2.
            UpdateRollingHandler(ref _rollingHandlerLeft, PositionType.FrontLeft, carVelocity, leftExtraInfoGUID, hasLeftRoadSide);

            UpdateRollingHandler(ref _rollingHandlerRight, PositionType.FrontRight, carVelocity, rightExtraInfoGUID, hasRightRoadSide);
            
            // Drift vibration runs while the absolute drift indicator is at least
            // MinDriftCoefficient. The right side's parameters win when both sides find some. The
            // handler is recreated only when it is missing, dead, or its data has changed, for
            // example on a new surface; otherwise only amplitude and pitch are updated.
            if (Mathf.Abs(_carDynamics.DriftIndicator) >= _vibrationsParameters.MinDriftCoefficient)
            {
                // Inside case, the side just needs to be in SOME way. On wheels sliding a lot => Left/Right aren't indicative of the side.
                CarVibrationParameters rightVibrationParams = _vibrationsParameters.FindDriftingVibrationParameters(carVelocity, rightExtraInfoGUID);
                CarVibrationParameters leftVibrationParams = _vibrationsParameters.FindDriftingVibrationParameters(carVelocity, leftExtraInfoGUID);
                CarVibrationParameters vibrationParameters = rightVibrationParams ?? leftVibrationParams;
                if (vibrationParameters != null)
                {
                    if (_driftingHandler == null || !_driftingHandler.IsAlive() || _driftingHandler.GetData() != vibrationParameters.VibrationData)
                    {
                        _driftingHandler?.Kill();
                        _driftingHandler = AddVibrationSource(_driftingHandler, PositionType.NoPosition, vibrationParameters.VibrationData, vibrationParameters.ComputeAmplitude(carVelocity), vibrationParameters.ComputePitch(carVelocity), true);
                    }
                    else
                    {
                        _driftingHandler.SetAmplitude(vibrationParameters.ComputeAmplitude(carVelocity));
                        _driftingHandler.SetPitch(vibrationParameters.ComputePitch(carVelocity));
                    }
                }
                else if (_driftingHandler != null && _driftingHandler.IsPlay())
                {
                    _driftingHandler.Stop(0.01f);
                }
            }
            else if (_driftingHandler != null && _driftingHandler.IsPlay())
            {
                _driftingHandler.Stop(0.01f);
            }
        }
        /// <summary>
        /// A valid surface GUID with matching parameters keeps a looping source playing at an
        /// amplitude and pitch driven by speed. The source is replaced when its data changes, for
        /// example when a wheel moves from asphalt to gravel. An empty GUID or no matching
        /// parameters stops the handler and nulls it, so the next match starts a fresh source.
        /// </summary>
        void UpdateRollingHandler(ref VibrationHandler rollingHandler, PositionType positionType, float velocity, Guid physicsMaterialExtraInfosGuid, bool roadSide)
        {
            if (physicsMaterialExtraInfosGuid != Guid.Empty)
            {
                CarVibrationParameters vibrationParameters =
                    _vibrationsParameters.FindRollingVibrationParameters(velocity, physicsMaterialExtraInfosGuid, roadSide);
                if (vibrationParameters != null)
                {
                    float amplitude = vibrationParameters.ComputeAmplitude(velocity);
                    float pitch = vibrationParameters.ComputePitch(velocity);
                    if (rollingHandler == null || !rollingHandler.IsAlive() || rollingHandler.GetData() != vibrationParameters.VibrationData)
                    {
                        // Found no vibrations. Add it
                        rollingHandler?.Kill();
                        rollingHandler = AddVibrationSource(rollingHandler, positionType, vibrationParameters.VibrationData, amplitude, pitch, true);
                    }

                    rollingHandler.SetAmplitude(amplitude);
                    rollingHandler.SetPitch(pitch);
                    return;
                }
            }

            if(rollingHandler != null)
            {
                rollingHandler.Stop(0f); //This works but Kill suddenly cut the track. 
                rollingHandler = null;
            }
        }
        /// <summary>
        /// Fires once, on the first frame on the ground after being airborne, and scales with the
        /// signed longitudinal speed. _wasVehicleInTheAir is updated after the check, so the
        /// comparison always uses the previous frame's value. It starts out false, so no landing
        /// fires on the first frame.
        /// </summary>
        void UpdateInternalSkid() //skid represents the impact on the ground after the front wheels are on the ground
        {
            // Do on frame just after the vehicle has landed
            if (!_carDynamics.IsInTheAir && _wasVehicleInTheAir)
            {
                CarVibrationParameters vibrationParameters = _vibrationsParameters.FindCollisionLandingVibrationParameters();
                float amplitude = vibrationParameters.ComputeAmplitude(_carDynamics.LongitudinalVelocity * Constants.MpsToKmph);
                float pitch = vibrationParameters.ComputePitch(_carDynamics.LongitudinalVelocity * Constants.MpsToKmph);
                if(_skidHandler != null)
                {
                    _skidHandler.Clear();
                }
                
                _skidHandler = AddVibrationSource(_skidHandler, PositionType.NoPosition, vibrationParameters.VibrationData, amplitude, pitch);
            }

            _wasVehicleInTheAir = _carDynamics.IsInTheAir;
        }
        /// <summary>
        /// The previous snapshot is taken before the new one is built. Every new snapshot is valid,
        /// so the lookup is skipped only on the first call after construction or Clear. Which
        /// transitions vibrate is decided entirely by FindGearBoxVibrationData, and the result
        /// plays at amplitude and pitch 1.
        /// </summary>
        void UpdateInternalGearBox()
        {
            _previousGearBoxVibrationInfos = _gearBoxVibrationInfos;
            _gearBoxVibrationInfos = new GearBoxVibrationInfos
            {
                IsValid       = true,
                SelectedRatio = _carDynamics.NativeGearBox.GearBoxControl.SelectedRatio,
                TargerRatio   = _carDynamics.NativeGearBox.GearBoxControl.TargetRatio,
                ClutchState   = _carDynamics.NativeClutch.ControlState,
                State         = _carDynamics.NativeGearBox.ControlState
            };

            if (_gearBoxVibrationInfos.IsValid && _previousGearBoxVibrationInfos.IsValid)
            {
                bool isAutomatic = _carDynamics.NativeGearBox.IsAutomatic;
                VibrationData vibrationData = _vibrationsParameters.FindGearBoxVibrationData(_gearBoxVibrationInfos, _previousGearBoxVibrationInfos, isAutomatic);
                if (vibrationData != null)
                {
                    _gearHandler?.Clear();
                    _gearHandler = AddVibrationSource(_gearHandler, PositionType.NoPosition, vibrationData, 1.0f, 1.0f);
                }
            }
        }

        /// <summary>
        /// Edge-triggered. A pull on the ground plays once, and _handbrakeActive stays true until
        /// the handbrake is released, even if no parameters were found. A pull while airborne
        /// leaves the flag false, so the vibration plays on landing if the handbrake is still held.
        /// </summary>
        void UpdateInternalHandbrake()
        {
            bool isHandBrakeApply = _carDynamics != null && _carDynamics.BrakingControl.IsHandBrakeActive;
            
            if (isHandBrakeApply)
            {
                if(!_handbrakeActive && !_carDynamics.IsInTheAir)
                {
                    CarVibrationParameters vibrationParameters = _vibrationsParameters.FindHandbrakeActiveVibration();
                    if (vibrationParameters != null)
                    {
                        float velocity = _carDynamics.LongitudinalVelocity * Constants.MpsToKmph;
                        float amplitude = vibrationParameters.ComputeAmplitude(velocity);
                        float pitch     = vibrationParameters.ComputePitch(velocity);
                        _handBrakeHandler?.Clear();
                        _handBrakeHandler = AddVibrationSource(_handBrakeHandler, PositionType.NoPosition, vibrationParameters.VibrationData, amplitude, pitch);
                    }
                    _handbrakeActive = true;
                }
            }
            else
            {
                _handbrakeActive = false;
            }
        }

        /// <summary>
        /// Each flag is consumed even when its vibration data is null, so a countdown tick never
        /// plays late.
        /// </summary>
        void UpdateRaceStartCountAndGo()
        {
            if(_hasRaceStartCount)
            {
                _hasRaceStartCount = false;
                VibrationData dataRaceStartCount = _vibrationsParameters.RaceStartCount;
                if(dataRaceStartCount != null)
                {
                    _raceStartCountHandler = AddVibrationSource(_raceStartCountHandler, PositionType.NoPosition, dataRaceStartCount, 1.0f, 1.0f);
                }
            }

            if(_hasRaceStartGo)
            {
                _hasRaceStartGo = false;
                VibrationData dataRaceStartGo = _vibrationsParameters.RaceStartGo;
                if(dataRaceStartGo != null)
                {
                    _raceStartGoHandler = AddVibrationSource(_raceStartGoHandler, PositionType.NoPosition, dataRaceStartGo, 1.0f, 1.0f);
                }
            }
        }
     
        /// <summary>
        /// Events are stored by value, and a later event of the same kind in the same frame
        /// replaces an earlier one. An exit clears both stored events, so UpdateInternal then sees
        /// no friction and fades out any slide.
        /// </summary>
        void OnDynamicsCollisionHandler(CollisionEventArgs eventArgs)
        {
            if (eventArgs.CollisionType == CollisionType.Impact)
            {
                _collisionImpactData = eventArgs;
                
            }
            else if (eventArgs.CollisionType == CollisionType.Friction)
            {
                _collisionFrictionData = eventArgs;
            }
            else if (eventArgs.CollisionType == CollisionType.Exit)
            {
                _collisionImpactData.Clear();
                _collisionFrictionData.Clear();
            }
        }
        
        /// <summary>
        /// Re-checks the config after the event, so the control is added only if the flag is
        /// actually present.
        /// </summary>
        void OnConfigFlagAdded(Type flagType)
        {
            if (flagType == typeof(VibrationConfigFlag) && _controllerConfig.HasConfigFlag<VibrationConfigFlag>())
            {
                AddVibrationControl(InputDevice);
            }
        }
        
        /// <summary>
        /// The control is removed only if the flag is really gone after the event.
        /// </summary>
        void OnConfigFlagRemoved(Type flagType)
        {
            if (flagType == typeof(VibrationConfigFlag) && !_controllerConfig.HasConfigFlag<VibrationConfigFlag>())
            {
                RemoveVibrationControl();
            }
        }

        /// <summary>
        /// Turns on the vibration config flag for the given racer's controller config.
        /// </summary>
        public virtual void SetRumbleToRacer(Racer.Racer racer)
        {
            racer.ControllerData.PlayerControls.GameControllerConfig.SetConfigFlag<VibrationConfigFlag>(true);
        }
        /// <summary>
        /// Called by inputSystem callback to change vibration device.
        /// </summary>
        protected override void OnMainDeviceChanged(InputDevice previousDevice, InputDevice newDevice)
        {
            // The flag is set even in local multiplayer or before a race mode exists. Only
            // gamepads and keyboards switch the device; any other device type leaves the current
            // device in place. A keyboard sets the device to null, so no vibration control targets
            // it.
            SetRumbleToRacer(_racer);
            
            if (_raceMode == null || _isLocalMultiplayerRaceMode)
            {
                return;
            }

            if (newDevice is Gamepad gamepad)
            {
                SetInputDevice(gamepad);
                SetRumbleToRacer(_racer);
            }
            else if (newDevice is Keyboard)
            {
                // Last controller is a keyboard, don't give the keyboard to the vibration controller
                SetInputDevice(null);
                SetRumbleToRacer(_racer);
            }
        }

        /// <summary>
        /// The count and go events only set flags; the vibrations themselves play on the next
        /// UpdateInternal.
        /// </summary>
        protected void OnCountDownFinishedEvent()
        {
            _hasRaceStartGo = true;
        }

        protected void OnCountDownFiredEvent()
        {
            _hasRaceStartCount = true;
        }
        #endregion
    }
}
