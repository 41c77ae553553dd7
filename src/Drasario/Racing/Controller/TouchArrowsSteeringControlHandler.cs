/*
 * Steers from two on-screen arrows on a touch module. OnTouch binds fingers to the left and right
 * arrows and records each press in an ordered queue; the most recent arrow still held sets the
 * direction. Each TryUpdate turns that arrow's pressure into a signed raw input and gives it, with
 * the previous position, to a steering strategy built from the module's arrow settings.
 * OnSteeringCommitted tells the module which arrow is actually steering so it can show that state.
 */
namespace Drasario.Racing.Controller
{
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Game.Actor.Controller;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Handler class for steering wheel arrows touch controller logic.
    /// </summary>
    public sealed class TouchArrowsSteeringControlHandler : IBaseSteeringControlHandler
    {
        private TouchVehicleControllerModule _parentModule = null;
        /// <summary>
        /// Holds arrows in press order, and the last entry wins. Example: pressing left then right
        /// gives [SteerLeft, SteerRight], and releasing right leaves [SteerLeft], so left steering
        /// resumes.
        /// </summary>
        private List<TouchVehicleControllerModule.Control> _steeringQueue = new List<TouchVehicleControllerModule.Control>();
        private float _rawInput = 0;
        private float _steeringPosition = 0;
        private bool _isSteeringHandlerEnabled = false;
        /// <summary>
        /// Built once in the constructor from ArrowsSteeringSetup for the module's actor, and
        /// disposed in Delete.
        /// </summary>
        private IControllerSteeringStrategy _controllerSteeringStrategy = null;

        /// <summary>
        /// Enabling clears the queue, input and position before the flag is set, so a re-enabled
        /// handler starts centred; disabling keeps the last values.
        /// </summary>
        public override bool IsSteeringHandlerEnabled { get => _isSteeringHandlerEnabled; set { if (value) { Reset(); } _isSteeringHandlerEnabled = value; } }
        public override float SteeringPosition
        {
            get => _steeringPosition;
            protected set => _steeringPosition = value;
        }


        public TouchArrowsSteeringControlHandler(TouchVehicleControllerModule parentModule)
        {
            _parentModule = parentModule;
            // The module's Settings and ParentGameController must already be set when the handler
            // is constructed.
            _controllerSteeringStrategy = _parentModule.Settings.ArrowsSteeringSetup.CreateControllerStrategy(_parentModule.ParentGameController.Actor);
        }

        /// <summary>
        /// After this the parent and queue are null, so the handler cannot be used again.
        /// </summary>
        public override void Delete()
        {
            _parentModule = null;
            _steeringQueue.Clear();
            _steeringQueue = null;
            
            if (_controllerSteeringStrategy != null)
            {
                _controllerSteeringStrategy.Dispose();
                _controllerSteeringStrategy = null;
            }
        }

        /// <summary>
        /// Fills a grid indexed [column, row]: the left arrow in column 0, brake in column 1 and
        /// the right arrow in column 2, the same on both rows.
        /// </summary>
        public void ChangeLayout(TouchVehicleControllerModule.Control[,] controls, bool hasManualAcceleration)
        {
            controls[0, 0] = TouchVehicleControllerModule.Control.SteerLeft;
            controls[1, 0] = TouchVehicleControllerModule.Control.Brake;
            controls[2, 0] = TouchVehicleControllerModule.Control.SteerRight;
            
            controls[0, 1] = TouchVehicleControllerModule.Control.SteerLeft;
            controls[1, 1] = TouchVehicleControllerModule.Control.Brake;
            controls[2, 1] = TouchVehicleControllerModule.Control.SteerRight;
        }
        
        public override IControllerModule GetParentModule()
        {
            return _parentModule;
        }

        /// <summary>
        /// Clears held arrows as well as the values, so fingers still on screen no longer steer
        /// until they press again.
        /// </summary>
        public override void Reset()
        {
            _rawInput = 0.0f;
            _steeringPosition = 0.0f;
            _steeringQueue.Clear();
        }

        /// <summary>
        /// Returns false while disabled and leaves the position untouched; otherwise returns true
        /// only when the strategy leaves the wheel off centre.
        /// </summary>
        protected override bool TryUpdate(Speed vehicleSpeed)
        {
            if (!IsSteeringHandlerEnabled) { return false; }

            _rawInput = RetrieveRawInput();
            // The strategy receives the previous position, the speed and the sensitivity as well
            // as the input, so the result depends on more than the current press.
            _steeringPosition = _controllerSteeringStrategy.ComputeSteeringPosition(_rawInput, _steeringPosition, vehicleSpeed, GetDeviceSensitivity());

            return SteeringPosition != 0.0f;
        }

