/*
 * Turns a raw gamepad steering value into a smoothed steering position for a vehicle actor,
 * starting from the steering position it is given. ComputeSteeringPosition reshapes the stick and
 * then runs one or more sub-steps. Each sub-step sorts stick and steering into zones with
 * ConvertInputToZone, lets the matching HandleSteeringZone method pick an angular velocity curve
 * and a sensitivity, and multiplies in the factors from the Compute helpers. It then moves
 * steering toward the stick by at most the resulting increment. Two pieces of state are kept
 * between calls: the last steering zone, used for hysteresis, and a ring buffer of recent stick
 * values.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public sealed class InputZoneControllerSteeringStrategy : IControllerSteeringStrategy
    {
        /// <summary>
        /// Cleared by Dispose. The helpers below dereference it and are only reached after
        /// ComputeSteeringPosition has checked it for null.
        /// </summary>
        private InputZoneControllerSteeringSetup _controllerSteeringSettings;
        /// <summary>
        /// Zone of the steering at the end of the last sub-step. It is kept across calls so that a
        /// side zone can persist until the steering drops below ReturnToNeutralValue.
        /// </summary>
        private IBaseSteeringControlHandler.HorizontalZone _previousSteerZone = IBaseSteeringControlHandler.HorizontalZone.Center;
        /// <summary>
        /// Created lazily on first use, sized by the settings' buffer size at that moment.
        /// </summary>
        private FloatRingBuffer _filteredGamepadInput;

        public InputZoneControllerSteeringStrategy(IActor actor, InputZoneControllerSteeringSetup settings)
            : base(actor)
        {
            _controllerSteeringSettings = settings;
        }

        public override void Dispose()
        {
            _controllerSteeringSettings = null;
            base.Dispose();
        }

        public override float ComputeSteeringPosition(float rawInput, float steeringPosition, Speed vehicleSpeed,
            float sensitivity)
        {
            // Without settings, or once disposed, the stick value passes through without the
            // response curve.
            if (_controllerSteeringSettings == null)
                return rawInput;

            // Only vehicle actors provide the dynamics needed for the drift indicator, so other
            // actors get the raw input back.
            if (!(Actor is IVehicleActor vehicleActor))
                return rawInput;

            // Number of sub-steps per call, found by integer division. A target of 30 gives 2 and
            // 60 gives 1. A target of 144 gives 0 and the default of -1 gives -60, and both are
            // clamped to 1.
            var FPS = Mathf.Max(Mathf.RoundToInt(60 / Application.targetFrameRate), 1);
            // Read once per call, and only the counter-steering factor uses it.
            float driftCoef = (vehicleActor.DynamicsModule.Dynamics as CarDynamics).DriftIndicator;
            // Mathf.Sign returns 1 for zero, so a centred stick counts as positive. The curve is
            // evaluated on the magnitude and the sign is reapplied: -0.6 with a curve giving 0.4
            // at 0.6 yields -0.4.
            float horizontalInputSign = Mathf.Sign(rawInput);
            float horizontalInputAbsAfterResponseCurve =
                _controllerSteeringSettings.StickResponseCurve.Evaluate(horizontalInputSign * rawInput);
            float horizontalInput = horizontalInputSign * horizontalInputAbsAfterResponseCurve;
            float newSteerning = 0;

            // steeringPosition carries over between sub-steps while the stick value stays fixed,
            // and only the last sub-step's result is returned.
            for (int i = 0; i < FPS; i++)
            {
                float currentSteerValue = Mathf.Abs(steeringPosition);
                float currentSteerSign = Mathf.Sign(steeringPosition);
                IBaseSteeringControlHandler.HorizontalZone gamepadInputHorizontalZone =
                    ConvertInputToZone(horizontalInputAbsAfterResponseCurve, horizontalInputSign);
                IBaseSteeringControlHandler.HorizontalZone currentSteerZone =
                    ConvertInputToZone(currentSteerValue, currentSteerSign);


                // Leaving a side zone for Center only counts once the magnitude falls below
                // ReturnToNeutralValue. This stops steering near the neutral edge from switching
                // curves every sub-step.
                if (_previousSteerZone != IBaseSteeringControlHandler.HorizontalZone.Center)
                {
                    if (currentSteerZone == IBaseSteeringControlHandler.HorizontalZone.Center &&
                        currentSteerValue >= _controllerSteeringSettings.ReturnToNeutralValue)
                    {
                        currentSteerZone = _previousSteerZone;
                    }
                }

                _previousSteerZone = currentSteerZone;

                // These factors are multiplied into velocityFactor below, while still 1. The
                // sensitivity value that the zone handlers write afterwards is applied to the
                // increment instead.
                float steeringSensitivityFactor = 1f;
                float speedToSteeringFactor = 1;
                AnimationCurve angularSpeedCurve = null;


                // Adds the stick value to the ring buffer on every sub-step, so two sub-steps fill
                // it twice as fast per frame. It is given the steering magnitude, not the signed
                // position.
                float inputDeltaVelocityFactor =
                    ComputeInputDeltaVelocityFactor(horizontalInput, currentSteerValue);

                float inputDeltaLowVelocityFactor =
                    ComputeInputSteeringDeltaLowSpeedVelocityFactor(horizontalInput, steeringPosition,
                        vehicleSpeed);

                float inputDeltaHighVelocityFactor =
                    ComputeInputSteeringDeltaHighSpeedVelocityFactor(horizontalInput, steeringPosition,
                        vehicleSpeed);

                float counterSteeringVelocityFactor =
                    ComputeCounterSteeringVelocityFactor(driftCoef, horizontalInput, steeringPosition);

                float velocityFactor = inputDeltaVelocityFactor
                                       * inputDeltaLowVelocityFactor
                                       * inputDeltaHighVelocityFactor
                                       * counterSteeringVelocityFactor
                                       * steeringSensitivityFactor;

                // dt is the whole frame's time, and each sub-step below uses dt / FPS of it.
                float dt = Time.deltaTime;
                float inputDelta = Mathf.Abs(horizontalInput - steeringPosition);
                // A gap of 0.001 or less leaves steering where it is, and the value returned in
                // that case skips the speed factor.
                if (horizontalInput != steeringPosition &&
                    inputDelta > 0.001f)
                {
                    switch (currentSteerZone)
                    {
                        case IBaseSteeringControlHandler.HorizontalZone.Center:

                            HandleSteeringZoneCenter(
                                gamepadInputHorizontalZone,
                                sensitivity,
                                horizontalInputSign,
                                horizontalInputAbsAfterResponseCurve,
                                horizontalInput,
                                currentSteerSign,
                                currentSteerValue,
                                out angularSpeedCurve,
                                ref steeringSensitivityFactor);

                            break;

                        case IBaseSteeringControlHandler.HorizontalZone.Left:

                            HandleSteeringZoneLeft(
                                gamepadInputHorizontalZone,
                                sensitivity,
                                horizontalInputSign,
                                horizontalInputAbsAfterResponseCurve,
                                horizontalInput,
                                currentSteerSign,
                                currentSteerValue,
                                out angularSpeedCurve,
                                ref steeringSensitivityFactor);


                            break;


                        case IBaseSteeringControlHandler.HorizontalZone.Right:

                            HandleSteeringZoneRight(
                                gamepadInputHorizontalZone,
                                sensitivity,
                                horizontalInputSign,
                                horizontalInputAbsAfterResponseCurve,
                                horizontalInput,
                                currentSteerSign,
                                currentSteerValue,
                                out angularSpeedCurve,
                                ref steeringSensitivityFactor);

                            break;
                    }

                    // The increment is angular speed × velocity factor × sensitivity × dt / FPS,
                    // for example 3 × 1 × 1 × 0.0333 / 2 ≈ 0.05 per sub-step. MoveTowards never
                    // passes the stick value, so a large increment lands exactly on it.
                    if (angularSpeedCurve != null)
                    {
                        float angularSpeed = angularSpeedCurve.Evaluate(currentSteerValue);

                        float multiplierFactor = angularSpeed * velocityFactor * steeringSensitivityFactor;

                        float currentSpeedToSteeringFactor = dt / FPS;

                        float steeringPositionRefreshIncrement = multiplierFactor * currentSpeedToSteeringFactor;

                        steeringPosition =
                            Mathf.MoveTowards(steeringPosition, horizontalInput, steeringPositionRefreshIncrement);

                        // The speed factor scales only the returned value, so the next sub-step
                        // still starts from the unscaled steeringPosition.
                        speedToSteeringFactor = ComputeSpeedToSteeringFactor(vehicleSpeed);

                        newSteerning = steeringPosition * speedToSteeringFactor;
                    }
                    else
                    {
                        // When no curve was chosen, the stick value is returned directly without
                        // the speed factor.
                        newSteerning = horizontalInput;
                    }
                }
                else
                {
                    newSteerning = steeringPosition;
                }
            }

            return newSteerning;
        }

        /// <summary>
        /// Handles steering in Center. If the stick is also in Center, it uses the descending curve
        /// when the stick is on the other side or nearer the centre than the steering, otherwise
        /// the ascending one, with the neutral sensitivity curve. If the stick is in a side zone,
        /// it uses the opposite-direction curve when the signs differ, otherwise neutral-to-max,
        /// with the max sensitivity curve. Any other zone leaves the curve null and the sensitivity
        /// factor unchanged.
        /// </summary>
        private void HandleSteeringZoneCenter(
            IBaseSteeringControlHandler.HorizontalZone inputZone,
            float sensitivity,
            float horizontalInputSign,
            float horizontalInputAbs,
            float horizontalInput,
            float currentSteerSign,
            float currentSteerValue,
            out AnimationCurve angularSpeedCurve,
            ref float sensitivityFactor)
        {
            angularSpeedCurve = null;
            switch (inputZone)
            {
                case IBaseSteeringControlHandler.HorizontalZone.Center:
                    angularSpeedCurve = horizontalInputSign != currentSteerSign ||
                                        horizontalInputAbs < currentSteerValue
                        ? _controllerSteeringSettings.SteeringDescendingNeutralZoneAngularVelocity
                        : _controllerSteeringSettings.SteeringAscendingNeutralZoneAngularVelocity;

                    sensitivityFactor = _controllerSteeringSettings.SensitivityOnNeutral.Evaluate(sensitivity);

                    break;

                case IBaseSteeringControlHandler.HorizontalZone.Left:
                case IBaseSteeringControlHandler.HorizontalZone.Right:

                    angularSpeedCurve = horizontalInputSign != currentSteerSign
                        ? _controllerSteeringSettings.SteeringNeutralToMaxOppositeDirZoneAngularVelocity
                        : _controllerSteeringSettings.SteeringNeutralToMaxZoneAngularVelocity;

                    sensitivityFactor = _controllerSteeringSettings.SensitivityOnMax.Evaluate(sensitivity);

                    break;

                default:

                    break;
            }
        }

        /// <summary>
        /// Handles steering in the left zone. A stick in Center gives the max-to-neutral curve and
        /// a stick on the right gives max-to-other-max. A stick on the left gives the max curve
        /// when it is at or beyond the steering magnitude, otherwise the descending max curve. The
        /// max sensitivity curve is applied whatever the stick zone.
        /// </summary>
        private void HandleSteeringZoneLeft(
            IBaseSteeringControlHandler.HorizontalZone inputZone,
            float sensitivity,
            float horizontalInputSign,
            float horizontalInputAbs,
            float horizontalInput,
            float currentSteerSign,
            float currentSteerValue,
            out AnimationCurve angularSpeedCurve,
            ref float sensitivityFactor)
        {
            angularSpeedCurve = null;
            switch (inputZone)
            {
                case IBaseSteeringControlHandler.HorizontalZone.Center:

                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToNeutralZoneAngularVelocity;

                    break;

                case IBaseSteeringControlHandler.HorizontalZone.Left:

                    angularSpeedCurve = horizontalInputSign == currentSteerSign &&
                                        !(horizontalInputAbs < currentSteerValue)
                        ? angularSpeedCurve = _controllerSteeringSettings.SteeringMaxZoneAngularVelocity
                        : _controllerSteeringSettings.SteeringDescendingMaxZoneAngularVelocity;

                    break;

                case IBaseSteeringControlHandler.HorizontalZone.Right:

                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToOtherMaxZoneAngularVelocity;
                    break;

                default:

                    break;
            }

            sensitivityFactor = _controllerSteeringSettings.SensitivityOnMax.Evaluate(sensitivity);
        }

        /// <summary>
        /// Mirrors the left handler for steering in the right zone, with the stick's Left and Right
        /// cases swapped.
        /// </summary>
        private void HandleSteeringZoneRight(
            IBaseSteeringControlHandler.HorizontalZone inputZone,
            float sensitivity,
            float horizontalInputSign,
            float horizontalInputAbs,
            float horizontalInput,
            float currentSteerSign,
            float currentSteerValue,
            out AnimationCurve angularSpeedCurve,
            ref float sensitivityFactor)
        {
            angularSpeedCurve = null;
            switch (inputZone)
            {
                case IBaseSteeringControlHandler.HorizontalZone.Center:

                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToNeutralZoneAngularVelocity;

                    break;

                case IBaseSteeringControlHandler.HorizontalZone.Left:

                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToOtherMaxZoneAngularVelocity;

                    break;

                case IBaseSteeringControlHandler.HorizontalZone.Right:


                    angularSpeedCurve = horizontalInputSign != currentSteerSign ||
                                        horizontalInputAbs < currentSteerValue
                        ? _controllerSteeringSettings.SteeringDescendingMaxZoneAngularVelocity
                        : _controllerSteeringSettings.SteeringMaxZoneAngularVelocity;

                    break;

                default:
                    break;
            }

            sensitivityFactor = _controllerSteeringSettings.SensitivityOnMax.Evaluate(sensitivity);
        }

        private float ComputeInputDeltaVelocityFactor(float currentInput,
            float currentSteering)
        {
            float result = 1;

            _filteredGamepadInput ??= new FloatRingBuffer(_controllerSteeringSettings.InputDeltaBufferSize);
            _filteredGamepadInput.Add(currentInput);

            if (currentSteering >= _controllerSteeringSettings.InputDeltaSteeringBound.x &&
                currentSteering <= _controllerSteeringSettings.InputDeltaSteeringBound.y)
            {
                // This runs after the Add, so the buffer already holds the current value. The
                // factor only applies when the stick is on the same side as the mean and further
                // out. For example, a mean of 0.3 with a stick of 0.7 evaluates the curve at 0.4,
                // while a stick of 0.2 keeps the factor at 1.
                float filteredGamepadMean = _filteredGamepadInput.Mean;
                if (Mathf.Sign(filteredGamepadMean) == Mathf.Sign(currentInput) &&
                    Mathf.Abs(currentInput) > Mathf.Abs(filteredGamepadMean))
                {
                    float v = Mathf.Abs(filteredGamepadMean - currentInput);
                    result = _controllerSteeringSettings.InputDeltaVelocityFactorCurve.Evaluate(v);
                }
            }

            return result;
        }

        /// <summary>
        /// The steering argument and the input are both signed, so the delta is the real gap
        /// between them. Example: steering 0.3 with input -0.5 gives a
        /// delta of 0.8.
        /// </summary>
        private float ComputeInputSteeringDeltaLowSpeedVelocityFactor(
            float currentInput,
            float currentSteering,
            Speed vehicleSpeed)
        {
            float result = 1;

            float steeringInputDelta = Mathf.Abs(currentSteering - currentInput);

            // Inside the inclusive bound, the factor is the speed curve read in km/h; outside it
            // stays 1. With a bound of (0, 1), a gap above 1, such as a flick from one side to the
            // other, is left unaffected.
            if (steeringInputDelta >= _controllerSteeringSettings.InputSteeringDeltaLowVelocityBound.x &&
                steeringInputDelta <= _controllerSteeringSettings.InputSteeringDeltaLowVelocityBound.y)
            {
                float speed = vehicleSpeed.ToKmh();
                result = _controllerSteeringSettings.LowSpeedVelocityFactorCurve.Evaluate(speed);
            }

            return result;
        }

        /// <summary>
        /// The sign check only passes for inputs on the same side as the steering and smaller
        /// than it.
        /// </summary>
        private float ComputeInputSteeringDeltaHighSpeedVelocityFactor(
            float currentInput,
            float currentSteering,
            Speed vehicleSpeed)
        {
            float result = 1;

            float steeringInputDelta = Mathf.Abs(currentSteering - currentInput);
            // Example: steering 0.8 and stick 0.3 give a gap of 0.5, on the same side and smaller,
            // so the curve applies when 0.5 is inside the bound. A stick of -0.3 fails the sign
            // check.
            if (steeringInputDelta >= _controllerSteeringSettings.InputSteeringDeltaHighVelocityBound.x &&
                steeringInputDelta <= _controllerSteeringSettings.InputSteeringDeltaHighVelocityBound.y &&
                Mathf.Sign(currentInput) == Mathf.Sign(currentSteering) &&
                Mathf.Abs(currentInput) < Mathf.Abs(currentSteering))
            {
                float speed = vehicleSpeed.ToKmh();
                result = _controllerSteeringSettings.HighSpeedVelocityFactorCurve.Evaluate(speed);
            }

            return result;
        }

        /// <summary>
        /// This fires when the input points to the other side of the steering.
        /// </summary>
        private float ComputeCounterSteeringVelocityFactor(float driftCoef, float currentInput,
            float currentSteering)
        {
            float result = 1;

            // Because the sign of zero is 1, steering at exactly 0 with the stick to the left
            // counts as counter-steering.
            if (Mathf.Sign(currentInput) != Mathf.Sign(currentSteering))
            {
                result = _controllerSteeringSettings.CounterSteeringVelocityFactorCurve.Evaluate(driftCoef);
            }

            return result;
        }

        private float ComputeSpeedToSteeringFactor(Speed vehicleSpeed)
        {
            float speed = vehicleSpeed.ToKmh();

            return _controllerSteeringSettings.SpeedToSteeringFactor.Evaluate(speed);
        }

        /// <summary>
        /// The neutral size itself counts as Center. Past it, a positive sign gives Right and
        /// anything else gives Left.
        /// </summary>
        private IBaseSteeringControlHandler.HorizontalZone ConvertInputToZone(float entryAbsValue,
            float entrySign)
        {
            if (entryAbsValue <= _controllerSteeringSettings.NeutralZoneSize)
                return IBaseSteeringControlHandler.HorizontalZone.Center;

            return entrySign > 0
                ? IBaseSteeringControlHandler.HorizontalZone.Right
                : IBaseSteeringControlHandler.HorizontalZone.Left;
        }
    }
}
