/*
 * Input controller whose current controls mirror its own target controls on each update, with
 * values zeroed where a control is disabled. RefreshComponents swaps the entity's ECS components:
 * it removes four component types and then adds two.
 */
using Drasario.Vehicle.DOTS;
using Unity.Entities;

namespace Drasario.Vehicle
{
    public class PlayerInputController : VehicleInputController
    {
        #region Methods

        public PlayerInputController()
            : base()
        { 

        }

        /// <summary>
        /// Passes the target controls' own values as input, so each current value equals its target
        /// value after clamping; the clutch is not updated here.
        /// </summary>
        public override void UpdateControls(float deltaTime)
        {
            UpdateEngineInputControl(CurrentEngine, Engine, Engine.PedalPosition);
            UpdateBrakingInputControl(CurrentBraking, Braking, Braking.HandbrakePosition, Braking.PedalPosition);
            UpdateSteeringInputControl(CurrentSteering, Steering, Steering.Position, Steering.Velocity);
            UpdateGearBoxInputControl(CurrentGearBox, GearBox);
        }

        /// <summary>
        /// All removals run before the additions, which leaves the entity with the AI and current
        /// input controller components instead of the player, assistance and bypass ones.
        /// </summary>
        public override void RefreshComponents(EntityManager entityManager, Entity entity)
        {
            entityManager.RemoveComponent<AssistanceInputControllersMixingComponentData>(entity);
            entityManager.RemoveComponent<AssistanceRatiosMultipliersComponentData>(entity);
            entityManager.RemoveComponent<PlayerInputControllerComponentData>(entity);
            entityManager.RemoveComponent<ShouldBypassPlayerInputsComponentData>(entity);

            entityManager.AddComponent<AiInputControllerComponentData>(entity);
            entityManager.AddComponent<CurrentInputControllerComponentData>(entity);
        }

        #endregion Methods
    }
}
