/*
 * Turns a DirectInput racing wheel's steering axis into a steering position and drives the wheel's
 * force feedback on each update. The constructor binds the handler to its parent module, resolves
 * the wheel device and the steering input actions, and sizes a low-pass filter for the constant
 * force; the module's DeviceChanged event keeps the device reference current. The two-argument
 * TryUpdate reads the axis and computes self-aligning torque for both front wheels plus rumble,
 * friction and spring forces, then sends them to the wheel, or sends only a re-centring spring
 * while a steering reset is needed. Effect calls in Delete, UpdateDisabled and the enabled update
 * are skipped when no DirectInput device is resolved, because they are keyed on GuidInstance.
 */
namespace Drasario.Racing.Controller
{
    using DirectInputManager;
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Inputs.DIRacingWheel;
    using Drasario.DOTS;
    using Drasario.Game.Actor.Controller;
    using Drasario.Racing.Game;
    using System.Collections.Generic;
    using Unity.Mathematics;
    using UnityEngine;
    using UnityEngine.InputSystem;

    public sealed class RacingWheelSteeringControlHandler : IRacingWheelSteeringControlHandler
    {
        /// <summary>
        /// Owns the settings and raises DeviceChanged; Delete clears it, after which the handler
        /// can no longer be used.
        /// </summary>
        private RacingWheelVehicleControllerModule _parentControllerModule = null;
        /// <summary>
        /// Null whenever the module's input device is not an IDIRacingWheelDevice, which makes
        /// GuidInstance empty.
        /// </summary>
        private IDIRacingWheelDevice _device = null;
        /// <summary>
        /// Filled in the constructor from PlayerInput by action id; RetrieveRawInput reads the
        /// steering value from these actions.
        /// </summary>
        private List<InputAction> _steeringActions = new List<InputAction>();
        private bool _isSteeringHandlerEnabled = false;
        /// <summary>
        /// Holds the position from the previous steering-only update; the two-argument TryUpdate
        /// compares the new position with it to get the steering rate.
        /// </summary>
        private float _steeringPosition = 0;
        private SteeringResetStrategy _steeringResetStrategy;
        /// <summary>
        /// Smooths the summed constant and rumble force over a window of fixed steps sized in the
        /// constructor; disposed in Delete.
        /// </summary>
        private ValueLowPassFilter _constantForceLowPassFilter;

        public override bool IsSteeringHandlerEnabled { get => _isSteeringHandlerEnabled; set => _isSteeringHandlerEnabled = value; }
        public override float SteeringPosition { get => _steeringPosition; protected set => _steeringPosition = value; }
        public IDIRacingWheelDevice DIRacingWheelDevice => _device;
        /// <summary>
        /// An empty string means no DirectInput wheel is resolved, and the effect calls use that to
        /// skip work.
        /// </summary>
        public string GuidInstance => DIRacingWheelDevice != null ? DIRacingWheelDevice.GuidInstance : string.Empty;
        public override SteeringResetStrategy SteeringResetStrategy { get => _steeringResetStrategy; set => _steeringResetStrategy = value; }

        /// <summary>
        /// Subscribes to the module's DeviceChanged, and only Delete unsubscribes.
        /// </summary>
        public RacingWheelSteeringControlHandler(PlayerInput playerInput, RacingWheelVehicleControllerModule racingWheelControllerModule)
        {
            _parentControllerModule = racingWheelControllerModule;
            _parentControllerModule.DeviceChanged += OnDeviceChanged;

            // When the module has no device yet, it is given the device registered under its
            // DeviceId before the cast below.
            if (racingWheelControllerModule.InputDevice == null) { racingWheelControllerModule.ChangeDevice(InputSystem.GetDeviceById(racingWheelControllerModule.DeviceId), false); }
            _device = racingWheelControllerModule.InputDevice as IDIRacingWheelDevice;

            // The filter window is the filtering duration expressed in fixed steps, rounded up and
            // at least one. Example: 0.1 s at a 0.02 s fixed step gives ceil(5) = 5 frames, and a
            // zero duration still gives 1.
            var filteringBufferMaxDurationInFrames = math.max(1, (int)math.ceil(ForceFeedbackManager.Instance.ConstantForceFilteringDuration / CommonDOTSManager.Instance.FixedDeltaTime));
            _constantForceLowPassFilter = new ValueLowPassFilter(
                filteringBufferMaxDurationInFrames,
                0.0f);
            // The filter's time step matches the fixed step that was used to size its window.
            _constantForceLowPassFilter.TimeStep = CommonDOTSManager.Instance.FixedDeltaTime;
            
            var racingWheelActions = racingWheelControllerModule.Settings;           
            // Each steering action in the settings is looked up by id in this player's action
            // asset, so the handler reads that player's own bindings.
            foreach (var action in racingWheelActions.Actions.Steering) { _steeringActions.Add(playerInput.actions.FindAction(action.action.id)); }
        }

