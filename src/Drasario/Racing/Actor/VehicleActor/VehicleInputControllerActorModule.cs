/*
 * Connects a vehicle actor to a player's input. The parameters object carries the
 * VehicleInputController, which Initialize copies into the module. Initialize also picks a
 * PlayerInput by the split-screen racer id, or index 0 otherwise. ApplyConfig maps game config
 * flags to manual acceleration and gearbox type. Update forwards delta time to the controller, and
 * Delete drops both references.
 */
using Drasario.Common;
using Drasario.Common.Inputs;
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Controller;
using Drasario.Racing.Racer;
using Drasario.Vehicle;
using System;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// The module reads InputController only during Initialize. A later SetInputController does not
    /// reach a module that is already initialized.
    /// </summary>
    public class VehicleInputControllerActorModuleParameters
    {
        private VehicleInputController _inputController;
        public VehicleInputController InputController => _inputController;

        public VehicleInputControllerActorModuleParameters(VehicleInputController inputController)
        {
            _inputController = inputController;
        }

        public void SetInputController(VehicleInputController inputController)
        {
            _inputController = inputController;
        }
    }

    public class VehicleInputControllerActorModule : IActorModule, IDeletable, IUpdatableActorModule, IControllableActorModule
    {
        private IVehicleActor _vehicleActor;
        private VehicleInputController _inputController;

        private PlayerInput _playerInput;

        public IVehicleActor VehicleActor => _vehicleActor;
        public IInputController InputController => _inputController;
        public PlayerInput PlayerInput => _playerInput;

        /// <summary>
        /// Must run before ApplyConfig and ResetController, which dereference the controller
        /// without a null check.
        /// </summary>
        public void Initialize(IVehicleActor actor, VehicleInputControllerActorModuleParameters vehicleInputControllerActorModuleParameters)
        {
            _vehicleActor = actor;

            var vehicleActorBuildParameters = actor.Builder.BuildRequest.BuildParameters as VehicleActorBuildParameters;

            if (vehicleActorBuildParameters != null
                && vehicleActorBuildParameters.RacerData is SplitscreenPlayerRacerData playerRacerData)
            {
                // RacerId is used directly as the PlayerInput index. GetPlayerByIndex returns null
                // when no player has that index.
                _playerInput = PlayerInput.GetPlayerByIndex(playerRacerData.RacerId);
            }
            // Fallback in case we don't have splitscreen
            else
            {
                // Every non-split-screen racer, opponents included, is bound to player index 0.
                _playerInput = PlayerInput.GetPlayerByIndex(0);
            }

            _inputController = vehicleInputControllerActorModuleParameters.InputController;
        }

        /// <summary>
        /// Acceleration is manual unless AutoAccelerationConfigFlag is set. Gearbox flags are
        /// checked in order, so with both transmission flags set the result is Manual. With neither
        /// set it is Automatic.
        /// </summary>
        public void ApplyConfig(GameControllerConfig config)
        {
            var inputController = InputController as VehicleInputController;
            var autoAcceleration = config.HasConfigFlag<AutoAccelerationConfigFlag>();
            inputController.Engine.HasManualAcceleration = !autoAcceleration;

            if (config.HasConfigFlag<FullManualTransmissionConfigFlag>())
            {
                inputController.GearBox.Type = GearBoxType.Manual;
            }
            else if (config.HasConfigFlag<SemiAutomaticTransmissionConfigFlag>())
            {
                inputController.GearBox.Type = GearBoxType.SemiAutomatic;
            }
            else
            {
                inputController.GearBox.Type = GearBoxType.Automatic;
            }
        }

        public void ResetController()
        {
            _inputController.Reset();
        }

        public void Update(float deltaTime)
        {
            // Null-conditional, so calls before Initialize or after Delete do nothing.
            _inputController?.UpdateControls(deltaTime);
        }

        public void Deactivate()
        {
        }

        public void Activate()
        {

        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }

        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        /// <summary>
        /// Only the input references are cleared. The actor reference is kept.
        /// </summary>
        public void Delete()
        {
            _playerInput = null;
            _inputController = null;
        }
    }
}
