/*
 * Turns a horizontal finger drag on an on-screen wheel area into steering. A touch that starts on
 * the free wheel control records its start position, each move updates the latest position, and
 * lifting the finger or sliding off the wheel ends the drag. Each TryUpdate converts the
 * horizontal drag from pixels to centimetres, scales and clamps it, reshapes it with a sensitivity
 * curve and a speed-based factor, and passes it to a steering strategy built from the module's
 * wheel settings. Reset caches the curves and the screen ratio when the handler is enabled; until
 * then the curve shaping gives 0.
 */
namespace Drasario.Racing.Controller
{
    using Drasario.Core;
    using Drasario.Core.Inputs;
    using Drasario.Core.Platforms;
    using Drasario.Game.Actor.Controller;
    using UnityEngine;

    /// <summary>
    /// Handler class for the steering wheel virtual wheel logic.
    /// </summary>
    public sealed class VirtualWheelSteeringControlHandler : IBaseSteeringControlHandler
    {
        private TouchVehicleControllerModule _parentModule = null;

        /// <summary>
        /// True from BeginSteering until EndSteering; raw input is recomputed from the drag only
        /// while this is set.
        /// </summary>
        private bool _touchSteeringActive = false;

        /// <summary>
        /// Screen positions of the touch start and of the latest move; only the difference in x is
        /// used.
        /// </summary>
        private Vector2 _initialVirtualSteeringWheelPos = Vector2.zero;
        private Vector2 _lastVirtualSteeringWheelPos = Vector2.zero;

        private float _rawInput = 0;
        private float _steeringPosition = 0;
        private bool _isSteeringHandlerEnabled = false;

        /// <summary>
        /// Copied from the settings in Reset; while null, the curve shaping returns 0.
        /// </summary>
        private AnimationCurve _virtualWheelsensitivityCurve;
        private AnimationCurve _virtualWheelSensitivityFactorFromSpeedCurve;
        private float _virtualSteeringSensitivityRatio;

        /// <summary>
        /// Chooses which side column ChangeLayout gives to the wheel; the value takes effect the
        /// next time ChangeLayout is called.
        /// </summary>
        private bool _isVirtualSteeringOnLeft = true;

        private IControllerSteeringStrategy _controllerSteeringStrategy = null;

        public bool IsVirtualSteeringOnLeft { get => _isVirtualSteeringOnLeft; set => _isVirtualSteeringOnLeft = value; }
        /// <summary>
        /// Enabling runs Reset first, reloading the curves from settings and dropping any drag in
        /// progress.
        /// </summary>
        public override bool IsSteeringHandlerEnabled { get => _isSteeringHandlerEnabled; set { if (value) { Reset(); } _isSteeringHandlerEnabled = value; } }
        public override float SteeringPosition
        {
            get => _steeringPosition;
            protected set => _steeringPosition = value;
        }

        public VirtualWheelSteeringControlHandler(TouchVehicleControllerModule parentModule)
        {
            _parentModule = parentModule;
            // Built once for the module's actor and disposed in Delete.
            _controllerSteeringStrategy = _parentModule.Settings.VirtualWheelSteeringSetup.CreateControllerStrategy(_parentModule.ParentGameController.Actor);
        }

        public override void Delete()
        {
            _virtualWheelsensitivityCurve = null;
            _virtualWheelSensitivityFactorFromSpeedCurve = null;
            _parentModule = null;
            if (_controllerSteeringStrategy != null)
            {
                _controllerSteeringStrategy.Dispose();
                _controllerSteeringStrategy = null;
            }
        }

