/*
 * Holds the racing wheel steering and braking setups as serialized settings and creates a
 * RacingWheelVehicleControllerModule bound to them.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;
using JetBrains.Annotations;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public class RacingWheelVehicleControllerModuleSettings : VehicleControllerModuleSettings
    {
        public IControllerSteeringSetup DefaultRacingWheelSteeringSetup => _defaultRacingWheelSteeringSetup;
        public IControllerBrakingSetup BrakingSetup => _racingWheelBrakingSetup;

        [SerializeField] private IControllerSteeringSetup _defaultRacingWheelSteeringSetup;
        
        [Header("Braking setup")]
        [SerializeField, Tooltip("Should the braking handler use a specific setup. Leave null for the regular raw input")] 
        private IControllerBrakingSetup _racingWheelBrakingSetup;

        /// <summary>
        /// Each call builds a new module that keeps a reference to this settings object, so every
        /// module created from it reads the same setups.
        /// </summary>
        public override IControllerModule CreateModule([NotNull] GameController parentGameController)
        {
            return new RacingWheelVehicleControllerModule(parentGameController, this);
        }
    }
}
