/*
 * Simulates an engine as a mechanism with one output shaft, a state machine and torque curves.
 * PreSimulate advances the state (Starting, Started, Limited, Stalling, Stopped) with a timer and,
 * when no transmission is engaged, integrates shaft velocity from the pedal position. Simulate
 * evaluates torque from curves that are stretched by an rpm scale and writes it into the shared
 * NativeVehicleDynamics. PostSimulate samples rpm into a low-pass filter and toggles a
 * forced-limiter flag while gearbox efficiency stays low. Init must come before ApplyData, and
 * ApplyData sets the rpm scale that every curve lookup and velocity limit depends on.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Assertions;
using Unity.Burst;
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    [System.Serializable]
    public struct NativeEngine : INativeMechanism
    {
        public int Id
        {
            get
            {
                return _mechanismIds.Id;
            }
        }

        public int InputId
        {
            get
            {
                return _mechanismIds.InputId;
            }
        }

        public int4 OutputIds
        {
            get
            {
                return _mechanismIds.OutputIds;
            }
        }

        public EngineState State
        {
            get
            {
                return _state;
            }
        }

        public bool IsStarting
        {
            get
            {
                return _state == EngineState.Starting;
            }
        }

        public bool IsLimited
        {
            get
            {
                return _state == EngineState.Limited;
            }
        }

        public bool IsStarted
        {
            get
            {
                return _state == EngineState.Started;
            }
        }

        public bool IsStalling
        {
            get
            {
                return _state == EngineState.Stalling;
            }
        }

        /// <summary>
        /// Starting and Stopped are not running states, so velocity clamping to the idle-to-max
        /// range is skipped for them.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return IsLimited || IsStarted || IsStalling;
            }
        }

        public float Velocity
        {
            get
            {
                return _nativeShaftOutput.Velocity;
            }
            internal set
            {
                _nativeShaftOutput.Velocity = value;
            }
        }

        public bool IsOutputVelocityControlled
        {
            get
            {
                return _nativeShaftOutput.IsOutputVelocityControlled;
            }
        }
        
        public bool IsInputVelocityControlled
        {
            get
            {
                return _nativeShaftOutput.IsInputVelocityControlled;
            }
        }
        public NativeShaft NativeShaftOutput
        {
            get
            {
                return _nativeShaftOutput;
            }
            set
            {
                _nativeShaftOutput = value;
            }
        }
        /// <summary>
        /// Idle velocity plus the oscillator's current sample, scaled by the rpm scale. Example:
        /// idle 12, oscillator 0.5, scale 1.2 gives 15.
        /// </summary>
        public float IdleVelocityWithOscillator
        {
            get
            { 
                return (_idleVelocity + _idleOscillator.GetValue(0.0f)) * _rpmScale;
            }
        }

        /// <summary>
        /// Allows one unit of velocity above the oscillating idle before the engine stops counting
        /// as idling.
        /// </summary>
        public bool IsAtIdleVelocity
        {
            get
            {
                return Velocity <= IdleVelocityWithOscillator + 1.0f;
            }
        }

        public bool IsAboveRedLine
        {
            get
            {
                return Velocity >= RedLineRpsWithScale;
            }
        }

        public float IdleRpm
        {
            get
            {
                return IdleVelocityWithOscillator * Constants.RpsToRpm;
            }
        }

        /// <summary>
        /// Floored at idle rpm in every state, so torque curves are never evaluated below idle even
        /// when the shaft is slower.
        /// </summary>
        public float Rpm
        {
            get
            {
                return Mathf.Max(IdleRpm, _nativeShaftOutput.Rpm);
            }
        }

        public float RpmFiltered
        {
            get
            {
                return _rpmFilter.FilteredValue;
            }
        }

        public float Torque
        {
            get
            {
                return _torque;
            }
            internal set
            {
                _torque = value;
            }
        }

        public NativeCurve StarterTorqueNativeCurve
        {
            get
            {
                return _starterTorqueNativeCurve;
            }
        }

        public NativeCurve NoThrottleTorqueNativeCurve
        {
            get
            {
                return _noThrottleTorqueNativeCurve;
            }
        }

        public NativeCurve TorqueNativeCurve
        {
            get
            {
                return _torqueNativeCurve;
            }
        }

        public NativeCurve LowRpmTorqueNativeCurve
        {
            get
            {
                return _lowRpmTorqueNativeCurve;
            }
        }

        public NativeCurve HighRpmTorqueNativeCurve
        {
            get
            {
                return _highRpmTorqueNativeCurve;
            }
        }

        public float LowRpmTorqueCurveScale
        {
            get
            {
                return _lowRpmTorqueCurveScale;
            }
        }

        public float HighRpmTorqueCurveScale
        {
            get
            {
                return _highRpmTorqueCurveScale;
            }
        }

        public float RedLineRpsWithScale
        {
            get
            {
                return _redLineRpsWithScale;
            }
        }

        public float RedLineRpm
        {
            get
            {
                return RedLineRpsWithScale * Constants.RpsToRpm;
            }
        }

        public EngineControl Control
        {
            get
            {
                return _control;
            }
            set
            {
                _control = value;
            }
        }

        /// <summary>
        /// Writes through to the struct's own EngineControl copy. Assigning to the copy returned by
        /// Control would not reach the engine.
        /// </summary>
        public float ControlPosition
        {
            set
            {
                _control.Position = value;
            }
        }

        internal float ControlPedalPosition
        {
            set
            {
                _control.PedalPosition = value;
            }
        }

        public float MaxVelocity
        {
            get
            {
                return _maxVelocityDefault * _rpmScale;
            }
        }

        public float MaxRpm
        {
            get
            {
                return MaxVelocity * Constants.RpsToRpm;
            }
        }
        
        /// <summary>
        /// True once the velocity is within one rpm, converted to the shaft's velocity unit, of the
        /// scaled maximum.
        /// </summary>
        public bool IsAtMaxVelocity
        {
            get
            {
                return Velocity + Constants.RpmToRps >= MaxVelocity;
            }
        }

        public float LimiterTime
        {
            get
            {
                return _limiterTime;
            }
        }

        public float StallingTime
        {
            get
            {
                return _stallingTime;
            }
        }

        public NativeEngineValueLowPassFilter RpmFilter
        {
            get{ return _rpmFilter; }
        }
      
        /// <summary>
        /// The engine starts directly in the Started state, with zero torque and a zero state
        /// timer.
        /// </summary>
        internal void Init(int id, int inputId)
        {
            _nativeShaftOutput.Init();

            _oneStepExtraTorqueScale = 0.0f;

            _state = EngineState.Started;

            _mechanismIds = new MechanismIds(id, inputId);

            _torque = 0.0f;
            _stateTimer = 0.0f;

            _control.Init();
        }

        /// <summary>
        /// Every curve and limit is copied from the data asset. The fake-loading time is the
        /// limiter time times its multiplier.
        /// </summary>
        internal void ApplyData(EngineMechanismData engineData, DynamicSettings settings)
        {
            _nativeShaftOutput.ApplyData(engineData.OutputShaftData);

            _deceleration = engineData.Deceleration;
            _acceleration = engineData.Acceleration;
            _maxVelocityDefault = engineData.MaxVelocity;
            _idleVelocity = engineData.IdleVelocity;
            _idleOscillator = engineData.IdleOscillator;
            _starterTorqueNativeCurve = engineData.StarterTorqueCurveNative;
            _noThrottleTorqueNativeCurve = engineData.NoThrottleTorqueCurveNative;
            _torqueNativeCurve = engineData.TorqueCurveNative;
            _lowRpmTorqueNativeCurve = engineData.LowRpmTorqueCurveNative;
            _highRpmTorqueNativeCurve = engineData.HighRpmTorqueCurveNative;
            _startingTime = engineData.StartingTime;
            _rumble = engineData.Rumble;
            _limiterTime = engineData.LimiterTime;
            _limiterTimeFakeLoadingTime = _limiterTime * engineData.LimiterTimeFakeLoadingTimeMultiplier;
            _stallingTime = engineData.StallingTime;

            _control.ApplyData(engineData.PedalPressingTimeCurveNative);

            // The rpm filter is rebuilt with the manager's fixed delta as its sampling step, so it
            // records at most one sample per fixed step.
            _rpmFilter = new NativeEngineValueLowPassFilter(0.0f);
            _rpmFilter.TimeStep = CommonDOTSManager.Instance.FixedDeltaTime;

            // Must run last, because the idle control position it computes evaluates the torque
            // curves assigned above.
            ApplyDynamicSettings(settings, engineData);
        }

        internal void ApplyDynamicSettings(DynamicSettings settings, EngineMechanismData engineData)
        {
            // The rpm scale is set first, because IdleRpm and every curve lookup below read it.
            SetRpmScale(engineData.ParamsDataContainer.ComputeRpmScale(settings.EngineRpmLevel), engineData);
            _lowRpmTorqueCurveScale = engineData.ParamsDataContainer.ComputeLowRpmTorqueCurveScale(settings.EngineLowRpmTorqueCurveLevel);
            _highRpmTorqueCurveScale = engineData.ParamsDataContainer.ComputeHighRpmTorqueCurveScale(settings.EngineHighRpmTorqueCurveLevel);

            // The idle position is the pedal position at which torque nets to zero at idle rpm
            // (see GetControlPosition).
            _control.IdlePosition = GetControlPosition(IdleRpm);
        }

        public void ApplyInputControllerData(in NativeInputControllers inputControllerData)
        {
            _control.SetControlFromInput(inputControllerData.Engine.PedalPosition);
        }

        public void AddOutputId(int id)
        {
            _mechanismIds.AddOuputId(id);
        }

        public void UpdateControl(float deltaTime, 
                                  float longitudinalVelocity)
        {
            _control.Update(deltaTime, longitudinalVelocity);
        }

        public void PreSimulate(float deltaTime, 
                                DynamicsSimulationMode dynamicsSimulationMode, 
                                bool freeOfTransmission, 
                                ref NativeVehicleDynamics nativeDynamics)
        {
            // Reset at the start of each step, so GetTorque multiplies by exactly 1 unless the
            // scale is changed before Simulate.
            _oneStepExtraTorqueScale = 0.0f;

            // The timer is advanced before the switch, so each threshold below compares time since
            // the last successful TrySetState.
            _stateTimer += deltaTime;
            switch(_state)
            {
                case EngineState.Starting:
                    {
                        if (_stateTimer > _startingTime)
                        {
                            TrySetState(EngineState.Started);
                        }

                        _rumble.UpdateState(deltaTime);
                        break;
                    }
                case EngineState.Started:
                    {
                        _idleOscillator.UpdateState(deltaTime);

                        // The idle check comes first, so an idling engine never enters the limiter
                        // in the same step. A limiter time of 0 disables the Limited state
                        // entirely.
                        if (IsAtIdleVelocity)
                        {
                            ClampPosition();
                        }
                        else if(IsAtMaxVelocity && LimiterTime > 0.0f)
                        {
                            TrySetState(EngineState.Limited);
                        }

                        _rumble.UpdateState(deltaTime);
                        break;
                    }
                case EngineState.Limited:
                    {
                        // After LimiterTime in Limited the engine returns to Started. PreSimulate
                        // forces the pedal to 0 and GetTorque uses only no-throttle torque while
                        // limited.
                        if (_stateTimer > LimiterTime)
                        {
                            TrySetState(EngineState.Started);
                        }
                        
                        _rumble.UpdateState(deltaTime);
                        break;
                    }
                case EngineState.Stalling:
                    {
                        // No branch of this switch enters Stalling. Once in it, the engine stops
                        // after StallingTime.
                        if (_stateTimer > StallingTime)
                        {
                            TrySetState(EngineState.Stopped);
                        }
                        
                        _rumble.UpdateState(deltaTime);
                        break;
                    }
                // A stopped engine updates neither oscillator.
                case EngineState.Stopped:
                    {
                        break;
                    }
            }

            // With no transmission load, velocity changes at a rate lerped from deceleration to
            // acceleration by pedal position. Example: −50 and 100 at position 0.5 give 25 per
            // second, or 0.5 over a 0.02 step, after which the velocity is clamped.
            if (freeOfTransmission)
            { 
                var controlPosition = IsLimited ? 0.0f : _control.Position;
                var extraVelocityPerSecond = math.lerp(_deceleration, _acceleration, controlPosition);
                _nativeShaftOutput.AddVelocityOffset(extraVelocityPerSecond * deltaTime);
                ClampVelocity();
            }
        }

        public void Simulate (float deltaTime, 
                              DynamicsSimulationMode dynamicsSimulationMode, 
                              NativeShaft inputShaft, 
                              ref NativeVehicleDynamics nativeDynamics)
        {
            // Torque is recomputed every step and published to the shared dynamics for the rest of
            // the drivetrain.
            _torque = GetTorque();

            nativeDynamics.EngineTorque = _torque;

        }

        public void PostSimulate(float deltaTime,
                                 DynamicsSimulationMode dynamicsSimulationMode,
                                 NativeShaft inputShaft,
                                 ref NativeVehicleDynamics nativeDynamics)
        {
            // Feeds the filter with this step's delta. The filter itself decides whether enough
            // time has passed to take a sample.
            _rpmFilter.AddValue(Rpm, deltaTime);
            
            // Efficiency above 0.95 ends any forced limiting and restarts the inefficiency timer.
            if (nativeDynamics.GearboxEfficiencyRatio > 0.95f)
            {
                nativeDynamics.GearboxUnefficiencyTimer = 0.0f;
                nativeDynamics.ShouldWeForceEngineLimited = false;
                return;
            }

            nativeDynamics.GearboxUnefficiencyTimer += deltaTime;
            
            // While not forced, the engine waits the fake-loading time before forcing the limiter.
            // While forced, it releases after limiterTime. Example: limiterTime 0.2 and multiplier
            // 3 give 0.6 s unforced and 0.2 s forced, alternating.
            var limiterTimeTest = nativeDynamics.ShouldWeForceEngineLimited ? _limiterTime : _limiterTimeFakeLoadingTime;
            if (nativeDynamics.GearboxUnefficiencyTimer > limiterTimeTest)
            {
                nativeDynamics.GearboxUnefficiencyTimer = 0.0f;
                nativeDynamics.ShouldWeForceEngineLimited = !nativeDynamics.ShouldWeForceEngineLimited;
            }
        }

        /// <summary>
        /// The shaft updates first, then a running engine is pulled back into the idle-to-max
        /// range.
        /// </summary>
        public void UpdateInputVelocity()
        {
            _nativeShaftOutput.UpdateInputVelocity();
            if (IsRunning)
            {
                ClampVelocity();
            }
        }

        /// <summary>
        /// Clamping happens before propagation here, so downstream mechanisms never see an
        /// out-of-range engine velocity.
        /// </summary>
        public void UpdateOutputVelocity()
        {
            if (IsRunning)
            {
                ClampVelocity();
            }
            _nativeShaftOutput.UpdateOutputVelocity();
        }

        public void SetOutputVelocity(float velocity, bool isOutputVelocityControlled)
        {
            _nativeShaftOutput.SetOutputVelocity(velocity, isOutputVelocityControlled);
        }

        public void SetInputVelocity(float velocity, bool isOutputVelocityControlled)
        {
           
        }

        private void SetRpmScale(float rpmScale, EngineMechanismData engineData)
        {
            _rpmScale = rpmScale;
            // The inverse is cached because every curve lookup divides rpm by the scale.
            _invRpmScale = 1.0f / rpmScale;

            _redLineRpsWithScale = engineData.RedLine * _rpmScale;
        }

        /// <summary>
        /// Starting uses the starter curve. Started and Stalling lerp from no-throttle to
        /// full-throttle torque by pedal position, so −30 and 200 at 0.25 give 27.5. Limited and
        /// Stopped fall through to no-throttle torque only.
        /// </summary>
        internal float GetTorque()
        {
            var rpm = Rpm;
            if (IsStarting)
            {
                return GetStarterTorqueFromCurve(rpm);
            }
            else if(IsStarted || IsStalling)
            {
                var noThrottleTorque = GetNoThrottleTorqueFromCurve(rpm);
                var maxThrottleTorque = GetMaxThrottleTorqueFromCurve(rpm);
                return math.lerp(noThrottleTorque, maxThrottleTorque, _control.Position);
            }

            return GetNoThrottleTorqueFromCurve(rpm);
        }

        private float GetStarterTorqueFromCurve(float rpm)
        {
            // Curves are authored on unscaled rpm, so the scaled rpm is mapped back before
            // evaluation.
            return StarterTorqueNativeCurve.Evaluate(rpm * _invRpmScale);
        }

        private float GetNoThrottleTorqueFromCurve(float rpm)
        {
            // Negative rpm gives zero. Otherwise the curve value is capped at 0, so this torque
            // can only brake.
            return rpm >= 0.0f ? Mathf.Min(NoThrottleTorqueNativeCurve.Evaluate(rpm * _invRpmScale), 0.0f) : 0.0f;
        }

        private float GetMaxThrottleTorqueFromCurve(float rpm)
        {
            if(rpm <= MaxRpm)
            {
                // Main-curve torque at idle, floored at 0, acts as a minimum for the main curve at
                // any rpm.
                float torque = Mathf.Max(0,TorqueNativeCurve.Evaluate(IdleRpm * _invRpmScale));
                // Example: a main curve of 80 at idle and 60 at the current rpm gives 80. A
                // low-rpm curve of 20 at scale 0.5 adds 10, for a sum of 90.
                float valueSum = Mathf.Max(torque, TorqueNativeCurve.Evaluate(rpm * _invRpmScale)) + LowRpmTorqueNativeCurve.Evaluate(rpm * _invRpmScale) * _lowRpmTorqueCurveScale;
                float highRpmScaledValue = HighRpmTorqueNativeCurve.Evaluate(rpm * _invRpmScale) * _highRpmTorqueCurveScale;

                return (valueSum + highRpmScaledValue) * (1.0f + _oneStepExtraTorqueScale);
            }

            // Above MaxRpm, full-throttle torque is cut to zero.
            return 0.0f;
        }

        public float GetOutputVelocity()
        {
            return _nativeShaftOutput.OutputVelocity;
        }

        public float GetInputVelocity()
        {
            return _nativeShaftOutput.InputVelocity;
        }

        /// <summary>
        /// Torque times shaft velocity, converted with Constants.WattToHp.
        /// </summary>
        public float GetPowerInHp()
        {
            return _torque * Velocity * Constants.WattToHp;
        }

        /// <summary>
        /// An output-controlled shaft may drop to zero. Otherwise the floor is the oscillating idle
        /// velocity.
        /// </summary>
        internal float ComputeMinVelocity(bool isOutputVelocityControlled)
        {
            return !isOutputVelocityControlled ? IdleVelocityWithOscillator : 0.0f;
        }

        internal float ClampVelocity()
        {
            // The clamped value is written back through SetInputVelocity with the current
            // controlled flag, and it is also returned.
            var velocity = math.clamp(_nativeShaftOutput.Velocity, ComputeMinVelocity(IsOutputVelocityControlled), MaxVelocity);
            _nativeShaftOutput.SetInputVelocity(velocity, IsOutputVelocityControlled);

            return velocity;
        }

        internal void ClampPosition()
        {
            _control.ClampPosition();
        }

        /// <summary>
        /// Solves lerp(n, m, p) = 0 for p, giving p = n / (n − m). Example: n = −20 and m = 180
        /// give −20 / −200 = 0.1.
        /// </summary>
        internal float GetControlPosition(float rpm)
        {
            var noThrottleTorque = GetNoThrottleTorqueFromCurve(rpm);
            return noThrottleTorque / (noThrottleTorque - GetMaxThrottleTorqueFromCurve(rpm)); ;
        }

        /// <summary>
        /// The timer restarts only on a real change. Requesting the current state returns false and
        /// leaves the timer running.
        /// </summary>
        private bool TrySetState(EngineState state)
        {
            if (_state == state) return false;

            _state = state;
            _stateTimer = 0.0f;

            return true;
        }

        /// <summary>
        /// State, velocity and the limiter flags in the dynamics are left as they are. Only torque,
        /// the timer, the pedal control and the filter are cleared.
        /// </summary>
        internal void Reset()
        {
            _torque = 0.0f;
            _stateTimer = 0.0f;
            _control.Reset();
            _rpmFilter.Clear(0.0f);
        }

        /// <summary>
        /// Recomputes torque after motion is set from outside, so the dynamics hold a value
        /// consistent with the new velocity.
        /// </summary>
        internal void PostSetMotion(ref NativeVehicleDynamics nativeDynamics)
        {
            _torque = GetTorque();
            nativeDynamics.EngineTorque = _torque;
        }

        private MechanismIds _mechanismIds;

        private NativeShaft _nativeShaftOutput;

        private float _torque;

        private NativeOscillator _idleOscillator;
        private EngineControl _control;

        /// <summary>
        /// Seconds since the last state change, compared against the starting, limiter and stalling
        /// times.
        /// </summary>
        private float _stateTimer;

        private float _oneStepExtraTorqueScale;

        private EngineState _state;

        private NativeOscillator _rumble;

        private float _deceleration;
        private float _acceleration;
        private float _maxVelocityDefault;
        private float _idleVelocity;

        /// <summary>
        /// Multiplies idle, max and red-line velocities, and divides rpm before curve evaluation.
        /// </summary>
        private float _rpmScale;
        private float _invRpmScale;

        private NativeCurve _starterTorqueNativeCurve;
        private NativeCurve _noThrottleTorqueNativeCurve;
        private NativeCurve _torqueNativeCurve;
        private NativeCurve _lowRpmTorqueNativeCurve;
        private NativeCurve _highRpmTorqueNativeCurve;
        private float _lowRpmTorqueCurveScale;
        private float _highRpmTorqueCurveScale;

        private float _redLineRpsWithScale;

        private float _startingTime;

        private float _limiterTime;
        private float _limiterTimeFakeLoadingTime;

        private float _stallingTime;

        private NativeEngineValueLowPassFilter _rpmFilter;
    }
}
