/*
 * Turns the device's tilt into a steering value for the touch vehicle controller. Reset copies two
 * sensitivity curves and a screen-size ratio from the parent module's settings. After that, each
 * enabled TryUpdate reads the device roll, evaluates both curves at its magnitude, blends them by
 * the default steering sensitivity and applies the roll's sign and the screen ratio. Reset must
 * run before the first update; until it does, the curves are null and every update takes the
 * fallback path and logs an error. ChangeLayout only writes pedal entries into the touch grid.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Core.Inputs;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public sealed class AccelerometerSteeringControlHandler : ISteeringControlHandler
    {
        private TouchVehicleControllerModule _parentModule;

        /// <summary>
        /// Last computed steering value, kept between updates and cleared by Reset; it is scaled by
        /// the curves and the screen ratio, so no fixed range is enforced here.
        /// </summary>
        private float _steeringPosition;

        private float _deviceRoll;
        /// <summary>
        /// Both curves are required; if either is null, UpdateSteeringPosition uses the linear roll
        /// / 90 fallback instead.
        /// </summary>
        private AnimationCurve _deviceRollSensitivityCurveMin;
        private AnimationCurve _deviceRollSensitivityCurveMax;
        /// <summary>
        /// Starts at 1 so steering is unscaled until Reset replaces it with the settings' computed
        /// ratio.
        /// </summary>
        private float _screenRollSensitivityRatio = 1.0f;
        private bool _isEnabled;

        public bool IsSteeringHandlerEnabled { get => _isEnabled; set => _isEnabled = value; }
        public float SteeringPosition { get => _steeringPosition; }

        public AccelerometerSteeringControlHandler(TouchVehicleControllerModule parentModule)
        {
            _parentModule = parentModule;
        }

        /// <summary>
        /// Drops the module and curve references; Reset and TryUpdate dereference the module, so
        /// neither may run afterwards.
        /// </summary>
        public void Delete()
        {
            _parentModule = null;
            _deviceRollSensitivityCurveMin = null;
            _deviceRollSensitivityCurveMax = null;
        }

        public void ChangeLayout(TouchVehicleControllerModule.Control[,] controls, bool hasManualAcceleration)
        {
            // With manual acceleration, the cells at first index 2 (second index 0 and 1) become
            // Accelerator and the other four stay Brake; without it, all six cells are Brake.
            if (hasManualAcceleration)
            {
                controls[0, 0] = TouchVehicleControllerModule.Control.Brake;            //  We don't need to update the UIDs
                controls[1, 0] = TouchVehicleControllerModule.Control.Brake;            //  because even when remapping, the accelerometer row
                controls[2, 0] = TouchVehicleControllerModule.Control.Accelerator;      //  is untouched, hence the same UIDs apply

                controls[0, 1] = TouchVehicleControllerModule.Control.Brake;            //  We don't need to update the UIDs
                controls[1, 1] = TouchVehicleControllerModule.Control.Brake;            //  because even when remapping, the accelerometer row
                controls[2, 1] = TouchVehicleControllerModule.Control.Accelerator;       //  is untouched, hence the same UIDs apply
            }
            else
            {
                controls[0, 0] = TouchVehicleControllerModule.Control.Brake;  //  We don't need to update the UIDs
                controls[1, 0] = TouchVehicleControllerModule.Control.Brake;  //  because even when remapping, the accelerometer row
                controls[2, 0] = TouchVehicleControllerModule.Control.Brake;  //  is untouched, hence the same UIDs apply

                controls[0, 1] = TouchVehicleControllerModule.Control.Brake;  //  We don't need to update the UIDs
                controls[1, 1] = TouchVehicleControllerModule.Control.Brake;  //  because even when remapping, the accelerometer row
                controls[2, 1] = TouchVehicleControllerModule.Control.Brake;  //  is untouched, hence the same UIDs apply
            }
        }

        public IControllerModule GetParentModule()
        {
            return _parentModule;
        }

        public void Reset()
        {
            var settings = _parentModule.Settings;
            // The ratio is recomputed on each Reset, so a changed screen setup takes effect at the
            // next Reset, not mid-race.
            _screenRollSensitivityRatio = settings.ComputeSensitivityScreenRatio();
            _steeringPosition = 0;
            _deviceRoll = 0;
            _deviceRollSensitivityCurveMin = settings.DeviceRollSensitivityCurveMin;
            _deviceRollSensitivityCurveMax = settings.DeviceRollSensitivityCurveMax;
        }

        public bool TryUpdate()
        {
            if (!IsSteeringHandlerEnabled)
            {
                return false;
            }

            // The position is recomputed only while enabled; when disabled, the last value stays
            // readable through SteeringPosition.
            UpdateSteeringPosition();

            // Reports input only for a nonzero result, so a steering value of exactly 0 counts as
            // no steering this frame.
            return SteeringPosition != 0;
        }

        public void UpdateDisabled()
        {
            //NOTHING TO UPDATE
        }

        public void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled)
        {
            //DOES NOTHING
        }

        private void UpdateSteeringPosition()
        {
            _deviceRoll = TouchDeviceInputManager.GetDeviceRoll();
            if (_deviceRollSensitivityCurveMin != null && _deviceRollSensitivityCurveMax != null)
            {
                // Example: roll -20 gives rollAbs 20 and rollSign -1; if the min curve yields 0.2
                // and the max curve 0.6 at 20, a sensitivity of 0.5 blends to 0.4, and a ratio of
                // 1 gives -0.4.
                float rollAbs = Mathf.Abs(_deviceRoll);
                // Mathf.Sign returns 1 for 0, so a level device gets the positive sign and steers
                // by whatever the curves return at 0.
                float rollSign = Mathf.Sign(_deviceRoll);
                float minCurveValue = _deviceRollSensitivityCurveMin.Evaluate(rollAbs);
                float maxCurveValue = _deviceRollSensitivityCurveMax.Evaluate(rollAbs);
                // Mathf.Lerp clamps the sensitivity to 0..1, so 0 picks the min curve, 1 picks the
                // max curve, and values outside that range are held at the nearer curve.
                float steeringValue = Mathf.Lerp(minCurveValue, maxCurveValue, _parentModule.Settings.DefaultSteeringSensitivityValue);
                _steeringPosition = rollSign * steeringValue * _screenRollSensitivityRatio;
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags>(" Couldn't find a device roll sensitivity curve. Check that your steering setup is right.");
                // Linear fallback, e.g. a roll of 45 gives 0.5 and a roll of -90 gives -1; the
                // error is logged on every update while a curve is missing.
                _steeringPosition = _deviceRoll / 90f;
            }
        }

        /// <summary>
        /// Returns 0 whatever the roll is; the computed steering is read through SteeringPosition.
        /// </summary>
        public float RetrieveRawInput()
        {
            return 0f;
        }
    }
}