        public override void Delete()
        {
            // Effects are destroyed while _device is still set, because GuidInstance is read
            // through it; clearing _device first would skip this block and leave the three effects
            // running on the wheel.
            if (GuidInstance != string.Empty)
            {
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.SELF_CENTERING);
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.DAMPER);
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.CONSTANT);
            }


            _parentControllerModule.DeviceChanged -= OnDeviceChanged;
            _parentControllerModule = null;
            _device = null;

            _steeringActions?.Clear();
            _steeringActions = null;
            _constantForceLowPassFilter.Dispose();
        }

        public override IControllerModule GetParentModule()
        {
            return _parentControllerModule;
        }

        public override void Reset()
        {
            // Only the stored position is zeroed; the filter and any device effects keep their
            // state.
            _steeringPosition = 0f;
        }

        public override void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled) { /*DoNothing*/}

        private void OnDeviceChanged()
        {
            // A new device that is not a DirectInput wheel sets this to null, so later effect
            // calls guarded by GuidInstance are skipped.
            _device = _parentControllerModule.InputDevice as IDIRacingWheelDevice;
        }

        /// <summary>
        /// Removes the self-centering, damper and constant effects on every call, as long as a
        /// DirectInput device is resolved.
        /// </summary>
        public override void UpdateDisabled()
        {
            if (GuidInstance != string.Empty)
            {
                //Stop all opened effects
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.SELF_CENTERING);
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.DAMPER);
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.CONSTANT);
            }
        }
    
        /// <summary>
        /// Disabled handlers lose their three effects and return false; without a
        /// ForceFeedbackManager the update goes straight to base.TryUpdate with no feedback.
        /// </summary>
        protected override bool TryUpdate(Speed speed, SteeringControlInformation steeringControlInformation)
        {
            if (!IsSteeringHandlerEnabled)
            {
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.SELF_CENTERING);
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.DAMPER);
                DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.CONSTANT);
                return false;
            }

            if (!ForceFeedbackManager.HasInstance)
            {
                return base.TryUpdate(speed, steeringControlInformation);
            }

            // The ToMs conversion of the speed feeds the torque, friction and spring computations
            // below.
            float speedKmh = speed.ToMs();
            float rawInput = RetrieveRawInput();
            float steeringPosition = ProcessSteeringPosition(rawInput);
            float deltatime = Time.deltaTime;
            // Rate is change per second from the stored position. Example: from 0.1 to 0.3 in 0.02
            // s gives 10. With a zero deltaTime it becomes plus or minus float.MaxValue in the
            // direction of change, or 0 if unchanged. The spring multiplies it by the sign of the
            // position, so it is positive when moving away from centre: -0.1 to -0.3 gives -10
            // times -1 = 10.
            float computedSteeringRate = deltatime > 0.0f ? ((steeringPosition - _steeringPosition) / Time.deltaTime) : (math.sign(steeringPosition - _steeringPosition) * float.MaxValue);
            // Torque is computed per front wheel from that wheel's data and output, and the two
            // results are summed for the constant force.
            float constantForceFromLeftWheel = ForceFeedbackManager.ComputeSelfAligningTorque(speedKmh,
                                                                              steeringControlInformation.FrontLeftWheel,
                                                                              ForceFeedbackManager.Instance.LeftWheelOutput,
                                                                              steeringPosition,
                                                                              steeringControlInformation.YawAngularVelocity);
            float constantForceFromRightWheel = ForceFeedbackManager.ComputeSelfAligningTorque(speedKmh,
                                                                               steeringControlInformation.FrontRightWheel,
                                                                               ForceFeedbackManager.Instance.RightWheelOutput,
                                                                               steeringPosition,
                                                                               steeringControlInformation.YawAngularVelocity);

            // Constant Force effect
            float constantForce = ForceFeedbackManager.Instance.ConstantForceFeedbackEffect.GetConstantForce(constantForceFromLeftWheel + constantForceFromRightWheel, steeringPosition);
            // Constant Force offset
            float constantForceRumble = ForceFeedbackManager.Instance.ConstantForceRumbleFeedbackEffect.GetConstantForce(steeringControlInformation.VerticalOffsetFromRumble);
            // Friction force effect
            float friction = ForceFeedbackManager.Instance.FrictionForceFeedbackEffect.GetFrictionForce(speedKmh);
            // Spring effect
            float spring = ForceFeedbackManager.Instance.SpringForcefeedbackEffect.GetSpringForce(speedKmh, computedSteeringRate * math.sign(steeringPosition));

            // Without a DirectInput device the forces are computed but not sent, and the update
            // still goes on to base.TryUpdate.
            if (GuidInstance != string.Empty)
            {
                // While a reset is needed, the feedback is replaced by a single spring toward
                // centre, with the constant, damper and friction inputs passed as zero.
                if (IsSteeringResetNeeded())
                {
                    float resetSpring = ForceFeedbackManager.Instance.ResetWheelPositionEffect.GetSpringForce(steeringPosition);
                    // Only the spring output is kept, and that value is what gets sent to the
                    // wheel below.
                    ForceFeedbackManager.Instance.ApplySpecificForceFeedbackSettings(_device, 0, 0, 0, (int)resetSpring, out _, out _, out int resetpsring);
                    //Stop all opened effects
                    DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.SELF_CENTERING);
                    DirectInputManager.DIManager.DestroyFFBEffect(GuidInstance, FFBEffects.DAMPER);
                    // The reset spring uses the normal spring effect's saturation.
                    DirectInputManager.DIManager.UpdateSpringSimple(GuidInstance, resetpsring, ForceFeedbackManager.Instance.SpringForcefeedbackEffect.Saturation, true);
                }
                else
                {
                    // Each force goes through GetFilteredValue with its own effect's maximum
                    // before the forces are combined.
                    float filteredForce = ForceFeedbackManager.Instance.GetFilteredValue(constantForce, ForceFeedbackManager.Instance.ConstantForceFeedbackEffect.MaximumConstantFFB);
                    float filteredForceRumble = ForceFeedbackManager.Instance.GetFilteredValue(constantForceRumble, ForceFeedbackManager.Instance.ConstantForceRumbleFeedbackEffect.MaximumConstantFFB);
                    float filteredFriction = ForceFeedbackManager.Instance.GetFilteredValue(friction, ForceFeedbackManager.Instance.FrictionForceFeedbackEffect.MaximumFrictionFFB);
                    float filteredSpring = ForceFeedbackManager.Instance.GetFilteredValue(spring, ForceFeedbackManager.Instance.SpringForcefeedbackEffect.MaximumSpringFFB);

                    // The filter gets the combined constant and rumble force on each update, so
                    // its output trails the raw sum over the window.
                    _constantForceLowPassFilter.AddValue(filteredForce + filteredForceRumble, Time.deltaTime);

                    // The raw sum and the low-pass value both go to the manager, which returns the
                    // constant, damper and spring values that are actually sent. The int casts
                    // truncate toward zero, so 12.9 becomes 12 and -12.9 becomes -12.
                    ForceFeedbackManager.Instance.ApplySpecificForceFeedbackSettings(
                                            _device,
                                            (int)(filteredForce + filteredForceRumble),
                                            (int)_constantForceLowPassFilter.FilteredValue,
                                            (int)filteredFriction,
                                            (int)filteredSpring,
                                            out int outputConstantForce,
                                            out int outputDampers,
                                            out int outputSpring);

                    DirectInputManager.DIManager.UpdateConstantForceSimple(GuidInstance, outputConstantForce, true);
                    // The damper output drives the wheel's friction effect.
                    DirectInputManager.DIManager.UpdateFrictionSimple(GuidInstance, outputDampers, true);
                    DirectInputManager.DIManager.UpdateSpringSimple(GuidInstance, outputSpring, ForceFeedbackManager.Instance.SpringForcefeedbackEffect.Saturation, true);
                }
            }

            // Runs after the feedback step, whether or not a device was found.
            return base.TryUpdate(speed, steeringControlInformation);
        }

        /// <summary>
        /// Steering-only update with no feedback: stores the processed position and returns true
        /// only while the wheel is off centre.
        /// </summary>
        protected override bool TryUpdate(Speed vehicleSpeed)
        {
            if (!IsSteeringHandlerEnabled)
            {
                return false;
            }
            float rawInput = RetrieveRawInput();
            _steeringPosition = ProcessSteeringPosition(rawInput);
            return SteeringPosition != 0.0f;
        }

        public override float RetrieveRawInput()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_steeringActions);
        }

        protected override float GetDeviceSensitivity()
        {
            // The module's default sensitivity is used rather than a value for each device.
            return _parentControllerModule.Settings.DefaultSteeringSensitivityValue;
        }
    }
}
