/*
 * Inspector-configurable settings for the racing-wheel module. They hold a default steering setup
 * and an optional braking setup, and they act as the factory that creates the module with a
 * reference back to these settings.
 */
using Drasario.Game.Actor.Controller;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public class DorvoliaRevosimVehicleControllerModuleSettings : VehicleControllerModuleSettings
    {
        /// <summary>
        /// The module itself does not read this field; whatever handlers or subclasses consume it
        /// would need to fetch it through DefaultDorvoliaRevosimSteeringSetup.
        /// </summary>
        [SerializeField]
        private IControllerSteeringSetup _defaultDorvoliaRevosimSteeringSetup;

        [Header("Braking setup")]
        [SerializeField]
        [Tooltip("Should the braking handler use a specific setup. Leave null for the regular raw input")]
        private IControllerBrakingSetup _DorvoliaRevosimBrakingSetup;

        public IControllerSteeringSetup DefaultDorvoliaRevosimSteeringSetup => _defaultDorvoliaRevosimSteeringSetup;
        public IControllerBrakingSetup BrakingSetup => _DorvoliaRevosimBrakingSetup;

        /// <summary>
        /// Passes itself in as the settings, so the new module reads these fields through its
        /// Settings property.
        /// </summary>
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new DorvoliaRevosimVehicleControllerModule(parentGameController, this);
        }
    }
}