        /// <summary>
        /// Grid indexed [column, row]: the middle column is always the wheel, plus the left or
        /// right column depending on the side. The other column has a brake on row 0, and on row 1
        /// the accelerator with manual acceleration or a second brake without it.
        /// </summary>
        public void ChangeLayout(TouchVehicleControllerModule.Control[,] controls, bool hasManualAcceleration)
        {
            controls[1, 0] = TouchVehicleControllerModule.Control.VirtualWheel;
            controls[1, 1] = TouchVehicleControllerModule.Control.VirtualWheel;

            if (_isVirtualSteeringOnLeft)
            {
                controls[0, 0] = TouchVehicleControllerModule.Control.VirtualWheel;
                controls[0, 1] = TouchVehicleControllerModule.Control.VirtualWheel;

                controls[2, 0] = TouchVehicleControllerModule.Control.Brake;
                controls[2, 1] = hasManualAcceleration ? TouchVehicleControllerModule.Control.Accelerator : TouchVehicleControllerModule.Control.Brake;
            }
            else
            {
                controls[2, 0] = TouchVehicleControllerModule.Control.VirtualWheel;
                controls[2, 1] = TouchVehicleControllerModule.Control.VirtualWheel;

                controls[0, 0] = TouchVehicleControllerModule.Control.Brake;
                controls[0, 1] = hasManualAcceleration ? TouchVehicleControllerModule.Control.Accelerator : TouchVehicleControllerModule.Control.Brake;
            }           
        }

        public override IControllerModule GetParentModule()
        {
            return _parentModule;
        }

        public void OnTouch(TouchData data)
        {
            switch (data.Phase)
            {
                case TouchPhase.Began:
                    {
                        TouchVehicleControllerModule.Control control = _parentModule.GetControlFromPosition(data.Position);
                        // Starts only when no finger holds the wheel, shown by GetPedalUID
                        // returning -1, so a second finger cannot restart the drag.
                        if (control == TouchVehicleControllerModule.Control.VirtualWheel
                            && _parentModule.GetPedalUID(control) == -1)
                        {
                            BeginSteering(data);

                            _parentModule.RequestControlShown(TouchVehicleControllerModule.Control.VirtualWheel, true);
                            _parentModule.UpdateControlPosition(TouchVehicleControllerModule.Control.VirtualWheel, data.Position);
                        }
                    }
                    break;
                case TouchPhase.Ended:
                case TouchPhase.Canceled:
                    {
                        // The release is matched by finger id, so lifting the holding finger
                        // anywhere ends the steering.
                        if (_parentModule.GetControlFromUId(data.FingerId) == TouchVehicleControllerModule.Control.VirtualWheel)
                        {
                            EndSteering();
                        }
                        break;
                    }
                case TouchPhase.Moved:
                case TouchPhase.Stationary:
                    {
                        TouchVehicleControllerModule.Control control = _parentModule.GetControlFromUId(data.FingerId);
                        if (control == TouchVehicleControllerModule.Control.VirtualWheel)
                        {
                            // UpdateSteering may end the drag, but the control position is still
                            // updated with this touch.
                            UpdateSteering(data);
                            _parentModule.UpdateControlPosition(control, data.Position);
                        }
                        break;
                    }
            }
        }


        public override void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled)
        {
            // The module is told true only when this handler is steering and steering is enabled.
            if(committedHandler != this || !isSteeringControlEnabled)
            {
                _parentModule.OnSteeringCommited(false);
            }
            else
            {
                _parentModule.OnSteeringCommited(true);
            }
        }

        public override void Reset()
        {
            // Settings are read here, so changes to them take effect the next time the handler is
            // enabled.
            TouchVehicleControllerModuleSettings settings = _parentModule.Settings;

            _initialVirtualSteeringWheelPos = Vector2.zero;
            _lastVirtualSteeringWheelPos = Vector2.zero;

            _touchSteeringActive = false;
            _virtualWheelsensitivityCurve = settings.VirtualWheelSensitivityCurve;
            _virtualWheelSensitivityFactorFromSpeedCurve = settings.VirtualWheelSensitivityFactorFromSpeedCurve;
            // The screen ratio is computed once per Reset, not on every update.
            _virtualSteeringSensitivityRatio = settings.ComputeSensitivityScreenRatio();

            _rawInput = 0.0f;
            _steeringPosition = 0.0f;
        }

