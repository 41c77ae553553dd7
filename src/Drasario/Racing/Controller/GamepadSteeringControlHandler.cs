/*
 * Turns gamepad steering actions into a steering position. When a gyroscope exists and is enabled,
 * tilt mapped through a settings curve is added to the stick input. Otherwise an
 * IControllerSteeringStrategy built from the steering setup for the module's current device shapes
 * the input, and raw input passes through when there is no setup. The strategy is built at
 * construction and rebuilt whenever the module raises DeviceChangedEvent. Delete unsubscribes and
 * disposes it.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Unity.Mathematics;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Inputs;
using Drasario.Common;
using Drasario.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public sealed class GamepadSteeringControlHandler : IBaseSteeringControlHandler
    {
        private GamepadVehicleControllerModule _gamepadControllerModule       ;
        private List<InputAction>              _steeringActions               = new List<InputAction>();
        
        private bool                    _isSteeringHandlerEnabled;
        private float                   _steeringPosition;
        
        /// <summary>
        /// The setup the current strategy was built from. It is compared by reference, so a device
        /// change that maps to the same setup keeps the existing strategy.
        /// </summary>
        private IControllerSteeringSetup   _currentSteeringSetup;
        private IControllerSteeringStrategy _controllerSteeringStrategy;
        public override bool IsSteeringHandlerEnabled { get => _isSteeringHandlerEnabled; set => _isSteeringHandlerEnabled = value; }
        public override float SteeringPosition        { get => _steeringPosition;        protected set => _steeringPosition = value; }

        public GamepadSteeringControlHandler(PlayerInput playerInput, GamepadVehicleControllerModule gamepadControllerModule)
        {
            _gamepadControllerModule = gamepadControllerModule;
            // Subscribes before the first UpdateCurrentSteeringSetup so later device changes
            // rebuild the strategy; Delete removes this subscription.
            _gamepadControllerModule.DeviceChangedEvent += OnDeviceChanged;
            
            foreach (InputActionReference actionRef in gamepadControllerModule.Settings.Actions.Steering)
            {
                _steeringActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }
            
            UpdateCurrentSteeringSetup();
        }

        public override void Delete()
        {
            if (_steeringActions != null)
            {
                _steeringActions.Clear();
                _steeringActions = null;
            }

            if (_gamepadControllerModule != null)
            {
                _gamepadControllerModule.DeviceChangedEvent -= OnDeviceChanged;
                _gamepadControllerModule = null;
            }

            _currentSteeringSetup = null;

            // This handler created the strategy, so it disposes it here.
            _controllerSteeringStrategy?.Dispose();
            _controllerSteeringStrategy = null;
        }
        
        private void OnDeviceChanged()
        {
            UpdateCurrentSteeringSetup();
        }

        public override IControllerModule GetParentModule()
        {
            return _gamepadControllerModule;
        }

        public override void Reset()
        {
            _steeringPosition = 0;
        }


        public override void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled)
        {
        }

        /// <summary>
        /// The gyroscope path wins whenever Gyroscope.current exists and is enabled, whether or not
        /// a strategy is set.
        /// </summary>
        protected override bool TryUpdate(Speed vehicleSpeed)
        {    
            if (!IsSteeringHandlerEnabled)
            {
                return false;
            }

            //Basic data retrieval
            float rawInput = RetrieveRawInput();
            
            //We ignore the steering strategy if we have a gyroscope inside the device, we directly uses the gyroscope data
            if (Gyroscope.current != null && Gyroscope.current.enabled)
            {
                _steeringPosition = ComputeGyroscopeSteeringPosition(rawInput, vehicleSpeed);
            }
            //Else we use a specific control steering algorithm
            else
            {
                // The strategy receives the raw input, the previous position, the speed and the
                // sensitivity; without a strategy the raw input is used unchanged.
                _steeringPosition = _controllerSteeringStrategy != null ? _controllerSteeringStrategy.ComputeSteeringPosition(rawInput, _steeringPosition, vehicleSpeed, GetDeviceSensitivity()) : rawInput;
            }

            return SteeringPosition != 0;
        }

        public override float RetrieveRawInput()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_steeringActions);
        }
        
        protected override float GetDeviceSensitivity()
        {
            return _gamepadControllerModule.Settings.DefaultSteeringSensitivityValue;
        }

        /// <summary>
        /// Adds the mapped device roll to the stick input and clamps the sum to -1..1: 0.5 plus 0.7
        /// gives 1.
        /// </summary>
        private float ComputeGyroscopeSteeringPosition(float rawInput, Speed speed)
        {
            float inputSteering = rawInput;
            
            float deviceRoll = TouchDeviceInputManager.GetDeviceRoll();
            deviceRoll = GetDeviceRollSensitivityFromCurve(deviceRoll);
            
            return math.clamp(inputSteering + deviceRoll, -1, 1);
        }

        /// <summary>
        /// Reads the min curve at the roll magnitude times sensitivity, then restores the sign, so
        /// the curve covers positive angles only: -20° with sensitivity 1.5 reads the curve at 30
        /// and negates it. Without both curves it logs an error and returns roll/90, so 45° gives
        /// 0.5.
        /// </summary>
        private float GetDeviceRollSensitivityFromCurve(float deviceRollInDegree)
        {
            float absoluteRoll = math.abs(deviceRollInDegree);
            float rollSign     = math.sign(deviceRollInDegree);
            
            AnimationCurve minAnimationCurve = _gamepadControllerModule.Settings.DeviceRollSensitivityCurveMin;
            AnimationCurve maxAnimationCurve = _gamepadControllerModule.Settings.DeviceRollSensitivityCurveMax;

            if (minAnimationCurve != null && maxAnimationCurve != null)
            {
                float minDeviceRollSensitivity = minAnimationCurve.Evaluate(absoluteRoll);
                float maxDeviceRollSensitivity = maxAnimationCurve.Evaluate(absoluteRoll);

                return (rollSign * minAnimationCurve.Evaluate(absoluteRoll * GetDeviceSensitivity())) ;
            }

            IDrasarioLogger.LogError<RacingTags>(" Couldn't find a device roll sensitivity curve. Check that your steering setup is right.");
            return deviceRollInDegree / 90f;
        }

        /// <summary>
        /// Asks settings for the setup of the module's current InputDevice. The old strategy is
        /// disposed before a new one is created for the controller's actor; a null setup leaves no
        /// strategy, so raw input is used.
        /// </summary>
        private void UpdateCurrentSteeringSetup()
        {
            IControllerSteeringSetup newSetup = _gamepadControllerModule.Settings.GetGamePadSteeringSetup(_gamepadControllerModule.InputDevice);

            if (_currentSteeringSetup == newSetup)
            {
                return;
            }

            _controllerSteeringStrategy?.Dispose();
            _controllerSteeringStrategy = null;

            _currentSteeringSetup = newSetup;
            
            if (_currentSteeringSetup != null)
            {
                _controllerSteeringStrategy = _currentSteeringSetup.CreateControllerStrategy(_gamepadControllerModule.ParentGameController.Actor);
            }
        }
    }
}
