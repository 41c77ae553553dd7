/*
 * Holds the inspector-set steering and braking setups for gamepad driving, and creates the gamepad
 * module from them. A steering setup is chosen per device by turning the device into an input
 * style and matching that style against a list, with a default as fallback. Roll sensitivity
 * curves and the braking setup are passed straight through from serialized fields.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    public class GamepadVehicleControllerModuleSettings : VehicleControllerModuleSettings
    {
        /// <summary>
        /// One list entry: the steering setup to use for a device of the given input style.
        /// </summary>
        [System.Serializable]
        public class InputStyleSteering
        {
            [SerializeField]
            private InputStyle _style = InputStyle.DefaultGamepad;
            [SerializeField]
            private IControllerSteeringSetup _setup = null;

            public InputStyle Style => _style;
            public IControllerSteeringSetup Setup => _setup;
        }

		// Steering
		[Header("Steering setup")]
		[SerializeField]
		private SensitivitySetup	_deviceRollSensitivitySetup;
		[SerializeField]
		private IControllerSteeringSetup _defaultGamepadSteeringSetup;
		[SerializeField]
		private List<InputStyleSteering> _gamepadSteeringSetups = null;

		// Braking
		[Header("Braking setup")]
		[SerializeField]
		[Tooltip("Should the braking handler use a specific setup. Leave null for the regular raw input")]
		private IControllerBrakingSetup _gamepadBrakingSetup = null;

		public AnimationCurve DeviceRollSensitivityCurveMin => _deviceRollSensitivitySetup.SensitivityCurveMin;
		public AnimationCurve DeviceRollSensitivityCurveMax => _deviceRollSensitivitySetup.SensitivityCurveMax;
		public IControllerBrakingSetup BrakingSetup => _gamepadBrakingSetup;

		public override IControllerModule CreateModule(GameController parentGameController)
        {
            // Creates the base gamepad module, which has no camera or rewind handlers.
            return new GamepadVehicleControllerModule(parentGameController, this);
        }

		/// <summary>
		/// The first entry with a matching style wins, so a later entry with the same style is
		/// never returned; a null list or no match gives the default setup.
		/// </summary>
		public IControllerSteeringSetup GetGamePadSteeringSetup(InputDevice inputDevice)
		{
			if (_gamepadSteeringSetups != null)
			{
				InputStyle inputStyle = InputStyleParser.GetInputStyleFromDevice(inputDevice);

                for (int i = 0; i < _gamepadSteeringSetups.Count; ++i)
                {
					if(_gamepadSteeringSetups[i].Style == inputStyle)
                    {
                        return _gamepadSteeringSetups[i].Setup;
                    }
                }
			}

			return _defaultGamepadSteeringSetup;
		}
	}
}
