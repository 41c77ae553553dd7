/*
 * Holds the joystick module's inspector settings, a default steering setup and an optional braking
 * setup. It also creates the module, handing it these settings.
 */
using Drasario.Game.Actor.Controller;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public class JoystickVehicleControllerModuleSettings : VehicleControllerModuleSettings
    {
        /// <summary>
        /// The module itself does not read this field; it is reachable only through
        /// DefaultJoystickSteeringSetup.
        /// </summary>
        [SerializeField]
        private IControllerSteeringSetup _defaultJoystickSteeringSetup;

        [Header("Braking setup")]
        [SerializeField]
        [Tooltip("Should the braking handler use a specific setup. Leave null for the regular raw input")]
        private IControllerBrakingSetup _joystickBrakingSetup;

        public IControllerSteeringSetup DefaultJoystickSteeringSetup => _defaultJoystickSteeringSetup;
        public IControllerBrakingSetup BrakingSetup => _joystickBrakingSetup;

        /// <summary>
        /// Hands itself to the new module, which exposes it again as Settings.
        /// </summary>
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new JoystickVehicleControllerModule(parentGameController, this);
        }
    }
}
