/*
 * Holds a default keyboard steering setup set in the Inspector and builds a keyboard vehicle
 * controller module from the parent game controller and this settings object.
 */
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Inputs;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Inspector settings for the keyboard module; only a steering setup is exposed.
    /// </summary>
    public class KeyboardVehicleControllerModuleSettings : VehicleControllerModuleSettings
    {
        [SerializeField]
        private IControllerSteeringSetup _defaultKeyboardSteeringSetup;

        /// <summary>
        /// Read-only accessor, so other code reads the steering setup without being able to replace
        /// it.
        /// </summary>
        public IControllerSteeringSetup DefaultKeyboardSteeringSetup => _defaultKeyboardSteeringSetup;

        public override IControllerModule CreateModule(GameController parentGameController)
        {
            // Each call creates a new module and passes this settings instance to it.
            return new KeyboardVehicleControllerModule(parentGameController, this);
        }

    }
}