        public override float RetrieveRawInput()
        {
            // A left press gives negative pressure and a right press positive; when neither arrow
            // is the latest entry the input is 0. Example: left held at pressure 0.8 gives -0.8.
            float newRawInput = 0.0f;
            if (IsSteeringLeft())
            {
                newRawInput = -_parentModule.GetPressure(TouchVehicleControllerModule.Control.SteerLeft);
            }
            else if (IsSteeringRight())
            {
                newRawInput = _parentModule.GetPressure(TouchVehicleControllerModule.Control.SteerRight);
            }

            return newRawInput;        
        }

        public override void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled)
        {
            // When another handler is steering or steering is off, both arrows are reported as not
            // committed.
            if (committedHandler != this || !isSteeringControlEnabled)
            {
                _parentModule.OnTouchArrowCommited(TouchVehicleControllerModule.Control.SteerLeft, false);
                _parentModule.OnTouchArrowCommited(TouchVehicleControllerModule.Control.SteerRight, false);
            }
            else
            {
                // Only the latest arrow is reported as committed; when neither arrow is the latest
                // entry, no report is made.
                if (IsSteeringLeft())
                {
                    _parentModule.OnTouchArrowCommited(TouchVehicleControllerModule.Control.SteerLeft, true);
                    _parentModule.OnTouchArrowCommited(TouchVehicleControllerModule.Control.SteerRight, false);
                }
                else if (IsSteeringRight())
                {
                    _parentModule.OnTouchArrowCommited(TouchVehicleControllerModule.Control.SteerLeft, false);
                    _parentModule.OnTouchArrowCommited(TouchVehicleControllerModule.Control.SteerRight, true);
                }
            }
        }

        public void OnTouch(Drasario.Core.Inputs.TouchData data)
        {
            switch (data.Phase)
            {
                case TouchPhase.Began:
                    {
                        // A new touch claims an arrow only if no finger holds it, shown by
                        // GetPedalUID returning -1, so a second finger on the same arrow is
                        // ignored.
                        TouchVehicleControllerModule.Control control = _parentModule.GetControlFromPosition(data.Position);

                        if ((control == TouchVehicleControllerModule.Control.SteerLeft || control == TouchVehicleControllerModule.Control.SteerRight)
                            && _parentModule.GetPedalUID(control) == -1)
                        {
                            // Binding the finger first lets the Ended and Moved cases find the
                            // arrow from the finger id.
                            _parentModule.SetControlsInputId(control, data.FingerId);
                            Steer(control, true);

                            _parentModule.RequestControlShown(control, true);
                            _parentModule.UpdateControlPosition(control, data.Position);
                        }
                    }
                    break;
                case TouchPhase.Ended:
                case TouchPhase.Canceled:
                    {
                        // The arrow is found from the finger id, not the position, so lifting the
                        // finger anywhere frees the arrow it held.
                        TouchVehicleControllerModule.Control control = _parentModule.GetControlFromUId(data.FingerId);

                        if (control == TouchVehicleControllerModule.Control.SteerLeft || control == TouchVehicleControllerModule.Control.SteerRight)
                        {
                            // -1 marks the arrow free again for the next Began.
                            _parentModule.SetControlsInputId(control, -1);
                            Steer(control, false);
                        }
                    }
                    break;
                case TouchPhase.Moved:
                case TouchPhase.Stationary:
                    {
                        TouchVehicleControllerModule.Control control = _parentModule.GetControlFromUId(data.FingerId);

                        if (control == TouchVehicleControllerModule.Control.SteerLeft || control == TouchVehicleControllerModule.Control.SteerRight)
                        {
                            _parentModule.UpdateControlPosition(control, data.Position);
                            // Sliding onto a cell that is not an arrow releases the arrow as if
                            // the finger had lifted; sliding from one arrow onto the other keeps
                            // the finger on the arrow where it started.
                            TouchVehicleControllerModule.Control newControl = _parentModule.GetControlFromPosition(data.Position);

                            if (newControl != TouchVehicleControllerModule.Control.SteerLeft && newControl != TouchVehicleControllerModule.Control.SteerRight)
                            {
                                _parentModule.SetControlsInputId(control, -1);
                                Steer(control, false);
                            }
                        }
                    }
                    break;
            }
        }

        private bool IsSteeringLeft()
        {
            return _steeringQueue.GetLast() == TouchVehicleControllerModule.Control.SteerLeft;
        }

        private bool IsSteeringRight()
        {
            return _steeringQueue.GetLast() == TouchVehicleControllerModule.Control.SteerRight;
        }

        private void Steer(TouchVehicleControllerModule.Control control, bool steer)
        {
            if (steer)
            {
                // Appending puts the newest press last; Remove below takes out only the first
                // matching entry.
                _steeringQueue.Add(control);
            }
            else if (_steeringQueue.Contains(control))
            {
                _steeringQueue.Remove(control);
            }
        }

        protected override float GetDeviceSensitivity()
        {
            // The module's default sensitivity is used for both arrows.
            return _parentModule.Settings.DefaultSteeringSensitivityValue;
        }

    }
}