        protected override bool TryUpdate(Speed vehicleSpeed)
        {
            if (!IsSteeringHandlerEnabled) { return false; }
            // While no finger is steering, the input stays at the zero that EndSteering left, and
            // the position is computed from it, so the wheel recentres.
            if (_touchSteeringActive)
            {
                _rawInput = RetrieveRawInput();
                // The clamped drag is replaced by its curve-shaped value, which can leave the -1
                // to 1 range if the curves do.
                _rawInput = GetDeviceRollSensitivityFromCurve(_rawInput, _virtualSteeringSensitivityRatio, vehicleSpeed);
            }
            // The strategy also receives the previous position, so releasing the wheel hands it a
            // zero input rather than setting the position to zero directly.
            _steeringPosition = _controllerSteeringStrategy.ComputeSteeringPosition(_rawInput, SteeringPosition, vehicleSpeed, GetDeviceSensitivity());

            return _steeringPosition != 0.0f;
        }

        public override float RetrieveRawInput()
        {
            // Positive when the finger is right of where it started, negative when left.
            float horizontalInput = (_lastVirtualSteeringWheelPos.x - _initialVirtualSteeringWheelPos.x);
            horizontalInput = PixelsToRawInput(horizontalInput);

            // Example: a 2 cm drag to the right with sensitivity 0.4 gives 0.8; a 3 cm drag gives
            // 1.2, which is clamped to 1.
            return Mathf.Clamp(horizontalInput, -1.0f, 1.0f);
        }

        private void BeginSteering(TouchData data)
        {
            _parentModule.SetControlsInputId(TouchVehicleControllerModule.Control.VirtualWheel, data.FingerId);

            // Both positions start at the touch point, so the drag begins at zero input.
            _initialVirtualSteeringWheelPos = data.Position;
            _lastVirtualSteeringWheelPos = data.Position;
            _touchSteeringActive = true;
        }

        private void UpdateSteering(TouchData data)
        {
            // When the touch position leaves the virtual wheel, the virtual steering should behave
            // as if the canceled phase was received.
            if (_parentModule.GetControlFromPosition(data.Position) != TouchVehicleControllerModule.Control.VirtualWheel)
            {
                EndSteering();
            }
            else
            {
                _lastVirtualSteeringWheelPos = data.Position;
            }
        }

        private void EndSteering()
        {
            // -1 frees the wheel for the next Began, and the wheel control is hidden.
            _parentModule.SetControlsInputId(TouchVehicleControllerModule.Control.VirtualWheel, -1);
            _parentModule.RequestControlShown(TouchVehicleControllerModule.Control.VirtualWheel, false);

            _touchSteeringActive = false;
            // The zero stays in place for TryUpdate while no finger is steering.
            _rawInput = 0.0f;
        }

        private float PixelsToRawInput(float pixels)
        {
            // The setting is floored at 0.01, so a zero or negative value cannot stop or invert
            // the input.
            float sensitivity = Mathf.Max(0.01f, TouchDeviceInputManager.Instance.VirtualWheelSettings.Sensitivity);
            return ScreenUtils.PixelsToCms(pixels) * sensitivity;
        }

        private float GetDeviceRollSensitivityFromCurve(float rawInput, float virtualSteeringSensitivityRatio, Speed vehicleSpeed)
        {
            float result = 0.0f;
            if(_virtualWheelsensitivityCurve != null)
            {
                // Shaping works on the magnitude: it is scaled by the screen ratio, read from the
                // sensitivity curve, given back its sign and multiplied by the speed curve's value
                // at the speed in km/h. Example: -0.5 with a ratio of 2 reads the curve at 1.0 and
                // negates the result. Mathf.Sign returns 1 for zero, so a zero input gives the
                // curve's value at 0 times the factor.
                float absInput = Mathf.Abs(rawInput);
                float sign = Mathf.Sign(rawInput);
                float virtualWheelSensitivityFromSpeed = _virtualWheelSensitivityFactorFromSpeedCurve.Evaluate(vehicleSpeed.ToKmh());
                result = sign * _virtualWheelsensitivityCurve.Evaluate(absInput * virtualSteeringSensitivityRatio) * virtualWheelSensitivityFromSpeed;
            }
            return result;
        }

        protected override float GetDeviceSensitivity()
        {
            // The module's default sensitivity is passed to the strategy.
            return _parentModule.Settings.DefaultSteeringSensitivityValue;
        }
    }
}
