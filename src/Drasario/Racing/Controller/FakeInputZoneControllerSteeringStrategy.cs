/*
 * Moves a steering position toward a shaped stick input at a rate taken from settings curves. The
 * input passes through a response curve, then input and current steering are each sorted into a
 * left, centre or right zone. That pair of zones picks an angular-velocity curve and a sensitivity
 * factor. The step is further scaled by factors from a rolling input buffer, the input-to-steering
 * gap, speed in km/h and counter-steering, and the moved position is scaled by speed. The previous
 * steering zone and the input buffer persist between calls, so results assume one call per frame.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public sealed class FakeInputZoneControllerSteeringStrategy : IControllerSteeringStrategy
    {
        /// <summary>
        /// Supplies every curve and threshold. Dispose sets it to null, after which
        /// ComputeSteeringPosition returns the raw input unchanged.
        /// </summary>
        private InputZoneControllerSteeringSetup _controllerSteeringSettings;
        /// <summary>
        /// Built on first use with InputDeltaBufferSize, then fed the signed corrected input on
        /// every call that gets past the null-settings check.
        /// </summary>
        private FloatRingBuffer _filteredGamepadInput;
        /// <summary>
        /// Steering zone decided on the previous call, after hysteresis; starts at Center.
        /// </summary>
        private IBaseSteeringControlHandler.HorizontalZone _previousSteerZone = IBaseSteeringControlHandler.HorizontalZone.Center;

        public FakeInputZoneControllerSteeringStrategy(IActor actor, InputZoneControllerSteeringSetup settings) : base(actor)
        {
            _controllerSteeringSettings = settings;
        }

        public override void Dispose()
        {
            _controllerSteeringSettings = null;
            base.Dispose();
        }

        public override float ComputeSteeringPosition(float rawInput, float steeringPosition, Speed vehicleSpeed, float sensitivity)
        {
            // Uses Unity's frame Time.deltaTime; the overload below lets a caller pass its own
            // step.
            return ComputeSteeringPosition(rawInput, steeringPosition, vehicleSpeed, sensitivity, Time.deltaTime);
        }

        /// <summary>
        /// With a deltaTime of zero the curve branch does not move the position, but its speed
        /// scaling is still applied.
        /// </summary>
        public float ComputeSteeringPosition(float rawInput, float steeringPosition, Speed vehicleSpeed, float sensitivity, float deltaTime)
        {
            if (_controllerSteeringSettings == null)
            {
                return rawInput;
            }

            // Mathf.Sign returns 1 for zero, so a centred stick counts as right-signed. The curve
            // is evaluated on the magnitude and the sign restored: raw -0.5 with a curve mapping
            // 0.5 to 0.25 gives rawCorrected 0.25 and rawHorizontalInput -0.25.
            var sign = Mathf.Sign(rawInput);
            var rawCorrected = _controllerSteeringSettings.StickResponseCurve.Evaluate(sign * rawInput);
            var rawHorizontalInput = sign * rawCorrected;

            var absSteering = Mathf.Abs(steeringPosition);
            var signSteering = Mathf.Sign(steeringPosition);
            // The input zone uses the curved magnitude, while the steering zone uses the current
            // steering magnitude as is.
            var horizontalInputZone = ConvertInputToZone(rawCorrected, sign);
            var steeringZone = ConvertInputToZone(absSteering, signSteering);

            // Hysteresis keeps a side until steering drops below ReturnToNeutralValue. With
            // NeutralZoneSize 0.2, ReturnToNeutralValue 0.1 and previous zone Right, steering 0.15
            // would be Center but stays Right; at 0.05 it becomes Center.
            if (_previousSteerZone != IBaseSteeringControlHandler.HorizontalZone.Center
                && steeringZone == IBaseSteeringControlHandler.HorizontalZone.Center
                && absSteering >= _controllerSteeringSettings.ReturnToNeutralValue)
            {
                steeringZone = _previousSteerZone;
            }

            // Stored after the override, so a held side carries over to later calls.
            _previousSteerZone = steeringZone;

            var sensitivityFactor = 1.0f;
            AnimationCurve angularSpeedCurve = null;

            // All factors are computed before the no-change check, so the input buffer is fed even
            // when steering already matches the input.
            var factorInputDelta = ComputeInputDeltaVelocityFactor(rawHorizontalInput, absSteering);
            var factorInputSteeringDeltaLowSpeed = ComputeInputSteeringDeltaLowSpeedVelocityFactor(rawHorizontalInput, steeringPosition, vehicleSpeed);
            var factorInputSteeringDeltaHighSpeed = ComputeInputSteeringDeltaHighSpeedVelocityFactor(rawHorizontalInput, steeringPosition, vehicleSpeed);
            // A drift coefficient of 0 is passed, so counter-steering uses the curve's value at 0
            // whenever the input and steering signs differ.
            var factorDriftCoef = ComputeCounterSteeringVelocityFactor(0.0f, rawHorizontalInput, steeringPosition);
            // sensitivityFactor is still 1 here; the value the zone handlers assign later is
            // applied to the step below.
            var factorAngleRate = factorInputDelta * factorInputSteeringDeltaLowSpeed * factorInputSteeringDeltaHighSpeed * factorDriftCoef * sensitivityFactor;

            var differenceFromInput = Mathf.Abs(rawHorizontalInput - steeringPosition);
            var steeringPositionComputed = 0.0f;
            // Within 0.001 of the input, the current position is returned as is, without the speed
            // scaling of the moving branch.
            if (rawHorizontalInput != steeringPosition && differenceFromInput > 0.001)
            {
                switch (steeringZone)
                {
                    case IBaseSteeringControlHandler.HorizontalZone.Center:
                    {
                        HandleSteeringZoneCenter(horizontalInputZone, sensitivity, sign, rawCorrected, rawHorizontalInput, signSteering, absSteering, ref angularSpeedCurve, ref sensitivityFactor);
                        break;
                    }

                    case IBaseSteeringControlHandler.HorizontalZone.Left:
                    {
                        HandleSteeringZoneLeft(horizontalInputZone, sensitivity, sign, rawCorrected, rawHorizontalInput, signSteering, absSteering, ref angularSpeedCurve, ref sensitivityFactor);
                        break;
                    }

                    case IBaseSteeringControlHandler.HorizontalZone.Right:
                    {
                        HandleSteeringZoneRight(horizontalInputZone, sensitivity, sign, rawCorrected, rawHorizontalInput, signSteering, absSteering, ref angularSpeedCurve, ref sensitivityFactor);
                        break;
                    }
                }

                if (angularSpeedCurve != null)
                {
                    // Example: curve value 2, all factors 1 and deltaTime 0.02 give a step of
                    // 0.04, so steering at 0.3 heading to 0.5 becomes 0.34. MoveTowards never
                    // passes the target.
                    var angularSpeed = angularSpeedCurve.Evaluate(absSteering) * factorAngleRate * sensitivityFactor * deltaTime;
                    steeringPosition = Mathf.MoveTowards(steeringPosition, rawHorizontalInput, angularSpeed);

                    var factorSpeedToSteering = ComputeSpeedToSteeringFactor(vehicleSpeed);
                    steeringPositionComputed = steeringPosition * factorSpeedToSteering;
                }
                else
                {
                    // A null curve in the settings makes steering jump straight to the corrected
                    // input, with no speed scaling.
                    steeringPositionComputed = rawHorizontalInput;
                }
            }
            else
            {
                steeringPositionComputed = steeringPosition;
            }

            return steeringPositionComputed;
        }

        /// <summary>
        /// Case where steering is neutral. If the input is also centred, the descending curve is
        /// used when the input is on the other side or smaller than the steering, otherwise the
        /// ascending curve, with SensitivityOnNeutral. If the input is outside the centre, the
        /// opposite-direction curve is used when the signs differ, otherwise neutral-to-max, with
        /// SensitivityOnMax.
        /// </summary>
        private void HandleSteeringZoneCenter(IBaseSteeringControlHandler.HorizontalZone inputZone, float sensitivity, float horizontalInputSign, float horizontalInputAbs, float horizontalInput, float currentSteerSign, float currentSteerValue,
            ref AnimationCurve angularSpeedCurve, ref float sensitivityFactor)
        {
            switch (inputZone)
            {
                case IBaseSteeringControlHandler.HorizontalZone.Center:
                {
                    angularSpeedCurve = horizontalInputSign != currentSteerSign || horizontalInputAbs < currentSteerValue ?
                        _controllerSteeringSettings.SteeringDescendingNeutralZoneAngularVelocity :
                        _controllerSteeringSettings.SteeringAscendingNeutralZoneAngularVelocity;

                    sensitivityFactor = _controllerSteeringSettings.SensitivityOnNeutral.Evaluate(sensitivity);
                    break;
                }

                case IBaseSteeringControlHandler.HorizontalZone.Left:
                case IBaseSteeringControlHandler.HorizontalZone.Right:
                {
                    angularSpeedCurve = horizontalInputSign != currentSteerSign ?
                        _controllerSteeringSettings.SteeringNeutralToMaxOppositeDirZoneAngularVelocity :
                        _controllerSteeringSettings.SteeringNeutralToMaxZoneAngularVelocity;

                    sensitivityFactor = _controllerSteeringSettings.SensitivityOnMax.Evaluate(sensitivity);
                    break;
                }
            }
        }

        /// <summary>
        /// Case where steering is held left. A centred input uses max-to-neutral and a right input
        /// uses max-to-other-max. A left input uses the max curve when it is on the same side and
        /// at least as far out as the steering, otherwise the descending curve. Sensitivity always
        /// comes from SensitivityOnMax.
        /// </summary>
        private void HandleSteeringZoneLeft(IBaseSteeringControlHandler.HorizontalZone inputZone, float sensitivity, float horizontalInputSign, float horizontalInputAbs, float horizontalInput, float currentSteerSign, float currentSteerValue,
            ref AnimationCurve angularSpeedCurve, ref float sensitivityFactor)
        {
            switch (inputZone)
            {
                case IBaseSteeringControlHandler.HorizontalZone.Center:
                {
                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToNeutralZoneAngularVelocity;
                    break;
                }

                case IBaseSteeringControlHandler.HorizontalZone.Left:
                {
                    angularSpeedCurve = horizontalInputSign == currentSteerSign && horizontalInputAbs >= currentSteerValue ? _controllerSteeringSettings.SteeringMaxZoneAngularVelocity : _controllerSteeringSettings.SteeringDescendingMaxZoneAngularVelocity;
                    break;
                }

                case IBaseSteeringControlHandler.HorizontalZone.Right:
                {
                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToOtherMaxZoneAngularVelocity;
                    break;
                }
            }

            sensitivityFactor = _controllerSteeringSettings.SensitivityOnMax.Evaluate(sensitivity);
        }

        /// <summary>
        /// Mirror of the left handler. Its Right case writes the same test negated, so equal
        /// magnitudes still pick the max curve.
        /// </summary>
        private void HandleSteeringZoneRight(IBaseSteeringControlHandler.HorizontalZone inputZone, float sensitivity, float horizontalInputSign, float horizontalInputAbs, float horizontalInput, float currentSteerSign, float currentSteerValue,
            ref AnimationCurve angularSpeedCurve, ref float sensitivityFactor)
        {
            switch (inputZone)
            {
                case IBaseSteeringControlHandler.HorizontalZone.Center:
                {
                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToNeutralZoneAngularVelocity;
                    break;
                }

                case IBaseSteeringControlHandler.HorizontalZone.Left:
                {
                    angularSpeedCurve = _controllerSteeringSettings.SteeringMaxToOtherMaxZoneAngularVelocity;
                    break;
                }
                case IBaseSteeringControlHandler.HorizontalZone.Right:
                {
                    angularSpeedCurve = horizontalInputSign != currentSteerSign || horizontalInputAbs < currentSteerValue ? _controllerSteeringSettings.SteeringDescendingMaxZoneAngularVelocity : _controllerSteeringSettings.SteeringMaxZoneAngularVelocity;
                    break;
                }
            }

            sensitivityFactor = _controllerSteeringSettings.SensitivityOnMax.Evaluate(sensitivity);
        }

        /// <summary>
        /// Changes the rate when the stick moves outward faster than its recent average. This
        /// applies only when the steering magnitude lies within InputDeltaSteeringBound
        /// (inclusive), the buffer mean shares the input's sign and the input is larger in
        /// magnitude. For example, mean 0.3 and input 0.7 evaluate the curve at 0.4; otherwise the
        /// factor is 1.
        /// </summary>
        private float ComputeInputDeltaVelocityFactor(float currentInput, float currentSteering)
        {
            var factor = 1.0f;

            // compute average
            // build buffer
            if (_filteredGamepadInput == null)
            {
                // The size is read only here, so a later change to InputDeltaBufferSize does not
                // resize the buffer.
                _filteredGamepadInput = new FloatRingBuffer(_controllerSteeringSettings.InputDeltaBufferSize);
            }

            _filteredGamepadInput.Add(currentInput);

            // if we are inside the steering that is active
            if (currentSteering >= _controllerSteeringSettings.InputDeltaSteeringBound.x && currentSteering <= _controllerSteeringSettings.InputDeltaSteeringBound.y)
            {
                // compute mean
                var avg = _filteredGamepadInput.Mean;

                // apply it only if we are in the same direction
                // take positive values or negative when left
                if (Mathf.Sign(avg) == Mathf.Sign(currentInput) && Mathf.Abs(currentInput) > Mathf.Abs(avg))
                {
                    // reverse filter by velocity with a curve
                    var deltaInput = Mathf.Abs(avg - currentInput);
                    factor = _controllerSteeringSettings.InputDeltaVelocityFactorCurve.Evaluate(deltaInput);
                }
            }

            return factor;
        }

        /// <summary>
        /// Uses the low-speed curve at the current km/h when the steering-to-input gap lies within
        /// InputSteeringDeltaLowVelocityBound, both ends inclusive; otherwise the factor is 1.
        /// Example: bound (0.2, 1), steering 0.1, input 0.6 give a gap of 0.5, so the curve is
        /// used.
        /// </summary>
        private float ComputeInputSteeringDeltaLowSpeedVelocityFactor(float currentInput, float currentSteering, Speed vehicleSpeed)
        {
            var factor = 1.0f;

            var deltaInputSteering = Mathf.Abs(currentSteering - currentInput);
            if (deltaInputSteering >= _controllerSteeringSettings.InputSteeringDeltaLowVelocityBound.x && deltaInputSteering <= _controllerSteeringSettings.InputSteeringDeltaLowVelocityBound.y)
            {
                var kmh = vehicleSpeed.ToKmh();
                factor = _controllerSteeringSettings.LowSpeedVelocityFactorCurve.Evaluate(kmh);
            }

            return factor;
        }

        /// <summary>
        /// Same gap test against the high bound, but the curve applies only when the stick is eased
        /// back on the side it already steers: same sign and a smaller input magnitude.
        /// </summary>
        private float ComputeInputSteeringDeltaHighSpeedVelocityFactor(float currentInput, float currentSteering, Speed vehicleSpeed)
        {
            var factor = 1.0f;

            var deltaInputSteering = Mathf.Abs(currentSteering - currentInput);
            if (deltaInputSteering >= _controllerSteeringSettings.InputSteeringDeltaHighVelocityBound.x && deltaInputSteering <= _controllerSteeringSettings.InputSteeringDeltaHighVelocityBound.y)
            {
                // only apply when we take a right turn while already on a right turn or a left one while already on a left turn
                if (Mathf.Sign(currentInput) == Mathf.Sign(currentSteering) && Mathf.Abs(currentInput) < Mathf.Abs(currentSteering))
                {
                    var kmh = vehicleSpeed.ToKmh();
                    factor = _controllerSteeringSettings.HighSpeedVelocityFactorCurve.Evaluate(kmh);
                }
            }

            return factor;
        }

        /// <summary>
        /// The sign test treats zero as positive, so a centred input against left steering counts
        /// as counter-steering.
        /// </summary>
        private float ComputeCounterSteeringVelocityFactor(float driftCoef, float currentInput, float currentSteering)
        {
            var factor = 1.0f;

            if (Mathf.Sign(currentInput) != Mathf.Sign(currentSteering))
            {
                factor = _controllerSteeringSettings.CounterSteeringVelocityFactorCurve.Evaluate(driftCoef);
            }

            return factor;
        }

        private float ComputeSpeedToSteeringFactor(Speed vehicleSpeed)
        {
            var kmh = vehicleSpeed.ToKmh();
            return _controllerSteeringSettings.SpeedToSteeringFactor.Evaluate(kmh);
        }

        /// <summary>
        /// The boundary is inclusive: with NeutralZoneSize 0.1, a magnitude of 0.1 is Center and
        /// 0.3 with sign -1 is Left.
        /// </summary>
        private IBaseSteeringControlHandler.HorizontalZone ConvertInputToZone(float entryAbsValue, float entrySign)
        {
            if (entryAbsValue <= _controllerSteeringSettings.NeutralZoneSize)
            {
                return IBaseSteeringControlHandler.HorizontalZone.Center;
            }
            
            if (entrySign > 0)
            {
                return IBaseSteeringControlHandler.HorizontalZone.Right;
            }

            return IBaseSteeringControlHandler.HorizontalZone.Left;
        }
    }
}
