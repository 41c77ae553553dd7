/*
 * Drives a DorvoliaRevosim racing wheel. Each frame it turns the wheel's steering actions into a
 * steering position, sets the wheel LEDs from engine revs, and computes constant, friction and
 * spring forces from the car's front wheels and speed, then sends them through
 * DorvoliaRevosimRacingWheelSDK. The public TryUpdate builds the vehicle data, updates the LEDs
 * and telemetry, then calls the protected TryUpdate(speed, info). That call sends the forces and
 * finally reaches TryUpdate(speed) through the base class, which stores the new position. Because
 * the position is stored last, the force code reads the previous frame's value in
 * _steeringPosition. Construction, UpdateDisabled and Delete clear the device's forces and LEDs.
 */
using Drasario.Game.Actor;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Mathematics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Drasario.Core;
using Drasario.Core.Inputs;
using Drasario.Core.Inputs.Dorvolia;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using Drasario.Common;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Game;
using Drasario.DOTS;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Holds the device, the resolved steering actions and the force state carried between frames.
    /// The device may be absent, and then only steering input is processed.
    /// </summary>
    public sealed class DorvoliaRevosimSteeringControlHandler : IRacingWheelSteeringControlHandler
    {
        private bool      _isSteeringHandlerEnabled;
        private float     _steeringPosition;
        private SteeringResetStrategy    _steeringResetStrategy;
        
        private DorvoliaRevosimVehicleControllerModule _parentControllerModule;
        /// <summary>
        /// First device of this type found in InputSystem.devices at construction, or null when
        /// none is connected; every device call checks for null first or uses ?.
        /// </summary>
        private DorvoliaRevosimRacingWheelInputDevice  _device                       ;
        private List<InputAction>                   _steeringActions              = new List<InputAction>();
        
        /// <summary>
        /// The three _lastApplied fields hold the constant, friction and spring values last sent in
        /// the normal force branch; the reset branch leaves them unchanged.
        /// </summary>
        private int _lastAppliedConstantForce;
        private int _lastAppliedFrictionForce;
        private int _lastAppliedSpringForce;
        /// <summary>
        /// Smooths the combined main and rumble constant force over time; its smoothed value goes
        /// to ApplySpecificForceFeedbackSettings next to the unsmoothed sum.
        /// </summary>
        private ValueLowPassFilter _constantForceLowPassFilter;
        
        public override bool IsSteeringHandlerEnabled    { get => _isSteeringHandlerEnabled;   set => _isSteeringHandlerEnabled    = value; }
        public override float SteeringPosition           { get => _steeringPosition;           protected set => _steeringPosition = value; }
        public DorvoliaRevosimRacingWheelInputDevice DorvoliaRevosimDevice { get => _device; }
        public override SteeringResetStrategy SteeringResetStrategy      { get => _steeringResetStrategy;      set => _steeringResetStrategy      = value; }

        public DorvoliaRevosimSteeringControlHandler(PlayerInput playerInput, DorvoliaRevosimVehicleControllerModule dorvoliaRevosimControllerModule)
        {
            _parentControllerModule = dorvoliaRevosimControllerModule;
            _device                 = InputSystem.devices.OfType<DorvoliaRevosimRacingWheelInputDevice>().FirstOrDefault();
            // The sample count is the filtering duration divided by the fixed step, rounded up and
            // at least 1: 0.1 s over 0.02 s steps gives 5, and a duration of 0 gives 1.
            int lowPassCount = math.max(1, (int)math.ceil(BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ConstantForceFilteringDuration / BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.FixedDeltaTime));
            _constantForceLowPassFilter = new ValueLowPassFilter(lowPassCount, 0.0f);
            _constantForceLowPassFilter.TimeStep = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.FixedDeltaTime;

            foreach (InputActionReference actionRef in dorvoliaRevosimControllerModule.Settings.Actions.Steering)
            {
                // Each action is looked up by id in this player's own action asset, so it reads
                // this player's bindings and not the settings' reference.
                _steeringActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }

            // Starts the wheel from a known state: no force and LED at 0, with SendTelemetry
            // pushing the LED state to the wheel.
            if (_device != null)
            {
                //Reset the values
                DorvoliaRevosimRacingWheelSDK.ClearAllForce(_device.DeviceHandle);
                _device.UpdateLed(0);
                _device.SendTelemetry();
            }
        }

        /// <summary>
        /// Returns the wheel to no force and LED 0 before dropping the device, then clears the
        /// actions and disposes the filter; afterwards _steeringActions is null.
        /// </summary>
        public override void Delete()
        {
            if (_device != null)
            {
                //Reset the values
                DorvoliaRevosimRacingWheelSDK.ClearAllForce(_device.DeviceHandle);
                _device.UpdateLed(0);
                _device.SendTelemetry();
                _device = null;
            }

            _parentControllerModule = null;

            if (_steeringActions != null)
            {
                _steeringActions.Clear();
                _steeringActions = null;
            }
            
            _constantForceLowPassFilter.Dispose();
        }

        public override IControllerModule GetParentModule()
        {
            return _parentControllerModule;
        }

        public override void Reset()
        {
            _steeringPosition = 0;
        }

        public override void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled)
        {
        }

        /// <summary>
        /// Runs while steering is disabled and clears LEDs and forces on every call, so no earlier
        /// force stays applied on the wheel.
        /// </summary>
        public override void UpdateDisabled()
        {
            if (_device == null)
            {
                return;
            }
            _device.UpdateLed(0);
            _device.SendTelemetry();
            DorvoliaRevosimRacingWheelSDK.ClearAllForce(_device.DeviceHandle);
        }

        /// <summary>
        /// Extends the base TryUpdate with LED and telemetry updates before the force step. It
        /// needs an IVehicleActor whose dynamics are CarDynamics; otherwise it logs and returns
        /// false.
        /// </summary>
        public override bool TryUpdate()
        {
            IActor actor = GetParentModule().ParentGameController.Actor;

            if (actor != null && actor is IVehicleActor vehicleActor)
            {
                if (vehicleActor.DynamicsModule.Dynamics != null && vehicleActor.DynamicsModule.Dynamics is CarDynamics carDynamics)
                {
                    // Wheels 0 and 1 fill the front-left and front-right slots used for
                    // self-aligning torque. The rumble offset is sin(roll) times wheel 1's lateral
                    // hotspot offset: a roll of 2° with x 0.8 gives about 0.028.
                    SteeringControlInformation steeringControlInformation = new SteeringControlInformation
                    {
                        FrontLeftWheel = carDynamics.GetNativeWheel(0),
                        FrontRightWheel = carDynamics.GetNativeWheel(1),
                        VerticalOffsetFromRumble = math.sin(carDynamics.RollAngleInDeg * Constants.DegToRad) * carDynamics.GetNativeWheel(1).HotspotLocalPosition.x
                    };

                    // Update Led :
                    if (ForceFeedbackManager.Instance.IsPreventerNonEmpty)
                    {
                        // While the force feedback manager reports a non-empty preventer, the LEDs
                        // are switched off instead of showing revs.
                        _device?.UpdateLed(0);
                    }
                    else if (carDynamics.NativeEngine.IsLimited || carDynamics.NativeEngine.Rpm >= carDynamics.NativeEngine.RedLineRpm)
                    {
                        // At the limiter, or at or above red line, the LEDs show the limited
                        // pattern.
                        _device?.UpdateLed(DorvoliaRevosimTelemetry.ComputeLedLimited());
                    }
                    else
                    {
                        // Maps rpm/redline from MinLEDRPMRatio..1 onto 0..1. With a minimum of
                        // 0.6, 5600 of 7000 rpm is 0.8, giving (0.8-0.6)/(1-0.6) = 0.5; below the
                        // minimum the clamp gives 0.
                        float ledColorRatio = math.clamp(math.unlerp(RacingWheelManager.Instance.InternalRacingWheelSettings.MinLEDRPMRatio, 1, carDynamics.NativeEngine.Rpm / carDynamics.NativeEngine.RedLineRpm), 0, 1);
                        _device?.UpdateLed(DorvoliaRevosimTelemetry.ComputeLedStatus(ledColorRatio));
                    }

                    // Push telemetry to the wheel
                    _device?.SendTelemetry();

                    // Virtual dispatch lands in this class's force override. The LEDs and
                    // telemetry above are sent even when the steering handler is disabled.
                    return TryUpdate(vehicleActor.DataModule.Speed, steeringControlInformation);
                }
            }

            IDrasarioLogger.LogError<RacingTags>("Can't apply steering to a non-VehicleActor.");
            return false;
        }

        /// <summary>
        /// When disabled, clears forces and returns false without touching the position. Otherwise
        /// it reads the processed input, builds four forces, sends them, and lets the base store
        /// the new position.
        /// </summary>
        protected override bool TryUpdate(Speed speed, SteeringControlInformation steeringControlInformation)
        {
            if (!IsSteeringHandlerEnabled)
            {
                if (_device != null)
                {
                    DorvoliaRevosimRacingWheelSDK.ClearAllForce(_device.DeviceHandle);
                }
                return false;
            }
            
            // Without a force feedback manager or a wheel device only the steering position is updated.
            if (!ForceFeedbackManager.HasInstance || _device == null)
            {
                // Falls through to TryUpdate(speed), so the position still updates without any
                // force output.
                return base.TryUpdate(speed, steeringControlInformation);
            }
            
            float metersPerSeconds = speed.ToMs();
            
            float rawInput               = ProcessSteeringPosition(RetrieveRawInput());
            // Input velocity per second against the position stored last frame: 0.3 now, 0.1
            // before and dt 0.02 give 10. With dt 0 it becomes ±float.MaxValue in the direction of
            // change, or 0 when the input is unchanged.
            float steeringInputVelocity  = (Time.deltaTime > 0) ? (rawInput - _steeringPosition) / Time.deltaTime : math.sign(rawInput - _steeringPosition) * float.MaxValue;
            // Self-aligning torque is computed per front wheel, each with its own output channel;
            // the two are summed into the main constant force.
            float leftWheelConstantForce = ForceFeedbackManager.ComputeSelfAligningTorque(metersPerSeconds, steeringControlInformation.FrontLeftWheel, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.LeftWheelOutput, rawInput, steeringControlInformation.YawAngularVelocity);
            float rightWheelConstantForce = ForceFeedbackManager.ComputeSelfAligningTorque(metersPerSeconds, steeringControlInformation.FrontRightWheel, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.RightWheelOutput, rawInput, steeringControlInformation.YawAngularVelocity);

            float mainForce   = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ConstantForceFeedbackEffect.GetConstantForce((leftWheelConstantForce + rightWheelConstantForce), rawInput);
            float rumbleForce = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ConstantForceRumbleFeedbackEffect.GetConstantForce(steeringControlInformation.VerticalOffsetFromRumble);
            float frictionForce = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.FrictionForceFeedbackEffect.GetFrictionForce(metersPerSeconds);
            // Velocity times the input's sign is positive while the wheel moves away from centre
            // and negative while it returns: -0.3 moving to -0.4 gives a negative velocity times
            // -1, which is positive. At input 0 it is 0.
            float springForce    = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.SpringForcefeedbackEffect.GetSpringForce(metersPerSeconds, steeringInputVelocity * math.sign(rawInput));

            // In reset mode only a centring spring from ResetWheelPositionEffect is applied.
            // Constant and friction forces are set to zero, and the low-pass filter is not fed.
            if (IsSteeringResetNeeded())
            {
                float resetForce = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ResetWheelPositionEffect.GetSpringForce(rawInput);
                // Only the spring output is kept; the constant and friction outputs are discarded.
                BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ApplySpecificForceFeedbackSettings(_device, 0, 0, 0, (int)resetForce, out _, out _, out int resetSpringForce);

                DorvoliaRevosimRacingWheelSDK.ConstantForce(_device.DeviceHandle, 0);
                DorvoliaRevosimRacingWheelSDK.FrictionForce(_device.DeviceHandle, 0);
                DorvoliaRevosimRacingWheelSDK.SpringForce(_device.DeviceHandle, resetSpringForce, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.SpringForcefeedbackEffect.Saturation);
            }
            else
            {
                // Each force is passed through GetFilteredValue with its own effect maximum before
                // being sent.
                float filteredMainForce = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.GetFilteredValue(mainForce, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ConstantForceFeedbackEffect.MaximumConstantFFB);
                float filteredRumbleForce = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.GetFilteredValue(rumbleForce, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ConstantForceRumbleFeedbackEffect.MaximumConstantFFB);
                float filteredFrictionForce = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.GetFilteredValue(frictionForce, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.FrictionForceFeedbackEffect.MaximumFrictionFFB);
                float filteredSpringForce = BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.GetFilteredValue(springForce, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.SpringForcefeedbackEffect.MaximumSpringFFB);

                // The filter is fed the main plus rumble force each frame, weighted by the frame's
                // delta time.
                _constantForceLowPassFilter.AddValue(filteredMainForce + filteredRumbleForce, Time.deltaTime);

                // The manager receives both the unsmoothed sum and the smoothed value and returns
                // the integers to send. The float-to-int casts truncate toward zero, so 12.9
                // becomes 12.
                BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.ApplySpecificForceFeedbackSettings(_device, (int)(filteredMainForce + filteredRumbleForce), (int)_constantForceLowPassFilter.FilteredValue, (int)filteredFrictionForce, (int)filteredSpringForce, out _lastAppliedConstantForce, out _lastAppliedFrictionForce, out _lastAppliedSpringForce);

                DorvoliaRevosimRacingWheelSDK.ConstantForce(_device.DeviceHandle, _lastAppliedConstantForce);
                DorvoliaRevosimRacingWheelSDK.FrictionForce(_device.DeviceHandle, _lastAppliedFrictionForce);
                DorvoliaRevosimRacingWheelSDK.SpringForce(_device.DeviceHandle, _lastAppliedSpringForce, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.SpringForcefeedbackEffect.Saturation);
            }

            // Stores the new steering position through TryUpdate(speed); that call's result is
            // returned.
            return base.TryUpdate(speed, steeringControlInformation);
        }

        /// <summary>
        /// Reads the input again, passes it through RacingWheelManager when one exists, and returns
        /// true only for a non-zero position.
        /// </summary>
        protected override bool TryUpdate(Speed vehicleSpeed)
        {
            if (!IsSteeringHandlerEnabled)
            {
                return false;
            }

            float rawInput = RetrieveRawInput();
            _steeringPosition = ProcessSteeringPosition(rawInput);

            return SteeringPosition != 0;
        }

        public override float RetrieveRawInput()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_steeringActions);
        }
        
        protected override float GetDeviceSensitivity()
        {
            return _parentControllerModule.Settings.DefaultSteeringSensitivityValue;
        }
    }
}
